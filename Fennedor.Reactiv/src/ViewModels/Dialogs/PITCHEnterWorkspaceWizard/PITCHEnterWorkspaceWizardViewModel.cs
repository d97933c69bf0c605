/*
 * Two-step wizard that drives a device-selection page and a camera-selection page through a small
 * state machine. Btn1Command, Btn2Command and Advance all funnel into UpdateState with a Backward
 * or Forward substate, while the Setup substate configures the title, navigation buttons,
 * Next-enablement subscription and CurrentView for a page. A caller must start the flow with
 * StartInDeviceSelection or StartInCameraSelection, since the constructor leaves WindowIsBusy true
 * and CurrentView unset. The wizard ends by raising Completed with the chosen device, an optional
 * camera and an abort flag; a stack of states lets Backward on the camera page return to device
 * selection.
 */
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Management;
using System.Reactive;
using System.Security.Cryptography;
using System.Windows;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Dialogs.WizardBase;

namespace Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard
{
    public class PITCHEnterWorkspaceWizardViewModel : WizardNavigationBase
    {
        #region Constructors

        public PITCHEnterWorkspaceWizardViewModel()
        {
            WindowTitle = LocalizationProviderHelper.GetLocalizedValue<string>("SelectDevice").ToUpper();

            Btn1Command = ReactiveCommand.Create(() =>
            {
                UpdateState(currentState, Substate.Backward);
            });

            Btn2Command = ReactiveCommand.Create(() =>
            {
                UpdateState(currentState, Substate.Forward);
            });

            // Both pages are created up front and kept for the wizard's lifetime, so a page's
            // selection is still there when the user navigates back to it; they are disposed in
            // Dispose.
            deviceSelectVm = new DeviceSelectViewModel(this);
            cameraSelectVm = new CameraSelectViewModel(this);

            cameraSelectVm.ShowUseCameraSwitch = true;

            // Stays busy until a Start method runs the Setup substate for the first page.
            WindowIsBusy = true;
        }

        #endregion Constructors

        #region Members

        public void Advance()
        {
            UpdateState(currentState, Substate.Forward);
        }

        #endregion Members

        #region State Machine

        private enum State
        {
            SelectDevice,
            SelectCamera
        }

        private enum Substate
        {
            Setup,
            Forward,
            Backward
        }

        /// <summary>
        /// Defaults to SelectDevice, so the navigation commands act on the device page if invoked
        /// before a Start method sets the state.
        /// </summary>
        private State currentState;

        /// <summary>
        /// Callers pass currentState with Forward or Backward to react to navigation, or a state
        /// with the default Setup substate to show that page. Setup does not change currentState
        /// itself, so every caller assigns currentState before requesting Setup.
        /// </summary>
        private void UpdateState(State state, Substate substate = Substate.Setup)
        {
            switch (state)
            {
                case State.SelectDevice:
                    {
                        if (substate == Substate.Forward)
                        {
                            // In replace-content mode the device page is the whole wizard: Forward
                            // completes at once with the selected device and no camera, and the
                            // flag is passed on in the event args.
                            if (ReplaceContentOnly)
                            {
                                OnCompleted(new CompleteEventArgs(deviceSelectVm.SelectedDevice, null, false, ReplaceContentOnly));
                            }
                            else
                            {
                                // The current state is pushed before switching so Backward on the
                                // camera page can pop back to it.
                                breadCrumbList.Push(currentState);
                                currentState = State.SelectCamera;
                                UpdateState(State.SelectCamera);
                            }
                        }
                        else if (substate == Substate.Backward)
                        {
                            // Sets both the public WasAbort property and a local copy that is
                            // passed into the completion event.
                            var wasAbort = WasAbort = true;
                            OnCompleted(new CompleteEventArgs(null, null, wasAbort));
                        }
                        else
                        {
                            WindowTitle = LocalizationProviderHelper.GetLocalizedValue<string>("SelectDevice")?.ToUpper();

                            // The old Next-enablement subscription is dropped, and
                            // ResetCompletedDisposable below subscribes to this page's
                            // SectionComplete, so NextEnabled tracks only the visible page.
                            sectionCompleteDisp?.Dispose();

                            ShowBeginPresentationBtn = false;

                            if (ReplaceContentOnly)
                            {
                                ShowBtn1 = true;
                                ShowBtn2 = true;

                                Btn1Content = new WindowNavBtn(ReactivIconKind.ArrowBack);
                                Btn2Content = new WindowNavBtn(ReactivIconKind.ArrowForward);
                            }
                            else
                            {
                                ShowBtn1 = true;
                                ShowBtn2 = true;

                                Btn1Content = new WindowNavBtn(ReactivIconKind.ArrowBack);
                                Btn2Content = new WindowNavBtn(ReactivIconKind.ArrowForward);
                            }

                            ResetCompletedDisposable(deviceSelectVm);

                            CurrentView = deviceSelectVm;
                            WindowIsBusy = false;
                        }
                        break;
                    }
                case State.SelectCamera:
                    {
                        if (substate == Substate.Forward)
                        {
                            // With UseCamera on, the event carries the selected camera and default
                            // abort and replace-content values; otherwise the camera is null and
                            // ReplaceContentOnly is forwarded.
                            if (cameraSelectVm.UseCamera)
                            {
                                OnCompleted(new CompleteEventArgs(deviceSelectVm.SelectedDevice, cameraSelectVm.SelectedConferenceCam));
                            }
                            else
                            {
                                OnCompleted(new CompleteEventArgs(deviceSelectVm.SelectedDevice, null, false, ReplaceContentOnly));
                            }
                        }
                        else if (substate == Substate.Backward)
                        {
                            // A wizard started with StartInCameraSelection leaves
                            // IsDeviceSelectWizard false, so Backward aborts; in the
                            // device-selection flow the breadcrumb is popped, which re-runs Setup
                            // for the device page.
                            if (!IsDeviceSelectWizard)
                            {
                                var wasAbort = WasAbort = true;
                                OnCompleted(new CompleteEventArgs(null, null, wasAbort));
                            }
                            else
                            {
                                currentState = breadCrumbList.Pop();
                                UpdateState(currentState);
                            }
                        }
                        else
                        {
                            WindowTitle = "CAMERA";

                            sectionCompleteDisp?.Dispose();

                            // Both navigation buttons are hidden on the camera page and the
                            // begin-presentation button is shown instead, though the button
                            // contents are still assigned below.
                            ShowBtn1 = false;
                            ShowBtn2 = false;

                            ShowBeginPresentationBtn = true;

                            // Btn1 shows an arrow-back icon when the wizard started on the camera
                            // page and a cancel icon in the device-selection flow.
                            if (!IsDeviceSelectWizard)
                            {
                                Btn1Content = new WindowNavBtn(ReactivIconKind.ArrowBack);
                            }
                            else
                            {
                                Btn1Content = new WindowNavBtn(ReactivIconKind.Cancel);
                            }

                            Btn2Content = new WindowNavBtn(ReactivIconKind.MoreHorizontal);
                            ResetCompletedDisposable(cameraSelectVm);

                            CurrentView = cameraSelectVm;
                            WindowIsBusy = false;
                        }

                        break;
                    }
                default:
                    break;
            }
        }

        #endregion State Machine

        #region Flow Controller

        #region Properties

        private bool _IsDeviceSelectWizard;

        public bool IsDeviceSelectWizard
        {
            get => _IsDeviceSelectWizard;
            set => this.RaiseAndSetIfChanged(ref _IsDeviceSelectWizard, value);
        }

        /// <summary>
        /// Records states passed through when moving forward; only the device-to-camera step pushes
        /// onto it.
        /// </summary>
        private Stack<State> breadCrumbList = new Stack<State>();

        #endregion Properties

        #region Members

        /// <summary>
        /// Marks the flow as the device-selection wizard, which changes how Backward and Btn1
        /// behave on the camera page, then shows the device page.
        /// </summary>
        public void StartInDeviceSelection()
        {
            IsDeviceSelectWizard = true;
            currentState = State.SelectDevice;
            UpdateState(State.SelectDevice);
        }

        /// <summary>
        /// Leaves IsDeviceSelectWizard as it is, so by default Backward from the camera page aborts
        /// the wizard.
        /// </summary>
        public void StartInCameraSelection()
        {
            currentState = State.SelectCamera;
            UpdateState(State.SelectCamera);
        }

        #endregion Members

        #endregion Flow Controller

        #region ViewCache

        #region Properties

        /// <summary>
        /// Plain property without change notification; it is read during device-page Setup and on
        /// Forward, so it must be set before a Start method is called.
        /// </summary>
        public bool ReplaceContentOnly { get; set; } = false;

        private bool _BeginPresEnabled;

        public bool BeginPresEnabled
        {
            get => _BeginPresEnabled;
            set => this.RaiseAndSetIfChanged(ref _BeginPresEnabled, value);
        }

        private bool _ShowBeginPresentationBtn;

        public bool ShowBeginPresentationBtn
        {
            get => _ShowBeginPresentationBtn;
            set => this.RaiseAndSetIfChanged(ref _ShowBeginPresentationBtn, value);
        }

        private DeviceSelectViewModel deviceSelectVm;
        private CameraSelectViewModel cameraSelectVm;

        #endregion Properties

        #region Members

        /// <summary>
        /// Base disposal runs first, releasing the Next-enablement subscription and the shared
        /// composite; player settings are then saved without awaiting the returned task, and both
        /// cached pages are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            var player = Locator.Current.GetService<PlayerSettings>();
            _ = player.SaveAsync();

            deviceSelectVm.Dispose();
            cameraSelectVm.Dispose();
        }

        #endregion Members

        #endregion ViewCache
    }
}
