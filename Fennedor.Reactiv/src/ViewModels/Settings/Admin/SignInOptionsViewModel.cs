using System;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    /// <summary>
    /// Settings page for automatic sign-out after inactivity. It listens to the static
    /// InteractionMonitor: when the timeout elapses it shows a countdown dialog, and any user
    /// interaction closes that dialog again.
    /// </summary>
    public class SignInOptionsViewModel : SettingsSelectionBase
    {
        private bool _UseAutoSignOut;
        private double _timeoutInMinutes;

        private System.Reactive.Disposables.CompositeDisposable disposables = new System.Reactive.Disposables.CompositeDisposable();
        private readonly System.Threading.SemaphoreSlim showCountdownSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        private readonly System.Threading.SemaphoreSlim closeCountdownSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        public AppInfo AppInfo { get; } = AppInfo.Instance;

        public SignInOptionsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "AutoSignOut", "TimerSettings", false)
        {
            UseAutoSignOut = playerSettings.UseAutoSignOut;
            TimeoutInMinutes = playerSettings.SignedInNoInteractionTimeout;
            // The static events hold a reference to this view model, so these handlers keep
            // running while the monitor exists, whether or not the page is shown.
            Fennedor.Reactiv.Helpers.InteractionMonitor.TimeoutElapsed += InteractionMonitor_TimeoutElapsed;
            Fennedor.Reactiv.Helpers.InteractionMonitor.UserInteractedEvent += InteractionMonitor_UserInteractedEvent;

            this.WhenActivated(
                waDisp =>
                {
                    // WhenAnyValue emits the current value on subscribe, so the monitor receives
                    // the toggle state each time the page activates, not only when it changes.
                    this.WhenAnyValue(x => x.UseAutoSignOut)
                        .Subscribe(
                            x =>
                            {
                                playerSettings.UseAutoSignOut = x;
                                Fennedor.Reactiv.Helpers.InteractionMonitor.UseTimeOut = x;
                            });
                    this.WhenAnyValue(x => x.TimeoutInMinutes)
                        .Subscribe(x =>
                        {
                            // Rounds to two decimals before saving, e.g. 1.23456 becomes 1.23
                            // minutes, which is 73.8 seconds.
                            var minutes = Math.Round(x, 2);

                            playerSettings.SignedInNoInteractionTimeout = (int)Math.Round(minutes);

                            // Passes the current toggle with the timeout, so changing the minutes
                            // also reapplies whether the timer is active.
                            Fennedor.Reactiv.Helpers.InteractionMonitor.SetTimeout(UseAutoSignOut, TimeSpan.FromMinutes(minutes));

                        })
                        .DisposeWith(waDisp);
                    Disposable
                        .Create(() => { })
                        .DisposeWith(waDisp);
                });
        }

        private void InteractionMonitor_UserInteractedEvent(object sender, EventArgs e)
        {
            // the user interacted so ensure our dialog is closed (in case we are showing it
            _ = CloseCountdownDialog();
        }

        private void InteractionMonitor_TimeoutElapsed(object sender, EventArgs e)
        {
            // sign out the user after the timeout, but only if a user is logged in!
            if (AppInfo.Instance.SignedInUser is GuestUser)
            {
                return;
            }

            _ = this.ShowCountdownDialog();
        }

        /// <summary>
        /// The windows are closed before the semaphore check, so this happens on every elapsed
        /// event, even while a countdown is already showing.
        /// </summary>
        private async Task ShowCountdownDialog()
        {
            // check for, and close all open windows and dialogs
            AppInfo.Instance.CloseAllOpenWindowsAndDialogs();

            // if we are already showing the count down, or if we just closed the dialog
            if (!await showCountdownSemaphore.WaitAsync(0))
            {
                return;
            }
            try
            {
                var countdownModel = Locator.Current.GetService<MotionSensorCountdownViewModel>();

                // Returns only when the dialog closes, either because the countdown ended or
                // because CloseCountdownDialog closed it.
                await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<bool>(countdownModel);

                // check if we reached the end of the count down (and not that the user simply cancelled the dialog)
                if (countdownModel.CountdownComplete)
                {
                    IShellContentViewModel scvm = Locator.Current.GetService<IShellContentViewModel>();
                    // The busy flag is queued with this instance as owner and dequeued with the
                    // same owner after sign-out.
                    scvm.QueueIsBusy(this);
                    DialogHostLocator.BypassDialogs = true;  // need to set this to ensure that no dialog like unsaved white boards etc are not going to show now. We just want to leave and get out and really this is all we should be doing. No dialog should show anymore.
                    try
                    {
                    if (AppInfo.Instance.CurrentApp == AppID.Browser && !scvm.InWorkspace)
                    {
                        // we are in the Launch Browser so we need to go BACK.
                        await scvm.ForceBack();
                    }
                    else if ((AppInfo.Instance.CurrentApp == AppID.Suite || AppInfo.Instance.CurrentApp == AppID.Stage) && !scvm.InWorkspace)
                    {
                        await scvm.ForceBack(); // just navigate back so we do not go to Launch Browser with a 'Ready' messaage. It will just go back to Selection.
                    }
                    else if (AppInfo.Instance.CurrentApp != AppID.Suite)
                    {
                        // close the whole workspace behind the scenes
                        DialogHostLocator.BypassStandardMessageBoxResult = StandardMessageBoxResult.Yes;  // it is actually ok to set the YES result through. The behaviour of Suite was like this anyway. The method below would encounter an error because it was on a different thread and it no real harm...
                        // The first back leaves the workspace and the second leaves the screen
                        // behind it. The preset Yes answers any message box raised while closing.
                        await scvm.ForceBack();
                        await Task.Delay(1000);  // give the app extra time to close and get ready for the last back. Some graphics such as chards charts or word charts save on closing. That just takes some extra time.
                        await scvm.ForceBack();
                    }
                    // sign off all the users with a timeout active on this computer that are not a template user.
                    if (AppInfo.Instance.SignedInUser is NetworkUser || AppInfo.Instance.SignedInUser is CloudUser)
                    {
                        // Only network and cloud users are signed out here. Guests never reach
                        // this point because of the check in the timeout handler.
                        Helpers.UserManagement.UserHelper.Instance.SignOutAllUsers();
                    }
                    }
                    finally
                    {
                        DialogHostLocator.BypassDialogs = false;
                        countdownModel.ResetCountdown();
                        scvm.DeQueueIsBusy(this);
                    }
                }
            }
            finally
            {
                // Released in finally, so a failing dialog or navigation still lets the next
                // timeout show a countdown. CloseCountdownDialog reads this count to tell whether
                // a countdown is open.
                showCountdownSemaphore.Release();
            }
        }

        /// <summary>
        /// A count above zero means ShowCountdownDialog does not hold the semaphore, so there is no
        /// dialog to close. The second semaphore stops overlapping interactions from closing it
        /// twice.
        /// </summary>
        private async Task CloseCountdownDialog()
        {
            // if we are not already showing the count down...
            if (showCountdownSemaphore.CurrentCount > 0)
            {
                return;
            }

            // ... then check to see if we are already closing one...
            if (!await closeCountdownSemaphore.WaitAsync(0))
            {
                return;
            }

            // ... and if not mark that we will close one now, or if we are available to close...
            try
            {
                var countdownModel = Locator.Current.GetService<MotionSensorCountdownViewModel>();

                await countdownModel.Close();
                // Setting the flag to true and then to false raises a pulse for bindings and
                // leaves the flag false.
                countdownModel.TriggerCollapseDialogPopUpBG = true;
                countdownModel.TriggerCollapseDialogPopUpBG = false;
            }
            finally
            {
                closeCountdownSemaphore.Release();
            }
        }

        public bool UseAutoSignOut
        {
            get => _UseAutoSignOut;
            set => this.RaiseAndSetIfChanged(ref _UseAutoSignOut, value);
        }
        public double TimeoutInMinutes
        {
            get => _timeoutInMinutes;
            set => this.RaiseAndSetIfChanged(ref _timeoutInMinutes, value);
        }
    }
}
