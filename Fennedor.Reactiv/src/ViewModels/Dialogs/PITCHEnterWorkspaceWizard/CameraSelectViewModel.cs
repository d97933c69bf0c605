/*
 * Offers the conference device combos stored in PlayerSettings as the choices of a wizard step,
 * and keeps SectionComplete in step with the camera switch and the selection. The list is the
 * settings' own collection instance, not a copy.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Dialogs.WizardBase;

namespace Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard
{
    /// <summary>
    /// Wizard step that lists the configured conference cameras
    /// (PlayerSettings.ConferenceDeviceCollection). The step is complete when the camera switch is off or
    /// a camera is chosen.
    /// </summary>
    public class CameraSelectViewModel : WizardViewModelBase
    {
        public CameraSelectViewModel(WizardNavigationBase wizardNavigationBase)
        {
            WizardNavigationBase = wizardNavigationBase;

            // Null when PlayerSettings is not registered; then nothing is preselected and the step
            // completes only with the switch off.
            Combos = Locator.Current.GetService<PlayerSettings>()?.ConferenceDeviceCollection;

            // The first stored combo is preselected.
            SelectedConferenceCam = Combos?.FirstOrDefault();

            this.WhenAnyValue(x => x.UseCamera, x => x.SelectedConferenceCam)
                .Subscribe(x =>
                {
                    // WhenAnyValue emits the current pair at once, so this runs before any user
                    // input. Example: switch on with no camera gives false, and switch off gives
                    // true whatever is chosen.
                    SectionComplete = !x.Item1 || x.Item2 != null;
                })
                .DisposeWith(disposables);
        }

        public WizardNavigationBase WizardNavigationBase { get; }

        public ObservableCollection<ConferenceDeviceCombo> Combos { get; }

        private IConfDeviceComboItem _SelectedConferenceCam;

        public IConfDeviceComboItem SelectedConferenceCam
        {
            get => _SelectedConferenceCam;
            set => this.RaiseAndSetIfChanged(ref _SelectedConferenceCam, value);
        }

        private bool _UseCamera = true;

        public bool UseCamera
        {
            get => _UseCamera;
            set => this.RaiseAndSetIfChanged(ref _UseCamera, value);
        }

        private bool _ShowUseCameraSwitch;

        public bool ShowUseCameraSwitch
        {
            get => _ShowUseCameraSwitch;
            set => this.RaiseAndSetIfChanged(ref _ShowUseCameraSwitch, value);
        }
    }
}
