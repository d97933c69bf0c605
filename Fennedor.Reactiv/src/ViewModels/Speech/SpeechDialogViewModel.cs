using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Speech
{
    /// <summary>
    /// The PITCH start dialog: first the device step (IsSelectingDevice), then the camera step
    /// (IsSelectingComboDevice). Next on the last step closes the dialog and signals
    /// StartSpeechObservable; Back on the first step closes it without starting.
    /// </summary>
    public class SpeechDialogViewModel : ReactiveObject, IWindowHostSessionRequired
    {
        private readonly Subject<Unit> startSpeech = new Subject<Unit>();

        /// <summary>
        /// Signals once per accepted dialog; SpeechMenuViewModel starts the speech on it.
        /// </summary>
        public IObservable<Unit> StartSpeechObservable => startSpeech.AsObservable();

        public IWindowHostSession Session { get; set; }

        private bool _IsSelectingDevice;

        public bool IsSelectingDevice
        {
            get => _IsSelectingDevice;
            set => this.RaiseAndSetIfChanged(ref _IsSelectingDevice, value);
        }

        private bool _IsSelectingComboDevice;

        public bool IsSelectingComboDevice
        {
            get => _IsSelectingComboDevice;
            set => this.RaiseAndSetIfChanged(ref _IsSelectingComboDevice, value);
        }

        private bool _EnableNext = true;

        public bool EnableNext
        {
            get => _EnableNext;
            set => this.RaiseAndSetIfChanged(ref _EnableNext, value);
        }

        public void ProcessNextCommand()
        {
            if (!EnableNext)
            {
                return;
            }

            // The device step leads to the camera step.
            if (IsSelectingDevice)
            {
                IsSelectingDevice = false;
                IsSelectingComboDevice = true;
                return;
            }

            IsSelectingComboDevice = false;
            Session?.Close();
            startSpeech.OnNext(Unit.Default);
        }

        public void ProcessBackCommand()
        {
            // The camera step returns to the device step; anywhere else Back closes the dialog.
            if (IsSelectingComboDevice)
            {
                IsSelectingComboDevice = false;
                IsSelectingDevice = true;
                return;
            }

            IsSelectingDevice = false;
            Session?.Close();
        }
    }
}
