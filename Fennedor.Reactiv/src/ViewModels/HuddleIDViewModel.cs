/*
 * Drives a dialog that loads, suggests, registers and deletes a meeting ID through the
 * IHuddleAuthServiceSettings service, and does so only when AppInfo.Instance.IsAdminUnlocked is
 * set. On each activation the stored ID is fetched: a non-blank value sets HasMeetingID, and a
 * failed fetch raises CloseDialog and shows an error box. The commands share Result, the validity
 * flags and ErrorMessage. Each async path wraps its service call in two ToggleSpinningWheel calls,
 * so ShowBusy and EnableMainGrid flip and then flip back. Whether a command can run is derived
 * from HasMeetingID, ShowBusy, MeetingId and ValidPasswordEntry, so Register and Unregister are
 * disabled while a call is running.
 */
using DynamicData.Binding;
using ReactiveUI;
using Splat;
using System;
using System.Management;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using Fennedor.Helpers;
using Fennedor.Reactiv;
using Fennedor.Reactiv.Models;
using Fennedor.Services;
using Fennedor.Reactiv.Interfaces;

namespace Fennedor.Reactiv.ViewModels
{
    public class HuddleIDViewModel : ReactiveObject<CustomMessageBoxResult>, IActivatableViewModel, IDialogHostSessionRequired, IDisposable
    {
        private bool disposed = false;
        private bool showBusy = false;
        /// <summary>
        /// Accepts only a whole string of 10 to 13 digits 0-9: "1234567890" matches, while
        /// "123456789" (nine digits) and "12345-67890" do not.
        /// </summary>
        private static readonly Regex MeetingIdRegex = new Regex(@"^[0-9]{10,13}$");

        private bool closeDialog = false;
        private bool _HasMeetingID = false;
        /// <summary>
        /// Owns the commands and subscriptions created in the constructor; Dispose(true) releases
        /// it and then sets it to null.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private string meetingId = string.Empty;
        private string password = string.Empty;
        private string errorMessage = string.Empty;
        private bool enableMainGrid = true;

        public AppInfo AppInfo { get; } = AppInfo.Instance;

        public ReactiveCommand<Unit, Unit> SetHuddleSettings { get; private set; }
        public ReactiveCommand<Unit, Unit> GenerateMeetingID { get; private set; }
        public ReactiveCommand<Unit, Unit> RegisterMeetingID { get; private set; }
        public ReactiveCommand<Unit, Unit> UnregisterMeetingID { get; private set; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; private set; }
        public ViewModelActivator Activator { get; private set; }

        public IDialogHostSession Session { get; set; }

        private IHuddleAuthServiceSettings HSVM { get; set; }

        /// <summary>
        /// Holds the latest service reply shared by activation, GenerateMeetingID and
        /// RegisterMeetingID; UnregisterMeetingID keeps its reply in a local and leaves this
        /// unchanged.
        /// </summary>
        public Result<string> Result { get; private set; }
        private bool _ValidMeetingIdEntry = true;
        /// <summary>
        /// Set to false by a failed registration and back to true by ResetErrors, which also runs
        /// whenever MeetingId changes.
        /// </summary>
        public bool ValidMeetingIdEntry
        {
            get => _ValidMeetingIdEntry;
            set => this.RaiseAndSetIfChanged(ref _ValidMeetingIdEntry, value);
        }

        private bool _ValidPasswordEntry = true;
        /// <summary>
        /// Only read here, as a condition for RegisterMeetingID; nothing in this class sets it, so
        /// it stays true unless it is changed from outside.
        /// </summary>
        public bool ValidPasswordEntry
        {
            get => _ValidPasswordEntry;
            set => this.RaiseAndSetIfChanged(ref _ValidPasswordEntry, value);
        }

        public bool HasMeetingID
        {
            get => _HasMeetingID;
            set => this.RaiseAndSetIfChanged(ref _HasMeetingID, value);
        }

        public string MeetingId
        {
            get
            {
                return this.meetingId;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.meetingId, value);
            }
        }

        public string Password
        {
            get
            {
                return this.password;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.password, value);
            }
        }

        public string ErrorMessage
        {
            get
            {
                return this.errorMessage;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.errorMessage, value);
            }
        }

        public bool ShowBusy
        {
            get
            {
                return this.showBusy;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.showBusy, value);
            }
        }

        public bool EnableMainGrid
        {
            get
            {
                return this.enableMainGrid;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.enableMainGrid, value);
            }
        }

        public bool CloseDialog
        {
            get
            {
                return this.closeDialog;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.closeDialog, value);
            }
        }

        /// <summary>
        /// Flips both flags rather than setting them, so calls must come in pairs: one call before
        /// a service call and one after it return ShowBusy to false and EnableMainGrid to true.
        /// </summary>
        private void ToggleSpinningWheel()
        {
            this.ShowBusy = !this.ShowBusy;
            this.EnableMainGrid = !this.EnableMainGrid;
        }

        private void ResetErrors()
        {
            this.ValidMeetingIdEntry = true;
            ErrorMessage = String.Empty;
        }

        /// <summary>
        /// Regex.IsMatch throws ArgumentNullException for a null input rather than returning false.
        /// </summary>
        public static bool IsValidMeetingId(string id)
        {
            return MeetingIdRegex.IsMatch(id);
        }

        public HuddleIDViewModel()
        {
            {
                Activator = new ViewModelActivator();
                HSVM = Locator.Current.GetService<IHuddleAuthServiceSettings>();

                IStandardMessageBoxService mbs = Locator.Current.GetService<IStandardMessageBoxService>();
                mbs.DefaultCaption = AppInfo.Instance.AppTitle;

                // Runs on every activation. CloseDialog and the errors are reset first, so values
                // left from an earlier session do not carry over. The stored ID is then loaded
                // only when admin access is unlocked.
                this.WhenActivated(async waDisposables =>
                {
                    CloseDialog = false;

                    ResetErrors();

                    if (AppInfo.Instance.IsAdminUnlocked)
                    {
                        ToggleSpinningWheel();
                        Result<String> result = await HSVM.GetHuddleIdAsync();
                        this.Result = result;
                        if (this.Result.IsOk)
                        {
                            // A successful but blank reply means no ID is registered: MeetingId is
                            // emptied and HasMeetingID is left as it was.
                            if (!String.IsNullOrWhiteSpace(this.Result.Value))
                            {
                                HasMeetingID = true;
                                MeetingId = this.Result.Value;
                            }
                            else
                            {
                                MeetingId = "";
                            }
                        }
                        else
                        {
                            // On a failed fetch the close flag is raised before the error box is
                            // awaited, and the second ToggleSpinningWheel runs only after the box
                            // returns.
                            CloseDialog = true;
                            await mbs.ShowMessageBoxAsync(
                                this.Result.Error.Message,
                                StandardMessageBoxButton.OK,
                                StandardMessageBoxImage.Error,
                                true);
                        }
                        ToggleSpinningWheel();
                    }


                    // Ties an empty action to deactivation, so nothing set during activation is
                    // undone when the view deactivates.
                    Disposable.Create(() => { }).DisposeWith(waDisposables);
                });

                // Has no canExecute observable, so it can run while busy; without admin unlock it
                // does nothing. A suggested ID replaces MeetingId, which in turn runs ResetErrors
                // through the MeetingId subscription.
                this.GenerateMeetingID = ReactiveCommand
                    .CreateFromTask(async () =>
                    {
                        ResetErrors();
                        if (AppInfo.Instance.IsAdminUnlocked)
                        {
                            ToggleSpinningWheel();
                            this.Result = await HSVM.SuggestHuddleIdAsync();
                            if (this.Result.IsOk)
                            {
                                MeetingId = this.Result.Value;
                            }
                            else
                            {
                                ErrorMessage = this.Result.Error.Message;
                            }
                            ToggleSpinningWheel();
                        }
                    }).DisposeWith(this.disposables);

                // Enabled only when the view is not busy, no ID is registered, the text passes
                // IsValidMeetingId and ValidPasswordEntry is true. For example, HasMeetingID
                // false, ShowBusy false and MeetingId "0123456789" give true, while "012345678"
                // gives false.
                IObservable<bool> isRegisterMeetingIDEnabled =
                    this.WhenAnyValue(x => x.HasMeetingID, x => x.ShowBusy, x => x.MeetingId, x => x.ValidPasswordEntry,
                    (hasId, busy, id, password) => !busy && !hasId && IsValidMeetingId(id) && password);

                this.RegisterMeetingID = ReactiveCommand.CreateFromTask(async () =>
                {
                    if (!AppInfo.Instance.IsAdminUnlocked)
                    {
                        return;
                    }
                    ToggleSpinningWheel();
                    // ResetErrors runs after the busy flip, so errors from the last attempt are
                    // cleared before the new call starts.
                    ResetErrors();

                    this.Result = await HSVM.SetHuddleIdAsync(MeetingId);

                    // Success raises CloseDialog and marks the ID as registered, which also
                    // disables this command. Failure flags the entry as invalid and shows the
                    // service message.
                    if (this.Result.IsOk)
                    {
                        CloseDialog = true;
                        HasMeetingID = true;
                    }
                    else
                    {
                        ValidMeetingIdEntry = false;
                        ErrorMessage = this.Result.Error.Message;
                    }

                    ToggleSpinningWheel();
                }, isRegisterMeetingIDEnabled).DisposeWith(this.disposables);

                // Enabled only while an ID is registered and no call is in progress.
                IObservable<bool> isUnregisterMeetingIDEnabled =
                    this.WhenAnyValue(x => x.HasMeetingID, x => x.ShowBusy, (hasId, busy) => !busy && hasId);

                this.UnregisterMeetingID = ReactiveCommand.CreateFromTask(async () =>
                {
                    if (AppInfo.Instance.IsAdminUnlocked)
                    {
                        ToggleSpinningWheel();
                        ResetErrors();

                        Result<string> deleteResult = await HSVM.DeleteHuddleIdAsync();
                        // On success, clearing MeetingId also fires ResetErrors, and setting
                        // HasMeetingID to false allows registration again once the text is valid.
                        if (deleteResult.IsOk)
                        {
                            MeetingId = "";
                            HasMeetingID = false;
                        }
                        else
                        {
                            ErrorMessage = deleteResult.Error.Message;
                        }

                        ToggleSpinningWheel();
                    }
                }, isUnregisterMeetingIDEnabled).DisposeWith(this.disposables);

                // Needs no admin unlock and makes no service call: it marks no ID as registered
                // and raises CloseDialog.
                this.CancelCommand = ReactiveCommand
                    .Create(() =>
                    {
                        HasMeetingID = false;
                        CloseDialog = true;
                    }).DisposeWith(this.disposables);

                // WhenAnyValue emits the current value when subscribed, so errors are reset once
                // at construction. They are reset again on every change to MeetingId, including
                // the values set by the commands.
                this.WhenAnyValue(x => x.MeetingId)
                    .Subscribe(_ =>
                    {
                        ResetErrors();
                    }).DisposeWith(this.disposables);
            }
        }

        /// <summary>
        /// The disposed flag turns repeated calls into no-ops. Only a disposing call releases the
        /// commands and subscriptions, and the activation subscriptions are not held in this
        /// collection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    this.disposables.Dispose();
                    this.disposables = null;
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
