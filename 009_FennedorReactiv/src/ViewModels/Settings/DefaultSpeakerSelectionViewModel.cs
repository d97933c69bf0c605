using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using ReactiveUI;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The speaker list of the audio settings: "system default" and the
    /// speakers the device service lists. The chosen one is copied into DefaultSpeaker by
    /// the view, which then sets Dirty; the page that owns the choice stores it and clears Dirty.
    /// </summary>
    public class DefaultSpeakerSelectionViewModel : ReactiveObject
    {
        private readonly IAudioVideoDeviceService service;

        public DefaultSpeakerSelectionViewModel(IAudioVideoDeviceService avService, PlayerSettings playerSettings)
        {
            service = avService;
            DefaultSpeaker = new SpeakerDevice(string.Empty, SpecialMoniker.Default, string.Empty);
            Speakers = new ObservableCollection<DefaultAudio>();
            Fill();
            ((INotifyCollectionChanged)service.SpeakerCollection).CollectionChanged += (s, e) => Fill();
        }

        public ObservableCollection<DefaultAudio> Speakers { get; }

        public SpeakerDevice DefaultSpeaker { get; }

        private DefaultAudio selectedSpeaker;
        public DefaultAudio SelectedSpeaker
        {
            get => selectedSpeaker;
            set => this.RaiseAndSetIfChanged(ref selectedSpeaker, value);
        }

        private bool dirty;
        public bool Dirty
        {
            get => dirty;
            set => this.RaiseAndSetIfChanged(ref dirty, value);
        }

        /// <summary>
        /// The list entry with this moniker, or null.
        /// </summary>
        public DefaultAudio FindSelection(string moniker)
        {
            return Speakers.FirstOrDefault(x => x.Moniker == moniker);
        }

        private void Fill()
        {
            Speakers.Clear();
            Speakers.Add(new DefaultAudio(string.Empty, SpecialMoniker.Default, SettingsSelectionBase.GetTranslationSafely("SystemDefault")));
            foreach (var device in service.SpeakerCollection)
            {
                Speakers.Add(new DefaultAudio(device.Id, device.Moniker, device.Name));
            }
        }
    }
}
