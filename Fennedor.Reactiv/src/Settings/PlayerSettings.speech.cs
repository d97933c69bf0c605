using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ReactiveUI;
using Fennedor.Reactiv.Events;
using Fennedor.Services.Tools.Models;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Presenter mode, browser and calendar settings: the PITCH layout, the browser bookmarks and
    /// the room calendar chosen for the O365 board.
    /// </summary>
    public partial class PlayerSettings
    {
        private SpeechAlignType _RecentSpeechAlignment = SpeechAlignType.SpeechDualLeft;

        /// <summary>
        /// The layout last chosen for a PITCH speech.
        /// </summary>
        [JsonProperty]
        public SpeechAlignType RecentSpeechAlignment
        {
            get => _RecentSpeechAlignment;
            set => this.RaiseAndSetIfChanged(ref _RecentSpeechAlignment, value);
        }

        private ObservableCollection<string> _Bookmarks = new ObservableCollection<string>();

        [JsonProperty]
        public ObservableCollection<string> Bookmarks
        {
            get => _Bookmarks;
            set => this.RaiseAndSetIfChanged(ref _Bookmarks, value);
        }

        private List<CalendarGroupModel> _CalendarGroupList;

        /// <summary>
        /// The calendars of the board's account, null until they are first read.
        /// </summary>
        [JsonProperty]
        public List<CalendarGroupModel> CalendarGroupList
        {
            get => _CalendarGroupList;
            set => this.RaiseAndSetIfChanged(ref _CalendarGroupList, value);
        }

        private CalendarModel _CurrentCalendar;

        [JsonProperty]
        public CalendarModel CurrentCalendar
        {
            get => _CurrentCalendar;
            set => this.RaiseAndSetIfChanged(ref _CurrentCalendar, value);
        }
    }
}
