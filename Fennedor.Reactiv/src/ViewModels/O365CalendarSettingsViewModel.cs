/*
 * Backs a calendar settings page that links a PlayerSettings object to the shared
 * ServiceManager.O365Board service. It signs in and out, loads the calendar list, and keeps the
 * chosen account and calendar in step between the two, saving PlayerSettings after each change.
 * The constructor does the wiring: it copies the saved values into the board, subscribes to
 * changes on both sides, hooks board events for busy state and status text, and builds the
 * sign-in, sign-out and refresh commands on each activation. A second path drives meeting
 * reminders: MeetingsUpdated and a one-minute updateTimer call LoadReminders, which fills
 * NotificationVM and calls NotifyUser for countdown text and beeps. MessageText and MessageColor
 * form the status line that most of these paths write.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.Views.Dialogs;
using Fennedor.Services;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Web_Proxy;
using Fennedor.Services.Web.Enums;
using Fennedor.Services.WindowsServices;
using Fennedor.Services.WindowsServices.Events;
using Fennedor.Services.WindowsServices.ServiceHelpers;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Two disposable scopes are in use. Subscriptions made in the constructor live in disposables
    /// for the whole instance. Commands built in WhenActivated live in the activation disposable,
    /// so they are recreated each time the view activates.
    /// </summary>
    public class O365CalendarSettingsViewModel : SettingsSelectionBase
    {
        /// <summary>
        /// Set once Dispose has run, so a repeat call skips releasing disposables.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Owns the constructor's WhenAnyValue subscriptions. Dispose(true) disposes it and sets it
        /// to null.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Repeats NotifyUser while reminders are shown: every minute after new reminders, or five
        /// minutes after PostponeReminders. ContextIdle priority lets its ticks run only after
        /// higher-priority dispatcher work.
        /// </summary>
        private DispatcherTimer postponeTimer = new DispatcherTimer(DispatcherPriority.ContextIdle);
        /// <summary>
        /// Polls LoadReminders once a minute. WaitToLoadReminders enables it only near the top of a
        /// minute.
        /// </summary>
        private DispatcherTimer updateTimer = new DispatcherTimer(DispatcherPriority.ContextIdle);
        private readonly TimeSpan NagEvery1 = TimeSpan.FromMinutes(1);
        public readonly TimeSpan NagEvery5 = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Minute values offered for RemindMinutesBefore. The RemindMinutesBefore setter accepts
        /// any int.
        /// </summary>
        public List<int> ReminderStartIntervals { get; } = new List<int> { 5, 10, 15 };
        public AppInfo AppInfo { get; } = AppInfo.Instance;
        /// <summary>
        /// Resolved once from the Splat locator at construction. Its CurrentReminders,
        /// ShownReminders and Show are the reminder state this class writes.
        /// </summary>
        public ReminderViewModel NotificationVM { get; } = Locator.Current.GetService<ReminderViewModel>();
        /// <summary>
        /// Re-entrancy flag for LoadReminders. While one pass is running, a timer tick or a
        /// MeetingsUpdated event that arrives during its awaits returns without doing anything.
        /// </summary>
        private bool updatingNotifications = false;

        /// <summary>
        /// should only be used for design mode.  run-time compositions should use the dependency injected constructor
        /// </summary>
        [Obsolete("Only use for design mode support")]
        public O365CalendarSettingsViewModel() : this(new PlayerSettings()) { }

        #region constructor

        /// <summary>
        /// Created when a sign-in starts, then disposed and set to null when the sign-in background
        /// task finishes.
        /// </summary>
        private CancellationTokenSource signInCancellationTokenSource;
        /// <summary>
        /// True from the start of the sign-in command until the finally block of its background
        /// task resets it on the dispatcher.
        /// </summary>
        private bool isSigningIn;


        /// <summary>
        /// Passes the settings object to the base with fixed page names. The order matters: the
        /// saved values are copied into the board before the subscriptions attach, so their
        /// inequality checks start out equal.
        /// </summary>
        public O365CalendarSettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, "Calendar", "Calendar", false)
        {
            // Chained assignment puts the saved value into the board and into this view-model.
            // WhenAnyValue below emits the current value at once, and with both sides equal that
            // first emission saves nothing.
            O365BoardEmail = ServiceManager.O365Board.O365Email = PlayerSettings.O365BoardEmail;
            O365BoardUsername = ServiceManager.O365Board.O365Username = PlayerSettings.O365BoardUsername;
            CurrentCalendar = ServiceManager.O365Board.CurrentCalendar = PlayerSettings.CurrentCalendar;
            HasNetwork = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

            // Calendar groups are fetched only when none are saved and an account is present.
            // Otherwise the saved list fills CalendarList at once; a null list becomes an empty
            // list through SetCalendar.
            if (PlayerSettings.CalendarGroupList == null && !string.IsNullOrWhiteSpace(O365BoardEmail))
            {
                // The fetch runs on a thread-pool thread, so the constructor returns before the
                // list arrives. The settings save and the CalendarList assignment happen on that
                // thread.
                Task.Run(async () =>
                {
                    bool UseSystemBrowser = PlayerSettings?.UseExternalBrowserForO365Auth == true;
                    PlayerSettings.CalendarGroupList = await ServiceManager.O365Board.GetCalendars(O365BoardEmail, AppInfo.CurrentWindowHandle,UseSystemBrowser);
                    PlayerSettings.Save();
                    // Setting CalendarList also re-selects CurrentCalendar. It keeps the saved
                    // calendar if the new list contains it, and otherwise picks the first entry.
                    CalendarList=SetCalendar(PlayerSettings.CalendarGroupList);
                });
            }
            else
                CalendarList = SetCalendar(PlayerSettings.CalendarGroupList);

            // Keeps HasNetwork in step with the operating system's network state after the initial
            // read above.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (sender, e) =>
            {
                HasNetwork = e.IsAvailable;
            };

            // WhenAnyValue emits the current value on subscribe and then each change. A value is
            // saved only when the board's email differs from the saved one; the new email is then
            // copied into this view-model, PlayerSettings and the board.
            ServiceManager.O365Board
                .WhenAnyValue(x => x.O365Email)
                .Subscribe((o365Email) =>  {
                    if (ServiceManager.O365Board.O365Email != PlayerSettings.O365BoardEmail)
                    {
                        O365BoardEmail = PlayerSettings.O365BoardEmail = ServiceManager.O365Board.O365Email = o365Email;
                        PlayerSettings.Save();
                    }
                }).DisposeWith(disposables);

            // Copies a changed board username into the view-model, settings and board, under the
            // email inequality test shown.
            ServiceManager.O365Board
                .WhenAnyValue(x => x.O365Username)
                .Subscribe((o365Username) => {
                    if (ServiceManager.O365Board.O365Email != PlayerSettings.O365BoardEmail)
                    {
                        O365BoardUsername = PlayerSettings.O365BoardUsername = ServiceManager.O365Board.O365Username = o365Username;
                        PlayerSettings.Save();
                    }
                }).DisposeWith(disposables);

            // Mirrors a calendar chosen on the board into PlayerSettings and saves it, but only
            // when the != test finds the two differ.
            ServiceManager.O365Board
                .WhenAnyValue(x => x.CurrentCalendar)
                .Subscribe((CalendarModel currentCalendar) => {
                    if (ServiceManager.O365Board.CurrentCalendar != PlayerSettings.CurrentCalendar) 
                    {
                        PlayerSettings.CurrentCalendar = ServiceManager.O365Board.CurrentCalendar = currentCalendar;
                        PlayerSettings.Save();
                    }
                }).DisposeWith(disposables);

            // Reverse direction. When the saved calendar changes, for example through the
            // CurrentCalendar setter, and the board holds a different one, the board refreshes
            // data for the new calendar. The message is cleared first so the old status is not
            // shown during the refresh.
            this.PlayerSettings
                .WhenAnyValue(x => x.CurrentCalendar)
                .Subscribe( async (CalendarModel currentCalendar) => {
                    if (ServiceManager.O365Board.CurrentCalendar != PlayerSettings.CurrentCalendar)
                    {
                        SetConnectionMessage(string.Empty, false);
                        bool UseSystemBrowser = PlayerSettings?.UseExternalBrowserForO365Auth == true;
                        RefreshStatus refreshStatus = await ServiceManager.O365Board.RefreshData(PlayerSettings.O365BoardEmail, PlayerSettings.CurrentCalendar, AppInfo.Instance.CurrentWindowHandle, UseSystemBrowser);

                        // Any other status, such as NoChanges, leaves the cleared message in
                        // place.
                        if (refreshStatus.Status == RefreshStatusEnum.OK)
                            SetConnectionMessage(LocalizationProviderHelper.GetLocalizedValue<string>("Refreshed"), false);

                        else if (refreshStatus.Status == RefreshStatusEnum.EncounteredError)
                            SetConnectionMessage(refreshStatus.ErrorMessage, true);

                        else if (refreshStatus.Status == RefreshStatusEnum.NeedsSignIn)
                            SetConnectionMessage(NonTranslatedStrings.O365ErrorSigningIn, true);

                    }
                }).DisposeWith(disposables);

            // Turning reminders off hides any open popup. Turning them on does nothing here;
            // LoadReminders checks the setting on its next run.
            this.PlayerSettings
                .WhenAnyValue(x => x.ShowCalendarReminders)
                .Subscribe((showCalendarReminders) =>
                {
                    if (!showCalendarReminders)
                        NotificationVM.Show = false;
                }).DisposeWith(disposables);

            // The busy indicator goes up when a refresh starts and comes down in the
            // MeetingsUpdated handler below.
            ServiceManager.O365Board.RefreshStarted += (object sender, EventArgs args) =>
            {
                ShowBusy = true;
            };

            // Stores the last status, which WhenActivated uses to choose the initial message.
            // Statuses other than the three handled, such as NoChanges, leave the message as it
            // was but still clear ShowBusy.
            ServiceManager.O365Board.MeetingsUpdated += (object sender, MeetingInviteEvent args) =>
            {
                RefreshStatus = args.Status;
                switch (args.Status)
                {
                    case RefreshStatusEnum.OK:
                        MessageText = LocalizationProviderHelper.GetLocalizedValue<string>("OK");
                        MessageColor = Brushes.White;
                        break;
                    case RefreshStatusEnum.EncounteredError:
                        MessageText = args.ErrorMessage;
                        MessageColor = Brushes.Red;
                        break;
                    case RefreshStatusEnum.NeedsSignIn:
                        MessageText = NonTranslatedStrings.O365ErrorSigningIn;
                        MessageColor = Brushes.Red;
                        break;
                }

                ShowBusy = false;
            };

            // A second flag with the same source and update handler as HasNetwork.
            NetworkConnection = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();


            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (sender, e) =>
            {
                NetworkConnection = e.IsAvailable;
            };

            // Starts the reminder machinery. The method is async void, so the constructor goes on
            // while it waits for the minute boundary.
            SetCalendarNotifications();
            
            // Runs each time the view activates. Commands created here are disposed with
            // waDisposable on deactivation and built again on the next activation.
            this.WhenActivated(waDisposable =>
            {
                // Sets the initial status: signed out when no email is saved, OK after an OK or
                // NoChanges refresh. Any other case keeps the previous message.
                if (string.IsNullOrEmpty(PlayerSettings.O365BoardEmail))
                {
                    MessageText = LocalizationProviderHelper.GetLocalizedValue<string>("SignedOut");
                    MessageColor = Brushes.White;
                }
                else if (RefreshStatus == RefreshStatusEnum.OK || RefreshStatus == RefreshStatusEnum.NoChanges)
                {
                    MessageText = LocalizationProviderHelper.GetLocalizedValue<string>("OK");
                    MessageColor = Brushes.White;
                }

                // Create, not CreateFromTask, so the command finishes as soon as the background
                // task is started. The sign-in itself and its UI updates run in the Task.Run
                // below.
                SignInCommand = ReactiveUI.ReactiveCommand.Create(() =>
                {// Track that sign-in is in progress   
                    isSigningIn = true;
                    signInCancellationTokenSource = new CancellationTokenSource();
                    MessageText = "Signing in... Please complete authentication in browser.";
                    MessageColor = Brushes.Yellow;
                   
                    // With the external-browser option, BringBrowserToFrontAsync is started
                    // without being awaited and given a 30-second window.
                    if (PlayerSettings?.UseExternalBrowserForO365Auth == true)
                    {

                        Fennedor.Reactiv.ViewModels.Dialogs.LaunchExternalBrowserService.BringBrowserToFrontAsync(TimeSpan.FromSeconds(30));
                    }

                    Task.Run(async () =>
                    {
                        try
                        {
                            try
                            {
                                // Use System Browser setting from PlayerSettings
                                bool useSystemBrowser = PlayerSettings?.UseExternalBrowserForO365Auth == true;
                                // SignIn is awaited on the thread-pool thread. Any exception it
                                // throws goes to the catch block below.
                                MicrosoftSignInResult result = await ServiceManager.O365Board.SignIn(AppInfo.CurrentWindowHandle, useSystemBrowser);

                                // Update UI on the main thread
                                await await Application.Current.Dispatcher.InvokeAsync(async () =>
                                {
                                    // This lambda runs on the UI thread. Because it is async,
                                    // InvokeAsync yields an operation whose result is a Task, and
                                    // the double await waits for that inner Task, so the calendar
                                    // fetch in the Success case finishes before the finally block
                                    // runs. A null result counts as a failed sign-in and clears
                                    // the saved account.
                                    if (result == null)
                                    {
                                        this.PlayerSettings.O365BoardEmail = string.Empty;
                                        this.PlayerSettings.O365BoardUsername = string.Empty;
                                        this.PlayerSettings.Save();
                                        MessageText = NonTranslatedStrings.O365ErrorSigningIn;
                                        MessageColor = Brushes.Red;
                                    }
                                    else
                                    {
                                        switch (result.Result)
                                        {
                                            // Stores the account in the view-model, the settings
                                            // and the board, then loads calendars and picks a
                                            // default. Setting PlayerSettings.CurrentCalendar
                                            // triggers the subscription above, which refreshes
                                            // board data for it.
                                            case WebRequestResult.Success:
                                                O365BoardEmail = PlayerSettings.O365BoardEmail = ServiceManager.O365Board.O365Email = result.Email;
                                                O365BoardUsername = PlayerSettings.O365BoardUsername = ServiceManager.O365Board.O365Username = result.Username;
                                                PlayerSettings.Save();
                                                // When a successful result carries an error message,
                                                // the "Signing in" text set at the start of the
                                                // command stays.
                                                if (string.IsNullOrWhiteSpace(result.ErrorMessage))
                                                {
                                                    MessageText = LocalizationProviderHelper.GetLocalizedValue<string>("OK");
                                                    MessageColor = Brushes.White;
                                                }
                                                PlayerSettings.CalendarGroupList = await ServiceManager.O365Board.GetCalendars(O365BoardEmail, AppInfo.CurrentWindowHandle, useSystemBrowser);
                                                // Only group 0 is examined. With groups [A with no
                                                // calendars, B with X], the result here is null,
                                                // while with [A with X, Y] it is X.
                                                this.PlayerSettings.CurrentCalendar = this.PlayerSettings.CalendarGroupList.Count == 0 ? null : (this.PlayerSettings.CalendarGroupList[0].Calendars.Count == 0 ? null : this.PlayerSettings.CalendarGroupList[0].Calendars[0]);
                                                // The CalendarList setter selects again. In the null
                                                // example above the list is [X], which does not
                                                // contain null, so CurrentCalendar becomes X and is
                                                // saved.
                                                CalendarList = SetCalendar(this.PlayerSettings.CalendarGroupList);
                                                break;
                                            // Each failure case clears the saved email and
                                            // username and saves; the cases differ only in message
                                            // and color.
                                            case WebRequestResult.AppNotFound:
                                                this.PlayerSettings.O365BoardEmail = string.Empty;
                                                this.PlayerSettings.O365BoardUsername = string.Empty;
                                                this.PlayerSettings.Save();
                                                MessageText = result.ErrorMessage;
                                                MessageColor = Brushes.Red;
                                                break;

                                            case WebRequestResult.Error:
                                                this.PlayerSettings.O365BoardEmail = string.Empty;
                                                this.PlayerSettings.O365BoardUsername = string.Empty;
                                                this.PlayerSettings.Save();
                                                MessageText = result.ErrorMessage;
                                                MessageColor = Brushes.Red;
                                                break;

                                            case WebRequestResult.NotLoggedIn:
                                                this.PlayerSettings.O365BoardEmail = string.Empty;
                                                this.PlayerSettings.O365BoardUsername = string.Empty;
                                                this.PlayerSettings.Save();
                                                MessageText = NonTranslatedStrings.O365ErrorSigningIn;
                                                MessageColor = Brushes.Red;
                                                break;

                                            // Cancelled is shown in white, not red, but still
                                            // clears the saved account.
                                            case WebRequestResult.Cancelled:
                                                this.PlayerSettings.O365BoardEmail = string.Empty;
                                                this.PlayerSettings.O365BoardUsername = string.Empty;
                                                this.PlayerSettings.Save();
                                                MessageText = LocalizationProviderHelper.GetLocalizedValue<string>("OperationCancelled");
                                                MessageColor = Brushes.White;
                                                break;
                                        }
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                // Handle any exceptions that occur during sign-in
                                await Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    // Reached for any exception from SignIn or the UI block. This
                                    // path leaves the saved account unchanged.
                                    MessageText = "Sign-in error: " + ex.Message;
                                    MessageColor = Brushes.Red;
                                });
                            }
                        }
                        finally
                        {
                            
                            // isSigningIn is reset on the dispatcher. The token source is then
                            // disposed on the pool thread after that call completes.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                isSigningIn = false;
                            });

                            signInCancellationTokenSource?.Dispose();
                            signInCancellationTokenSource = null;
                        }
                    });
                }).DisposeWith(waDisposable);

                // Stops the settings window from closing while the confirmation box is open, and
                // allows closing again after either answer. On Yes, the board signs out and all
                // saved account and calendar data is cleared before one save.
                SignOutCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
                {

                    IStandardMessageBoxService messageBox = Locator.Current.GetService<IStandardMessageBoxService>();
                    SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
                    svm.SetWindowClosable(false);
                    if (await messageBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("Launcher_SignOutConfirmation"), StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Question, true) == StandardMessageBoxResult.Yes)
                    {
                        ServiceManager.O365Board.SignOut();
                        this.PlayerSettings.O365BoardEmail = string.Empty;
                        this.PlayerSettings.O365BoardUsername = string.Empty;
                        this.PlayerSettings.CurrentCalendar = null;
                        this.PlayerSettings.CalendarGroupList = null;
                        this.PlayerSettings.Save();

                        // The displayed account becomes null, while the saved values become empty
                        // strings.
                        O365BoardEmail = null;
                        O365BoardUsername = null;
                        MessageText = LocalizationProviderHelper.GetLocalizedValue<string>("SignedOut");
                        MessageColor = Brushes.White;
                    }
                    svm.SetWindowClosable(true);

                }).DisposeWith(waDisposable);

                // Reloads the calendar list first, so CalendarList may re-select CurrentCalendar,
                // and then refreshes meeting data for the saved calendar. ShowBusy is cleared only
                // by the MeetingsUpdated handler, not here.
                RefreshCalendarCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
                {
                    ShowBusy = true;
                    SetConnectionMessage(string.Empty, false);

                    bool useSystemBrowser = PlayerSettings?.UseExternalBrowserForO365Auth == true;
                    PlayerSettings.CalendarGroupList = await ServiceManager.O365Board.GetCalendars(PlayerSettings.O365BoardEmail, AppInfo.CurrentWindowHandle, useSystemBrowser);
                    CalendarList = SetCalendar(PlayerSettings.CalendarGroupList);

                    RefreshStatus refreshStatus = await ServiceManager.O365Board.RefreshData(PlayerSettings.O365BoardEmail, PlayerSettings.CurrentCalendar, AppInfo.Instance.CurrentWindowHandle, useSystemBrowser);

                    if (refreshStatus.Status == RefreshStatusEnum.OK)
                        SetConnectionMessage(LocalizationProviderHelper.GetLocalizedValue<string>("Refreshed"), false);

                    else if (refreshStatus.Status == RefreshStatusEnum.EncounteredError)
                        SetConnectionMessage(refreshStatus.ErrorMessage, true);

                    else if (refreshStatus.Status == RefreshStatusEnum.NeedsSignIn)
                        SetConnectionMessage(NonTranslatedStrings.O365ErrorSigningIn, true);
                }).DisposeWith(waDisposable);

                SystemSettingsViewModel systemSettingsViewModel = Locator.Current.GetService<SystemSettingsViewModel>();

                // Each activation sets the shared system settings page's scrollbar to Auto.
                systemSettingsViewModel.ScrollBarVisibility = ScrollBarVisibility.Auto;

                // Runs on deactivation: the displayed email reverts to the saved one, so a display
                // change that was never saved is dropped.
                Disposable.Create(() =>
                {
                    // Reset the displayed account to the saved one
                    O365BoardEmail = PlayerSettings.O365BoardEmail;
                }).DisposeWith(waDisposable);
            }
            );


        }
        #endregion

        /// <summary>
        /// Snooze. The next NotifyUser runs five minutes later, and only if reminders are still
        /// shown. NotifyUser sets the interval back to one minute when it finds upcoming reminders.
        /// </summary>
        public void PostponeReminders()
        {
            postponeTimer.Interval = NagEvery5;
            postponeTimer.IsEnabled = NotificationVM.ShownReminders.Count > 0;
        }

        /// <summary>
        /// Red for errors, white otherwise. An empty message with false clears the status line.
        /// </summary>
        public void SetConnectionMessage(string message, bool isError)
        {
            MessageColor = isError? Brushes.Red: Brushes.White;
            MessageText = message;
        }

        /// <summary>
        /// Sets up reminders once, from the constructor. The postpone tick and MeetingsUpdated
        /// handlers attach right away. The updateTimer tick handler attaches only after the first
        /// WaitToLoadReminders returns, and each tick loads reminders and then realigns the timer
        /// to the minute. Calling this again would attach a second set of handlers.
        /// </summary>
        public async void SetCalendarNotifications()
        {
            // Example: RemindMinutesBefore of 10 gives 00:10:00, the window that LoadReminders
            // tests against.
            ReminderEventDelay = new TimeSpan(0, PlayerSettings.RemindMinutesBefore, 0);
            postponeTimer.Interval = NagEvery1;
            postponeTimer.Tick += async (sender, e) => await NotifyUser();

            

            ServiceManager.O365Board.MeetingsUpdated += async (sender, e) =>
            {
                await LoadReminders();
            };
            updateTimer.Interval = NagEvery1;
            await WaitToLoadReminders();
            updateTimer.Tick += async (sender, e) =>
            {
                await LoadReminders();
                await WaitToLoadReminders();
            };
        }

        /// <summary>
        /// Disables updateTimer, then polls in 5 ms steps until the clock's second is 56 to 59 or 0
        /// to 4. It enables the timer there, which restarts its one-minute interval, so ticks land
        /// near the top of each minute. Example: called at 12:00:20, it waits about 36 seconds.
        /// </summary>
        async Task WaitToLoadReminders()
        {
            updateTimer.IsEnabled = false;
            while (true)
            {
                int secondsIntoMinute = DateTime.Now.Second;
                if (secondsIntoMinute >= 5 && secondsIntoMinute <= 55) // occasionally ticker gets off, if we get off, reload at :5. The seconds need to be divisible by 5
                    await Task.Delay(5);
                else
                {
                    updateTimer.IsEnabled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Refreshes the countdown text of every shown reminder. If any meeting is still ahead, it
        /// shows the popup and beeps. Reminders whose start has passed stay listed with the overdue
        /// suffix; on their own they neither reshow the popup nor beep, and if only they remain the
        /// postpone timer stops.
        /// </summary>
        private async Task NotifyUser()
        {
            // Ensure that reminders are shown n minutes before appointment and that after m minutes they are removed
            postponeTimer.IsEnabled = this.NotificationVM.ShownReminders.Count > 0;    // if we have reminders, set the timer interval to 1 minute so we get notified every minute
            DateTime now = DateTime.Now;
            bool newRemindersFound = false;

            if (this.NotificationVM.ShownReminders.Count > 0)
            {
                // Modify the time remaining in the notification text
                
                // the computed properties in the ReminderClass don't notify, so we need to create a new collection and trigger the change will object replacement
                ObservableCollection<ReminderModel> shownReminders = new ObservableCollection<ReminderModel>(this.NotificationVM.ShownReminders);
                // Loops over a copy, so ShownReminders is not changed while being iterated.
                foreach (ReminderModel r in shownReminders)
                {
                    
                    TimeSpan timeToMeeting = r.Start - now;
                    // Example: 4 min 40 s ahead gives TotalMinutes 4.67, cut to 4, plus 1 for 40
                    // s, so 5. For past times Seconds is negative, so there is no rounding up: 2
                    // min 40 s late gives -2.
                    int secondsRoundingUp = timeToMeeting.Seconds >= 30 ? 1 : 0; // round up to the next minute when 30 seconds or more
                    int minutes = (int)timeToMeeting.TotalMinutes + secondsRoundingUp; // round up to the next minute when 30 seconds or more
                    string overdue = string.Empty;

                    // A meeting 20 seconds late yields 0, which is not below 0, so it still counts
                    // as upcoming and triggers the popup.
                    if (minutes < 0)
                    {
                        minutes *= -1; // math function takes care of the "-in/-before"
                        overdue = " " + NonTranslatedStrings.Overdue;
                    }
                    else
                    {
                        this.NotificationVM.Show = true;
                        newRemindersFound = true;
                    }

                    // Examples: 45 gives "45 minutes"; 90 gives 1 hour; 1500 gives 25 hours, above
                    // 24, so 1 day; exactly 24 hours stays as 24 hours.
                    if (minutes < 60)
                        r.TimeToMeeting = string.Format("{0} {1}{2}", minutes, NonTranslatedStrings.Minutes, overdue);
                    else
                    {
                        int hours = minutes / 60;
                        if (hours > 24)
                        {
                            int days = hours / 24;
                            r.TimeToMeeting = string.Format("{0} {1}{2}", days, NonTranslatedStrings.Days, overdue);
                        }
                        else
                            r.TimeToMeeting = string.Format("{0} {1}{2}", hours, NonTranslatedStrings.Hours, overdue);
                    }
                }
                NotificationVM.ShownReminders = shownReminders;
            }

            if (newRemindersFound)
            {
                // reset the timer to every 1 minute to update the time remaining counts
                postponeTimer.Interval = NagEvery1;

                // Beep.wav comes from the resources assembly by pack URI. The using block disposes
                // its stream after the beep loop.
                var soundStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Sounds/Beep.wav"));

                using (Stream s = soundStream.Stream)
                {
                    System.Media.SoundPlayer player = new System.Media.SoundPlayer(s);
                    player.Load();


                    //  play the sound up to 5 times, stop if the user closes it
                    for (int i = 0; i < 5; i++)
                    {
                        // Play returns at once, and the one-second delay spaces the repeats, so
                        // the loop lasts up to about five seconds and stops within a second of the
                        // popup closing.
                        if (this.NotificationVM.Show == false)
                            break;

                        player.Play();
                        await Task.Delay(1000);
                    }
                }
            }
            else
                postponeTimer.Stop(); // Stop the timer from doing anything until it's reset with a new appointment
        }

        /// <summary>
        /// Reads and writes straight through to PlayerSettings and saves on every set. When set
        /// false, the ShowCalendarReminders subscription in the constructor hides the popup.
        /// </summary>
        public bool ShowReminders
        {
            get
            {
                return PlayerSettings.ShowCalendarReminders;
            }
            set
            {
                PlayerSettings.ShowCalendarReminders = value;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }

        private TimeSpan _ReminderStart;
        /// <summary>
        /// The window before a meeting's start in which LoadReminders adds a reminder. It is set
        /// only from RemindMinutesBefore and its initial setup.
        /// </summary>
        public TimeSpan ReminderEventDelay
        {
            get { return _ReminderStart; }
            private set { this.RaiseAndSetIfChanged(ref _ReminderStart, value); }
        }

        /// <summary>
        /// A value of 0 gives an empty window, since LoadReminders needs time left above zero and
        /// within the window. TimeSpan(0, m, 0) accepts minutes above 59, so 90 gives 1:30.
        /// </summary>
        public int RemindMinutesBefore
        {
            get { return PlayerSettings.RemindMinutesBefore; }
            set
            {
                PlayerSettings.RemindMinutesBefore = value;
                PlayerSettings.Save();
                ReminderEventDelay = new TimeSpan(0, PlayerSettings.RemindMinutesBefore, 0);
                this.RaisePropertyChanged();
            }
        }

        private string _O365BoardEmail;
        public string O365BoardEmail
        {
            get { return _O365BoardEmail; }
            set { this.RaiseAndSetIfChanged(ref _O365BoardEmail, value); }
        }

        private string _O365BoardUsername;
        public string O365BoardUsername
        {
            get { return _O365BoardUsername; }
            set { this.RaiseAndSetIfChanged(ref _O365BoardUsername, value); }
        }

        /// <summary>
        /// Scans the board's events for meetings starting within ReminderEventDelay that have no
        /// reminder yet. Each one is added to both CurrentReminders and ShownReminders on the UI
        /// thread. Started meetings are then removed from CurrentReminders only, so they stay
        /// visible in the popup. NotifyUser runs only if something new was added; errors are
        /// logged, and the flag is cleared in finally.
        /// </summary>
        private async Task LoadReminders()
        {
            if (this.PlayerSettings.ShowCalendarReminders && ServiceManager.O365Board.Events != null && updatingNotifications == false)
            {
                try
                {
                    updatingNotifications = true;
                    bool newRemindersFound = false;
                    // Check for reminders to add to notifications
                    foreach (Microsoft.Graph.Event evt in ServiceManager.O365Board.Events)
                    {
                        // Graph event times are strings. An offset-free string parses as
                        // Unspecified kind, and ToLocalTime treats that as UTC.
                        DateTime start = DateTime.Parse(evt.Start.DateTime).ToLocalTime();
                        DateTime end = DateTime.Parse(evt.End.DateTime).ToLocalTime();

                        TimeSpan timeLeft = start - DateTime.Now;

                        if (timeLeft > TimeSpan.Zero && timeLeft <= ReminderEventDelay // event is in future AND occurs in the reminder window...
                                && this.NotificationVM.CurrentReminders.Contains(evt) == false) // AND no reminder for the same event exists...
                        {
                            ReminderModel newReminder = new ReminderModel { TheEvent = evt, Start = start, End = end, Title = evt.Subject };
                            UIThreadHelper.Run(() =>
                            {
                                this.NotificationVM.CurrentReminders.Add(newReminder);
                                this.NotificationVM.ShownReminders.Add(newReminder);
                            });
                            newRemindersFound = true;
                        }
                    }

                    // Check for any appointments to remove from notifications (gone by)
                    List<ReminderModel> pastNotifications = new List<ReminderModel>();
                    DateTime dateTimeNow = DateTime.Now;
                    foreach (ReminderModel reminder in this.NotificationVM.CurrentReminders)
                    {
                        // A reminder counts as past once its start time is reached. The end time
                        // plays no part here.
                        if ((reminder.Start - dateTimeNow) < TimeSpan.Zero)
                            pastNotifications.Add(reminder);
                    }

                    // Remove any past notifications from CurrentNotifications so they have no chance of being displayed
                    foreach (ReminderModel item in pastNotifications)
                        UIThreadHelper.Run(()=>this.NotificationVM.CurrentReminders.Remove(item));

                    // Only notify the user if there is at least one new appointment
                    if (newRemindersFound)
                        await this.NotifyUser();
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex);
                }
                finally
                {
                    updatingNotifications = false;
                }
            }
        }

        private bool _ShowBusy;
        public bool ShowBusy
        {
            get { return _ShowBusy; }
            set { this.RaiseAndSetIfChanged(ref _ShowBusy, value); }
        }

        bool _HasNetwork;
        public bool HasNetwork
        {
            get { return _HasNetwork; }
            set { this.RaiseAndSetIfChanged(ref _HasNetwork, value); }
        }

        /// <summary>
        /// After storing the list, it selects a calendar. A null or empty list clears
        /// CurrentCalendar; otherwise the current calendar is kept if the list contains it, and if
        /// not, the first entry is chosen. Through CurrentCalendar's setter, replacing the list can
        /// save settings and start a board refresh.
        /// </summary>
        private List<CalendarModel> _CalendarList;
        public List<CalendarModel> CalendarList
        {
            get { return _CalendarList; }
            set
            {
                this.RaiseAndSetIfChanged(ref _CalendarList, value);
                if (value == null || value.Count ==0)
                {
                    CurrentCalendar = null;
                    return;
                }

                if (!value.Contains(CurrentCalendar))
                    CurrentCalendar = value[0];
                else
                    CurrentCalendar = value.Find(x => x == CurrentCalendar);

            }
        }

        private CalendarModel _CurrentCalendar;
        /// <summary>
        /// Saves to PlayerSettings only when the value differs, so setting the same calendar again
        /// does not save.
        /// </summary>
        public CalendarModel CurrentCalendar
        {
            get { return _CurrentCalendar; }
            set 
            {
                this.RaiseAndSetIfChanged(ref _CurrentCalendar, value);
                if (PlayerSettings.CurrentCalendar != value)
                {
                    PlayerSettings.CurrentCalendar = value;
                    PlayerSettings.Save();
                }
            }
        }

        /// <summary>
        /// Flattens the groups, in order, into one list, and returns an empty list for null.
        /// Example: groups [A: {X, Y}, B: {Z}] give [X, Y, Z].
        /// </summary>
        List<CalendarModel> SetCalendar(List<CalendarGroupModel> calendarList)
        {
            List<CalendarModel> cal = new List<CalendarModel>();

            if (calendarList != null)
                foreach (CalendarGroupModel cgm in calendarList)
                    foreach (CalendarModel cm in cgm.Calendars)
                        cal.Add(cm);

            return cal;
        }


        private RefreshStatusEnum _RefreshStatus;
        /// <summary>
        /// Last status reported by MeetingsUpdated. Activation reads it to choose the opening
        /// message.
        /// </summary>
        public RefreshStatusEnum RefreshStatus
        {
            get { return _RefreshStatus; }
            set { this.RaiseAndSetIfChanged(ref _RefreshStatus, value); }
        }

        private string _MessageText;
        public string MessageText
        {
            get { return _MessageText; }
            set { this.RaiseAndSetIfChanged(ref _MessageText, value); }
        }

        private SolidColorBrush _MessageColor;
        public SolidColorBrush MessageColor
        {
            get { return _MessageColor; }
            set { this.RaiseAndSetIfChanged(ref _MessageColor, value); }
        }

        private bool _HasError;
        public bool HasError
        {
            get { return _HasError; }
            set { this.RaiseAndSetIfChanged(ref _HasError, value); }
        }
        private bool _NetworkConnection;
        public bool NetworkConnection
        {
            get { return _NetworkConnection; }
            set { this.RaiseAndSetIfChanged(ref _NetworkConnection, value); }
        }

        #region Commands
        /// <summary>
        /// Commands marked [Reactive] raise change notifications on assignment. The view needs this
        /// because WhenActivated assigns new instances on each activation.
        /// </summary>
        [Reactive] public ReactiveCommand<Unit, Unit> SignInCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> CancelSignInCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> RefreshCalendarListCommand { get; private set; }
        [Reactive] public ReactiveCommand<Unit, Unit> SignOutCommand { get; private set; }
        [Reactive] public ReactiveCommand<Unit, Unit> RefreshCalendarCommand { get; private set; }
        #endregion

        // Protected implementation of Dispose pattern. 
        protected override void Dispose(bool disposing)
        {
            // Releases the subscriptions in disposables only once. The base Dispose runs on every
            // call, including repeat calls.
            if (!disposed)
            {
                //prevent manual disposing and garbage collection from running this method twice if already disposed.

                if (disposing)
                {
                    // Free other state (managed objects).
                    disposables.Dispose();
                    disposables = null;
                }

                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
