/*
 * Builds a device list for an audio choice from a delegate that returns the device service's
 * current collection. The whole list is rebuilt whenever that collection reports a change. The
 * first entry is always the system default. The microphone and speaker subclasses expose the same
 * list and share one selected field under their own property names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using ReactiveUI;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A device list of the audio settings (and of screen recording): "system default" and the
    /// devices the device service lists. The chosen one is copied into the default device by
    /// the view, which then sets Dirty; the page that owns the choice stores it and clears Dirty.
    /// </summary>
    public abstract class DefaultAudioSelectionViewModel : ReactiveObject
    {
        /// <summary>
        /// Called on every Fill, so each rebuild reads the collection as it is then.
        /// </summary>
        private readonly Func<IEnumerable<IAudioDeviceId>> devices;
        /// <summary>
        /// Backs SelectedMicrophone or SelectedSpeaker in the subclasses.
        /// </summary>
        protected DefaultAudio selected;

        protected DefaultAudioSelectionViewModel(Func<IEnumerable<IAudioDeviceId>> devices)
        {
            this.devices = devices;
            // The returned collection must implement INotifyCollectionChanged, or the cast that
            // subscribes to it throws InvalidCastException.
            Fill();
            ((INotifyCollectionChanged)devices()).CollectionChanged += (s, e) => Fill();
        }

        protected ObservableCollection<DefaultAudio> Devices { get; } = new ObservableCollection<DefaultAudio>();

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
            // Compares monikers by ordinal string equality and returns the first match.
            return Devices.FirstOrDefault(x => x.Moniker == moniker);
        }

        private void Fill()
        {
            Devices.Clear();
            // The system default entry has an empty id and the default moniker; its label comes
            // from the SystemDefault translation key.
            Devices.Add(new DefaultAudio(string.Empty, SpecialMoniker.Default, SettingsSelectionBase.GetTranslationSafely("SystemDefault")));
            foreach (var device in devices())
            {
                Devices.Add(new DefaultAudio(device.Id, device.Moniker, device.Name));
            }
        }
    }

    public class DefaultMicrophoneSelectionViewModel : DefaultAudioSelectionViewModel
    {
        public DefaultMicrophoneSelectionViewModel(IAudioVideoDeviceService avService, PlayerSettings playerSettings)
            : base(() => avService.MicrophoneCollection)
        {
            // Starts from the microphone stored in the recording settings, or from a system
            // default device with empty id and name when none is stored.
            DefaultMicrophone = playerSettings.RecordConfig.Microphone != null
                ? new MicrophoneDevice(playerSettings.RecordConfig.Microphone)
                : new MicrophoneDevice(string.Empty, SpecialMoniker.Default, string.Empty);
        }

        public ObservableCollection<DefaultAudio> Microphones => Devices;

        public MicrophoneDevice DefaultMicrophone { get; }

        public DefaultAudio SelectedMicrophone
        {
            get => selected;
            set => this.RaiseAndSetIfChanged(ref selected, value);
        }
    }

    public class DefaultSpeakerSelectionViewModel : DefaultAudioSelectionViewModel
    {
        public DefaultSpeakerSelectionViewModel(IAudioVideoDeviceService avService, PlayerSettings playerSettings)
            : base(() => avService.SpeakerCollection)
        {
        }

        public ObservableCollection<DefaultAudio> Speakers => Devices;

        /// <summary>
        /// Always starts as the system default with empty id and name; settings are not read here.
        /// </summary>
        public SpeakerDevice DefaultSpeaker { get; } = new SpeakerDevice(string.Empty, SpecialMoniker.Default, string.Empty);

        public DefaultAudio SelectedSpeaker
        {
            get => selected;
            set => this.RaiseAndSetIfChanged(ref selected, value);
        }
    }
}
