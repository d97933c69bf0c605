using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Whiteboard settings: how often an open sheet is saved, which drawing tool is picked when a
    /// workspace is entered, and where the Wall SKU places the toolbar (ScribbleSheet, ToolbarView).
    /// </summary>
    public partial class PlayerSettings
    {
        private double _AutoSaveInterval = 60;

        /// <summary>Seconds between autosaves of the open whiteboard sheet.</summary>
        [JsonProperty]
        public double AutoSaveInterval
        {
            get => _AutoSaveInterval;
            set => this.RaiseAndSetIfChanged(ref _AutoSaveInterval, value);
        }

        private bool _DefaultToPenScribble = true;

        [JsonProperty]
        public bool DefaultToPenScribble
        {
            get => _DefaultToPenScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultToPenScribble, value);
        }

        private bool _DefaultToHighlighterScribble;

        [JsonProperty]
        public bool DefaultToHighlighterScribble
        {
            get => _DefaultToHighlighterScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultToHighlighterScribble, value);
        }

        private bool _DefaultToLaserPointerScribble;

        [JsonProperty]
        public bool DefaultToLaserPointerScribble
        {
            get => _DefaultToLaserPointerScribble;
            set => this.RaiseAndSetIfChanged(ref _DefaultToLaserPointerScribble, value);
        }

        private double _WallScribbleToolbarDefaultOffsetRatio = 0.20;

        /// <summary>Wall SKU: how far below the vertical centre (in canvas heights) the toolbar starts.</summary>
        [JsonProperty]
        public double WallScribbleToolbarDefaultOffsetRatio
        {
            get => _WallScribbleToolbarDefaultOffsetRatio;
            set => this.RaiseAndSetIfChanged(ref _WallScribbleToolbarDefaultOffsetRatio, value);
        }
    }
}
