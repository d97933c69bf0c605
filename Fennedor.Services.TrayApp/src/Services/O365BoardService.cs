/*
 * Signs in to Microsoft Graph through a shared board proxy and reads the user's calendar groups,
 * calendars and calendar-view events for the tray app. SignIn asks MicrosoftProxy.Board for an
 * account and keeps the returned MicrosoftUserProxy in Proxy, which every later Graph call on the
 * singleton reuses. GetEvents and GetEventsWithoutZoomLinks sign in only when no proxy is held,
 * get the first event page from GetEventsApi, and then follow NextPageRequest to collect the rest.
 * GetEventsApi picks a default calendar through GetCalendarList when the request has none. Both
 * retry loops react to a Graph ServiceException by waiting a second and signing in again, up to
 * MaxRetry attempts, and report failure through error messages or an "Error" placeholder group.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Web_Proxy;
using Fennedor.Services.Web;

namespace Fennedor.Services.TrayApp.Services
{
    //
    // Read calendar events with O365BoardService
    //
    internal class O365BoardService
    {
        /// <summary>
        /// Single shared instance; the private constructor prevents others, so the Proxy it holds
        /// is shared by every caller.
        /// </summary>
        public static O365BoardService Instance { get; } = new O365BoardService();
        /// <summary>
        /// Attempt count for both retry loops; it is static, so changing it affects every call, and
        /// at zero or below the loops never run and the methods go straight to their error results.
        /// </summary>
        public static int MaxRetry { get; set; } = 5;

        private O365BoardService()
        {
        }

        /// <summary>
        /// ICalendarEventPage with current calendar
        /// </summary>
        internal class ICalEvents
        {
            /// <summary>
            /// A null EventPage marks a failed load, with ErrorMessage carrying the reason;
            /// CurrentCalendar is filled only on success.
            /// </summary>
            public ICalendarCalendarViewCollectionPage EventPage { get; set; } = null;
            public string ErrorMessage { get; set; } = null;
            public CalendarModel CurrentCalendar { get; set; }
        }

        // Keep sign-in
        private MicrosoftUserProxy Proxy { get; set; } = null;

        /// <summary>
        /// Microsoft sign-in to board service
        /// </summary>
        /// <param name="email"></param>
        /// <param name="hwnd"></param>
        /// <param name="useSystemBrowser"></param>
        /// <returns></returns>
        public async Task<MicrosoftSignInResult> SignIn(string email, IntPtr hwnd, bool useSystemBrowser = false)
        {
            // Every exception is turned into a MicrosoftSignInResult, so callers only need to
            // check Result.
            try
            {
                (MicrosoftSignInResult, MicrosoftUserProxy) signIn =
                    await MicrosoftProxy.Board.Instance.GetBoardAccount(email, hwnd, useSystemBrowser);

                // The proxy is stored whatever Result says, so later calls reuse whatever
                // GetBoardAccount handed back.
                this.Proxy = signIn.Item2;
                return signIn.Item1;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial maps to Forbidden, and ErrorMessage holds the board cache path
                // instead of exception text; Proxy is left as it was.
                return new MicrosoftSignInResult()
                {
                    Result = Web.Enums.WebRequestResult.Forbidden,
                    ErrorMessage = MicrosoftProxy.Board.Instance.MsCachePath
                };
            }
            catch (Exception e)
            {
                // Any other failure maps to Unknown with the exception's message, again without
                // touching Proxy.
                return new MicrosoftSignInResult()
                {
                    Result = Web.Enums.WebRequestResult.Unknown,
                    ErrorMessage = e.Message
                };
            }
        }

        /// <summary>
        /// Forget accounts and cache
        /// </summary>
        /// <param name="accounts"></param>
        public void ForgetAccounts(List<string> accounts)
        {
            // Only the board proxy's accounts and cache are cleared; the Proxy held here is not
            // reset, so later calls keep using it.
            MicrosoftProxy.Board.Instance.ForgetAccount(accounts);
        }

        /// <summary>
        /// Get calendar meetings
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<CalendarEventsResponseModel> GetEvents(CalendarEventsRequestModel request)
        {
            // Load events
            List<Event> newEvents = new();

            // The email is checked before any sign-in because SignIn needs it; this path returns
            // Events as null, while later paths return a list.
            if (string.IsNullOrWhiteSpace(request.EmailAddress))
            {
                return new CalendarEventsResponseModel()
                {
                    ErrorMessage = "Error: email missing",
                    Events = null
                };
            }

            // Stays empty on success, so an empty ErrorMessage in the response means no error was
            // recorded.
            string errorMessage = string.Empty;

            // A held proxy is assumed usable; expired sessions are handled by the re-sign-in
            // inside GetEventsApi's retry loop.
            if (Proxy is null)
            {
                // Sign in
                MicrosoftSignInResult msi = await SignIn(request.EmailAddress, request.HWnd, request.UseSystemBrowser);

                // Signin failed, then quit
                if (msi.Result != Web.Enums.WebRequestResult.Success)
                {
                    return new CalendarEventsResponseModel()
                    {
                        ErrorMessage = msi.ErrorMessage,
                        Events = null
                    };
                }
            }

            // load events
            try
            {
                // GetEventsApi may set request.Calendar to the default calendar, which is why the
                // response's CurrentCalendar reflects the calendar actually used.
                ICalEvents eventResult = await GetEventsApi(request);

                if (eventResult.EventPage is not null)
                {
                    newEvents.AddRange(eventResult.EventPage.CurrentPage);

                    // Drains every page; for example, three pages mean one AddRange from the first
                    // page plus two GetAsync calls here. Only NullReferenceException is caught
                    // around this loop, so other errors from page requests propagate to the
                    // caller.
                    while (eventResult.EventPage.NextPageRequest != null)
                    {
                        eventResult.EventPage = await eventResult.EventPage.NextPageRequest.GetAsync();
                        newEvents.AddRange(eventResult.EventPage.CurrentPage);
                    }

                    try
                    {
                        // Detection works on the collected list in place, and any failure is
                        // swallowed so the events are still returned.
                        MeetingLinkHelper.AutoDetectZoomLinks(newEvents);
                    }
                    catch (Exception)
                    {

                    }
                }
                else
                {
                    // The API's message is copied only when non-empty, so errorMessage keeps its
                    // empty default otherwise.
                    if (!string.IsNullOrEmpty(eventResult.ErrorMessage))
                    {
                        errorMessage = eventResult.ErrorMessage;
                    }
                }
            }
            catch (NullReferenceException)
            {
                // A null dereference in the loading steps is reported as a connection failure;
                // events gathered before it remain in newEvents and are returned.
                errorMessage = "Can't connect to server";
            }

            // Events is always a list here, possibly empty or partial, and an empty list paired
            // with an ErrorMessage signals failure.
            return new CalendarEventsResponseModel()
            {
                ErrorMessage = errorMessage,
                Events = newEvents,
                CurrentCalendar = request.Calendar
            };
        }

        /// <summary>
        /// Get calendar meetings
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<CalendarEventsResponseModel> GetEventsWithoutZoomLinks(CalendarEventsRequestModel request)
        {
            // Load events
            List<Event> newEvents = new();

            if (string.IsNullOrWhiteSpace(request.EmailAddress))
            {
                return new CalendarEventsResponseModel()
                {
                    ErrorMessage = "Error: email missing",
                    Events = null
                };
            }

            string errorMessage = string.Empty;

            if (Proxy is null)
            {
                // Sign in
                MicrosoftSignInResult msi = await SignIn(request.EmailAddress, request.HWnd, request.UseSystemBrowser);

                // Signin failed, then quit
                if (msi.Result != Web.Enums.WebRequestResult.Success)
                {
                    return new CalendarEventsResponseModel()
                    {
                        ErrorMessage = msi.ErrorMessage,
                        Events = null
                    };
                }
            }

            // load events
            try
            {
                // Same flow as GetEvents except that Zoom link detection is skipped, so changes to
                // one flow need the same change in the other.
                ICalEvents eventResult = await GetEventsApi(request);

                if (eventResult.EventPage is not null)
                {
                    newEvents.AddRange(eventResult.EventPage.CurrentPage);

                    while (eventResult.EventPage.NextPageRequest != null)
                    {
                        eventResult.EventPage = await eventResult.EventPage.NextPageRequest.GetAsync();
                        newEvents.AddRange(eventResult.EventPage.CurrentPage);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(eventResult.ErrorMessage))
                    {
                        errorMessage = eventResult.ErrorMessage;
                    }
                }
            }
            catch (NullReferenceException)
            {
                errorMessage = "Can't connect to server";
            }

            return new CalendarEventsResponseModel()
            {
                ErrorMessage = errorMessage,
                Events = newEvents,
                CurrentCalendar = request.Calendar
            };
        }

        /// <summary>
        /// Get list of user calendars
        /// </summary>
        /// <returns></returns>
        public async Task<List<CalendarGroupModel>> GetCalendarList(CalendarRequestModel request)
        {
            // Unlike the event methods, no email check is made before signing in; a failed sign-in
            // yields one group named "Error", which GetEventsApi detects by that name.
            if (Proxy is null)
            {
                // Sign in
                MicrosoftSignInResult msi = await SignIn(request.EmailAddress, request.HWnd, request.UseSystemBrowser);

                // Sign in failed, then quit
                if (msi.Result != Web.Enums.WebRequestResult.Success)
                {
                    return new List<CalendarGroupModel>()
                    {
                        new CalendarGroupModel()
                        {
                            Name = "Error",
                            ID = "Sign In Failed"
                        }
                    };
                }
            }

            string errorMessage = string.Empty;
            // Each attempt rebuilds the list from scratch, so calendars gathered by a failed
            // attempt are discarded.
            for (int i = 0; i < MaxRetry; i++)
            {
                // 1 marks a Graph ServiceException that triggers re-sign-in; 0 means success or
                // another error that is retried at once.
                int err = 0;
                try
                {
                    List<CalendarGroupModel> newListGroup = new();

                    // Load calendar groups
                    IUserCalendarGroupsCollectionPage calendarGroups =
                        await Proxy.Api.Me.CalendarGroups.Request().GetAsync();

                    foreach(CalendarGroup calendarGroup in calendarGroups)
                    {
                        // Create new calendar group
                        CalendarGroupModel newGroup = new CalendarGroupModel()
                        {
                            Name = calendarGroup.Name,
                            ID = calendarGroup.Id
                        };

                        // Calendars are requested per group, so the number of Graph calls grows
                        // with the number of groups and pages.
                        ICalendarGroupCalendarsCollectionPage calendars =
                            await Proxy.Api.Me.CalendarGroups[calendarGroup.Id].Calendars.Request().GetAsync();

                        foreach (Calendar calendar in calendars)
                        {
                            // Create child calendar into parent group
                            newGroup.Calendars.Add(new CalendarModel()
                            {
                                Name = calendar.Name,
                                ID = calendar.Id,
                                GroupName = calendarGroup.Name,
                                GroupID = calendarGroup.Id
                            });
                        }

                        // Follows the calendar pages until NextPageRequest is null, tagging each
                        // calendar with its parent group's name and ID.
                        ICalendarGroupCalendarsCollectionRequest nextRequest = calendars.NextPageRequest;

                        while (nextRequest is not null)
                        {
                            ICalendarGroupCalendarsCollectionPage nextPage = await nextRequest.GetAsync();

                            foreach (Calendar calendar in nextPage)
                            {
                                // Create child calendar into parent group
                                newGroup.Calendars.Add(new CalendarModel()
                                {
                                    Name = calendar.Name,
                                    ID = calendar.Id,
                                    GroupName = calendarGroup.Name,
                                    GroupID = calendarGroup.Id
                                });
                            }

                            nextRequest = nextPage.NextPageRequest;
                        }

                        // Empty groups are dropped, so a first group with no calendars can only be
                        // the "Error" placeholder.
                        if (newGroup.Calendars.Count > 0)
                        {
                            newListGroup.Add(newGroup);
                        }
                    }

                    return newListGroup;
                }   // try
                catch (ServiceException)
                {
                    // Other exceptions leave err at 0, so the next attempt starts immediately
                    // without a new sign-in.
                    err = 1;
                }
                catch (Exception)
                {
                }

                switch (err)
                {
                    case 1:
                        {
                            // Waits one second, then signs in again, replacing Proxy; with
                            // MaxRetry 5 and repeated service errors that is five attempts and
                            // about five seconds of waiting.
                            await Task.Delay(1000);
                            var msi = await SignIn(request.EmailAddress, request.HWnd, request.UseSystemBrowser);
                            // The latest sign-in message is kept and becomes the placeholder's ID
                            // if every attempt fails.
                            errorMessage = msi.ErrorMessage;
                            break;
                        }
                    default:
                        break;
                }
            }
            // retry loop


            return new List<CalendarGroupModel>()
            {
                new CalendarGroupModel()
                {
                    // If the failures were not ServiceExceptions, errorMessage may still be empty,
                    // giving an "Error" group with an empty ID.
                    Name = "Error",
                    ID = errorMessage
                }
            };
        }   // GetCalendarList

        /// <summary>
        /// Returns only the first calendar-view page; the public callers do the paging.
        /// </summary>
        private async Task<ICalEvents> GetEventsApi(CalendarEventsRequestModel request)
        {
            string errorMessage = string.Empty;
            for (int i = 0; i < MaxRetry; i++)
            {
                int err = 0;
                try
                {
                    List<QueryOption> queryOptions = new();
                    // The window runs from midnight DaysBack+1 days before today to midnight
                    // DaysForward+1 days after today; with DaysBack 2 and DaysForward 3, that is
                    // day −3 through day +4. The offset suffix is a fixed literal in the format
                    // string, not taken from the local time zone.
                    queryOptions.Add(
                        new QueryOption(
                            "startDateTime",
                            DateTime.Now.Date.AddDays(-request.DaysBack - 1).ToString("yyyy-MM-ddTHH\\:mm\\:ss-1\\:00")));
                    queryOptions.Add(
                        new QueryOption(
                            "endDateTime",
                            DateTime.Now.Date.AddDays(request.DaysForward + 1).ToString("yyyy-MM-ddTHH\\:mm\\:ss-1\\:00")));

                    // Without a calendar, the list lookup may sign in and retry on its own, but it
                    // returns rather than throws, so this loop does not retry it.
                    if (request.Calendar is null)
                    {
                        // Calendar is null, load default calendar
                        // Find tentatively calendars
                        List<CalendarGroupModel> calGroup = await GetCalendarList(new CalendarRequestModel()
                        {
                            EmailAddress = request.EmailAddress,
                            HWnd = request.HWnd,
                            UseSystemBrowser = request.UseSystemBrowser
                        });

                        // There are no calendars, then stop fetching events
                        if (calGroup.Count == 0 || calGroup[0].Calendars.Count == 0)
                        {
                            // Reports the placeholder's ID when present, a fixed text when that ID
                            // is empty, or the loop's errorMessage when the list is simply empty.
                            return new ICalEvents()
                            {
                                EventPage = null,
                                ErrorMessage = calGroup.Count > 0 && calGroup[0].Name == "Error"
                                    ? (string.IsNullOrEmpty(calGroup[0].ID) ? "Error: calendar list failed" : calGroup[0].ID)
                                    : errorMessage
                            };
                        }

                        // Use the first calendar found
                        request.Calendar = calGroup[0].Calendars[0];
                    }

                    // The calendar-view request with start and end options returns the events
                    // falling in that window for the chosen calendar ID.
                    ICalendarCalendarViewCollectionPage eventResult =
                        await Proxy.Api.Me.Calendars[request.Calendar.ID].CalendarView.Request(queryOptions).GetAsync();

                    // request.Calendar may have been set above, so the caller's request object now
                    // carries the default calendar as well.
                    return new ICalEvents()
                    {
                        EventPage = eventResult,
                        ErrorMessage = string.Empty,
                        CurrentCalendar = request.Calendar
                    };
                }   // try
                catch (ServiceException)
                {
                    // Only Graph service errors lead to a delay and re-sign-in; other exceptions
                    // retry immediately.
                    err = 1;
                }
                catch (Exception)
                {
                }

                switch (err)
                {
                    case 1:
                        {
                            // Same recovery as in GetCalendarList: a one-second pause, then a
                            // fresh sign-in that replaces Proxy and records its message.
                            await Task.Delay(1000);
                            MicrosoftSignInResult msi = await SignIn(request.EmailAddress, request.HWnd, request.UseSystemBrowser);
                            errorMessage = msi.ErrorMessage;
                            break;
                        }
                    default:
                        break;
                }
            }   // retry loop


            // Reached only after all MaxRetry attempts fail; ErrorMessage holds the last sign-in
            // message or stays empty.
            return new ICalEvents()
            {
                EventPage = null,
                ErrorMessage = errorMessage,
            };
        }   // GetEventsApi
    }
}
