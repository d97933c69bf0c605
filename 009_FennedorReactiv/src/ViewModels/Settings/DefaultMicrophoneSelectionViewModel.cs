using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using ReactiveUI;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The microphone list of the audio settings and of screen recording: "system default" and the
    /// microphones the device service lists. The chosen one is copied into DefaultMicrophone by
    /// the view, which then sets Dirty; the page that owns the choice stores it and clears Dirty.
    /// </summary>
    public class DefaultMicrophoneSelectionViewModel : ReactiveObject
    {
        private readonly IAudioVideoDeviceService service;

        public DefaultMicrophoneSelectionViewModel(IAudioVideoDeviceService avService, PlayerSettings playerSettings)
        {
            service = avService;
            DefaultMicrophone = new MicrophoneDevice(string.Empty, SpecialMoniker.Default, string.Empty);
            Microphones = new ObservableCollection<DefaultAudio>();
            Fill();
            ((INotifyCollectionChanged)service.MicrophoneCollection).CollectionChanged += (s, e) => Fill();
        }

        public ObservableCollection<DefaultAudio> Microphones { get; }

        public MicrophoneDevice DefaultMicrophone { get; }

        private DefaultAudio selectedMicrophone;
        public DefaultAudio SelectedMicrophone
        {
            get => selectedMicrophone;
            set => this.RaiseAndSetIfChanged(ref selectedMicrophone, value);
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
            return Microphones.FirstOrDefault(x => x.Moniker == moniker);
        }

        private void Fill()
        {
            Microphones.Clear();
            Microphones.Add(new DefaultAudio(string.Empty, SpecialMoniker.Default, SettingsSelectionBase.GetTranslationSafely("SystemDefault")));
            foreach (var device in service.MicrophoneCollection)
            {
                Microphones.Add(new DefaultAudio(device.Id, device.Moniker, device.Name));
            }
        }
    }
}
