/*
 * Holds the state of an Office 365 calendar account: email, username, selected calendar, fetched
 * events and the last error. It reaches the account mostly through the tray app over IPC. SignIn
 * either calls Board in this process, when the system browser is requested, or starts the tray app
 * and sends it a sign-in message. GetCalendars and RefreshData likewise start the tray app first
 * and then send a request, each passing a default reply built from ServerDownError. RefreshData
 * fills Events, ErrorMessage and ErrorStatus, raising RefreshStarted before and MeetingsUpdated
 * after. SignOut clears the account only after the tray confirms it forgot the accounts.
 */
using System;
using System.Collections.Generic;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Web_Proxy;
using System.Threading.Tasks;
using static Fennedor.Services.Web.MicrosoftProxy;
using Fennedor.Services.Web.Enums;
using Fennedor.Services.Tools.Enums;
using ReactiveUI;
using Fennedor.Services.Tools.Internal.Models;
using Microsoft.Graph;
using Fennedor.Services.WindowsServices.Events;
using System.Runtime.InteropServices;

namespace Fennedor.Services.WindowsServices.ServiceHelpers
{
    public class O365BoardServices : ReactiveObject
    {
        /// <summary>
        /// Guards RefreshData against overlapping runs. It is cleared after every run that passed
        /// the guard, including one that caught an exception.
        /// </summary>
        private bool isRefreshing;
        /// <summary>
        /// Local time stamped at the end of every refresh that passed the guard, whether it
        /// succeeded or failed.
        /// </summary>
        internal DateTime LastChecked;

        private string _O365Email;

        private string _O365Username;

        /// <summary>
        /// Defaults to ten minutes.
        /// </summary>
        public TimeSpan RefreshInterval { get; set; } = new TimeSpan(0, 10, 0);
        /// <summary>
        /// DaysBack and DaysForward are copied into every events request; they default to 5 and 10
        /// days.
        /// </summary>
        public int DaysBack { get; set; } = 5;
        /// <summary>
        /// Serves both as the text of the default IPC replies and as the marker RefreshData
        /// compares against. A response carrying exactly this message is therefore treated as the
        /// tray not answering.
        /// </summary>
        public string ServerDownError { get; } = "Server Down";
        public int DaysForward { get; set; } = 10;
        /// <summary>
        /// Set to null by every failed refresh, so readers must handle null as well as an empty
        /// list.
        /// </summary>
        public List<Event> Events { get; private set; } = new List<Event>();

        internal O365BoardServices() { }


        public string O365Email
        {
            get => _O365Email;
            set => this.RaiseAndSetIfChanged(ref _O365Email, value);
        }

        public string O365Username
        {
            get => _O365Username;
            set => this.RaiseAndSetIfChanged(ref _O365Username, value);
        }
        private CalendarModel _CurrentCalendar;
        public CalendarModel CurrentCalendar
        {
            get => _CurrentCalendar;
            set => this.RaiseAndSetIfChanged(ref _CurrentCalendar, value);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Maps every outcome to a MicrosoftSignInResult instead of throwing. In the system-browser
        /// path, a null first tuple item becomes Error "Sign in failed.". An
        /// UnauthorizedAccessException becomes EmptyCache, and any other exception becomes Error
        /// with its message.
        /// </summary>
        public async Task<MicrosoftSignInResult> SignIn(IntPtr hWnd, bool useSystemBrowser = false)
        {
            if (useSystemBrowser)
            {
                try
                {
                    var tokenResult = await Board.Instance.GetBoardAccount(O365Email, hWnd, useSystemBrowser);
                    return tokenResult.Item1 ?? new MicrosoftSignInResult
                    {
                        Result = WebRequestResult.Error,
                        ErrorMessage = "Sign in failed."
                    };
                }
                catch (UnauthorizedAccessException)
                {
                    // For EmptyCache, ErrorMessage carries the cache path rather than readable
                    // text.
                    return new MicrosoftSignInResult
                    {
                        Result = WebRequestResult.EmptyCache,
                        ErrorMessage = Board.Instance.MsCachePath
                    };
                }
                catch (Exception wex)
                {
                    return new MicrosoftSignInResult
                    {
                        Result = WebRequestResult.Error,
                        ErrorMessage = wex.Message
                    };
                }
            }
            else
            {
                // useSystemBrowser is always false in this branch. Task.Run keeps the synchronous
                // SendMessage off the caller's thread. Unlike the other branch, O365Email is not
                // sent.
                return await Task.Run(async () =>
                {
                    await ServiceManager.TrayApp.StartTrayApp();
                    return IpcManager.TrayApp.SendMessage<MicrosoftSignInResult, CalendarSignInRequest>(TrayAppEnum.O365BoardSignIn, new CalendarSignInRequest
                    {
                        HWnd = hWnd,
                        UseSystemBrowser = useSystemBrowser
                    }, new MicrosoftSignInResult
                    {
                        Result = WebRequestResult.ServerDown,
                        ErrorMessage = ServerDownError
                    });
                });
            }
        }

        public async Task<List<CalendarGroupModel>> GetCalendars(string email, IntPtr hWnd, bool useSystemBrowser = false)
        {
            var groupResult = await Task.Run(async () =>
            {
                await ServiceManager.TrayApp.StartTrayApp();
                return IpcManager.TrayApp.SendMessage<List<CalendarGroupModel>, CalendarRequestModel>(TrayAppEnum.CalendarList_Get, new CalendarRequestModel
                {
                    HWnd = hWnd,
                    EmailAddress = email,
                    UseSystemBrowser = useSystemBrowser
                },
                new List<CalendarGroupModel>
                {
                    new CalendarGroupModel
                    {
                        // When the tray does not answer, callers receive one group whose ID is
                        // "Error" and whose Name is ServerDownError, not an empty list.
                        ID = "Error",
                        Name = ServerDownError
                    }
                });
            });
            // Each group name is converted first, so every calendar's GroupName receives the
            // converted name, not the raw one.
            foreach (var item in groupResult)
            {
                item.Name = DataConverter.WinStringToUnicode(item.Name);
                foreach (var calendar in item.Calendars)
                {
                    calendar.Name = DataConverter.WinStringToUnicode(calendar.Name);
                    calendar.GroupName = item.Name;
                }
            }
            return groupResult;
        }

        public async Task<RefreshStatus> RefreshData(string email, CalendarModel calendar, IntPtr hWnd, bool useSystemBrowser = false)
        {
            // A signed-out state and a refresh already in progress both return Refreshing with the
            // previous ErrorMessage. In that case no event is raised and LastChecked is unchanged.
            if (IsSignedIn && !isRefreshing)
            {
                try
                {
                    // RefreshStarted fires before the tray app is started, so listeners see it
                    // even when the refresh then fails.
                    RefreshStarted?.Invoke(this, new EventArgs());
                    await ServiceManager.TrayApp.StartTrayApp();
                    isRefreshing = true;
                    var meetingsResponse = await Task.Run(() =>
                    {
                        var request = new CalendarEventsRequestModel
                        {
                            DaysBack = DaysBack,
                            DaysForward = DaysForward,
                            EmailAddress = email,
                            HWnd = hWnd,
                            Calendar = calendar,
                            UseSystemBrowser = useSystemBrowser
                        };
                        return IpcManager.TrayApp.SendMessage<CalendarEventsResponseModel, CalendarEventsRequestModel>(TrayAppEnum.O365BoardEvents_Get, request, new CalendarEventsResponseModel { ErrorMessage = ServerDownError });
                    });

                    // The ServerDownError check must come first; otherwise the generic branch
                    // below would report it as Failed, not ServerDown.
                    if (meetingsResponse.ErrorMessage == ServerDownError)
                    {
                        Events = null;
                        ErrorMessage = "Can't connect to Tray App";
                        ErrorStatus = RefreshStatusEnum.ServerDown;
                    }
                    else if (!string.IsNullOrEmpty(meetingsResponse.ErrorMessage))
                    {
                        Events = null;
                        ErrorMessage = meetingsResponse.ErrorMessage;
                        ErrorStatus = RefreshStatusEnum.Failed;
                    }
                    else
                    {
                        CurrentCalendar = meetingsResponse.CurrentCalendar;
                        Events = meetingsResponse.Events;
                        ErrorMessage = string.Empty;
                        // A successful reply with null Events gives NoEvents, while an empty list
                        // still gives Success.
                        ErrorStatus = Events == null ? RefreshStatusEnum.NoEvents : RefreshStatusEnum.Success;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the steps above ends as Failed with its message, and the
                    // refresh still completes normally below.
                    Events = null;
                    ErrorMessage = ex.Message;
                    ErrorStatus = RefreshStatusEnum.Failed;
                }
                isRefreshing = false;
                LastChecked = DateTime.Now;
                // The sender is null, and the event carries the same message and status as the
                // returned RefreshStatus.
                MeetingsUpdated?.Invoke(null, new MeetingInviteEvent { Events = Events, ErrorMessage = ErrorMessage, Status = ErrorStatus });
                return new RefreshStatus { ErrorMessage = ErrorMessage, Status = ErrorStatus };
            }

            return new RefreshStatus { Status = RefreshStatusEnum.Refreshing, ErrorMessage = ErrorMessage };

        }

        /// <summary>
        /// The list, including the default null, is passed to the tray unchanged. The default reply
        /// is false.
        /// </summary>
        public bool ForgetAccounts(List<string> accounts = null)
        {
            return IpcManager.TrayApp.SendMessage<bool, List<string>>(TrayAppEnum.ForgetAccounts, accounts, false);
        }

        public event EventHandler<MeetingInviteEvent> MeetingsUpdated;

        public event EventHandler RefreshStarted;
        public string ErrorMessage { get; set; }
        public RefreshStatusEnum ErrorStatus { get; set; }
        public bool IsSignedIn
        {
            get
            {
                // True whenever an email is stored; no token or tray check is made.
                return !string.IsNullOrEmpty(O365Email);
            }
        }

        /// <summary>
        /// Sends ForgetAccounts with a null list. The fields are cleared only on a true reply, so a
        /// tray that does not answer leaves this object signed in.
        /// </summary>
        public bool SignOut()
        {
            if (ForgetAccounts())
            {
                O365Email = null;
                O365Username = null;
                CurrentCalendar = null;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Returned by RefreshData: the status and message of the run, or Refreshing when the run was
    /// skipped.
    /// </summary>
    public class RefreshStatus
    {
        public RefreshStatusEnum Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Plain carrier for account state: the sign-in flag, name, email and selected calendar.
    /// </summary>
    public class AccountChangeData
    {
        public bool SignedIn { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public CalendarModel CurrentCalendar { get; set; }
    }
}
