/*
 * Builds the calendar panel's view state from the events that ServiceManager.O365Board has fetched
 * through Microsoft Graph. Each Graph Event becomes a CalEvent with local start and end times, a
 * repaired subject and, when the matching PlayerSettings flag allows it, a meeting type, icon and
 * join link. The constructor wires the flow: network changes and the board's email, calendar and
 * username trigger UpdateCalendarStatus, RefreshCommand and regained connectivity start a
 * background RefreshData, and the board's RefreshStarted and MeetingsUpdated events set ShowBusy
 * and CanRefresh around each refresh. EventList is rebuilt after a successful refresh and whenever
 * a meeting-launch setting changes, and Dispose releases the subscriptions and command gathered in
 * Disposables.
 */
using DynamicData;
using Microsoft.Graph;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Services;
using Fennedor.Services.Tools;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.WindowsServices;
using Fennedor.Services.WindowsServices.Events;
using Fennedor.Services.WindowsServices.ServiceHelpers;
using LocatorCurrent = Splat.Locator;

namespace Fennedor.Reactiv.ViewModels.Controls
{
    public class O365CalendarViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Collects every DisposeWith registration made in the constructor so Dispose can release
        /// them together; it is created with the object, so it is never null before Dispose.
        /// </summary>
        private CompositeDisposable Disposables
        {
            get;
        }
            = new CompositeDisposable();

        /// <summary>
        /// Resolved from the Splat locator once, as the object is created and before the
        /// constructor body runs; the constructor and GetAllEvents read the launch flags, board
        /// email and calendar from this instance.
        /// </summary>
        public PlayerSettings PlayerSettings
        {
            get;
        } = LocatorCurrent.Current.GetService<PlayerSettings>();

        public O365CalendarViewModel()
        {
            // Initial display values: today's date and its long form for the header, and a white
            // no-calendar colour until a status check or refresh result changes it.
            CurrDay = DateTime.Today;
            CurrDateString = CurrDay.ToLongDateString();
            NoCalendarColor = Brushes.White;


            // Runs whenever the machine gains or loses network connectivity. The status is
            // recomputed first, so the panel hides at once on loss; a refresh is started only when
            // the network has come back, with the same settings-derived arguments as
            // RefreshCommand.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += async (o, e) =>
            {
                UpdateCalendarStatus();

                if (e.IsAvailable)
                {
                    // The external-browser flag falls back to false when no settings object is
                    // available.
                    bool useExternalBrowserForO365Auth = PlayerSettings?.UseExternalBrowserForO365Auth ?? false;
                    await ServiceManager.O365Board.RefreshData(PlayerSettings.O365BoardEmail,
                                                               PlayerSettings.CurrentCalendar,
                                                               AppInfo.Instance.CurrentWindowHandle,
                                                               useExternalBrowserForO365Auth);
                }
            };

            // The returned collection is not kept here; EventList first gets a value from the
            // settings subscription at the end of the constructor.
            GetAllEvents();

            // If the O365 email changes, update the calendar status
            ServiceManager.O365Board.WhenAnyValue(x => x.O365Email)
                .Subscribe(o365Email =>
                {
                    UpdateCalendarStatus();
                })
                .DisposeWith(Disposables);

            // WhenAnyValue also emits the current value when subscribed, so this subscription and
            // the ones for email and username each run UpdateCalendarStatus once during
            // construction as well as on every later change.
            ServiceManager.O365Board.WhenAnyValue(x => x.CurrentCalendar)
                .Subscribe(currentCalendar =>
                {
                    UpdateCalendarStatus();
                })
                .DisposeWith(Disposables);

            ServiceManager.O365Board.WhenAnyValue(x => x.O365Username)
                .Subscribe(o365Username =>
                {
                    UpdateCalendarStatus();
                })
                .DisposeWith(Disposables);

            // Marks the panel busy whenever the board begins a refresh, including refreshes not
            // started by this view model; the property changes go through UIThreadHelper.Run.
            ServiceManager.O365Board.RefreshStarted += (sender, args) =>
            {
                UIThreadHelper.Run(() =>
                {
                    ShowBusy = true;
                    CanRefresh = false;
                });
            };


            // The command returns as soon as the work is queued: RefreshData runs on the thread
            // pool and is not awaited, so ShowBusy and CanRefresh are restored only when the board
            // raises MeetingsUpdated.
            RefreshCommand = ReactiveCommand.Create(() =>
            {
                UIThreadHelper.Run(() =>
                {
                    ShowBusy = true;
                    CanRefresh = false;
                });

                Task.Run(async () =>
                {
                    bool useExternalBrowserForO365Auth = PlayerSettings?.UseExternalBrowserForO365Auth ?? false;
                    await ServiceManager.O365Board.RefreshData(PlayerSettings.O365BoardEmail,
                                                               PlayerSettings.CurrentCalendar,
                                                               AppInfo.Instance.CurrentWindowHandle,
                                                               useExternalBrowserForO365Auth);
                });

            }).DisposeWith(Disposables);

            // Handles the outcome of each refresh. Success rebuilds EventList and shows the
            // calendar; SignedOut and Error hide it and turn the no-calendar colour red; any other
            // status only resets the colour to white and leaves ShowCalendar as it was. In every
            // case the busy state is cleared and refreshing is enabled again.
            ServiceManager.O365Board.MeetingsUpdated += (sender, eventArgs) =>
            {
                switch (eventArgs.Status)
                {
                    case RefreshStatusEnum.Success:
                        EventList = GetAllEvents();
                        // Runs after the UpdateCalendarStatus call inside GetAllEvents, so on
                        // Success the calendar is shown whatever that check computed.
                        ShowCalendar = true;
                        break;
                    case RefreshStatusEnum.SignedOut:
                    case RefreshStatusEnum.Error:
                        ShowCalendar = false;
                        NoCalendarColor = Brushes.Red;
                        break;
                    default:
                        NoCalendarColor = Brushes.White;
                        break;
                }

                CanRefresh = true;
                ShowBusy = false;
            };

            // If the App Protocol Cisco Webex, Google, Teams, or Zoom setting was changed, we need to update the Calendar Meetings
            this.PlayerSettings.WhenAnyValue(x => x.AllowLaunchingZoom,
                                             x => x.AllowLaunchingGoogleMeet,
                                             x => x.AllowLaunchingCiscoWebex,
                                             x => x.AllowLaunchingTeams)
                .Subscribe(_ =>
                {
                    // Rebuilding re-runs link detection with the new flags, so a provider that was
                    // switched off loses its icon and link. Because WhenAnyValue emits the current
                    // values on subscribe, this is also where EventList gets its first value.
                    EventList = GetAllEvents();
                })
                .DisposeWith(Disposables);
        }

        public ReactiveCommand<Unit, Unit> PreviousCommand
        {
            get; private set;
        }
        public ReactiveCommand<Unit, Unit> NextCommand
        {
            get; private set;
        }
        /// <summary>
        /// CanRefresh is a separate property for bindings; the command itself is created without a
        /// canExecute observable.
        /// </summary>
        public ReactiveCommand<Unit, Unit> RefreshCommand
        {
            get; private set;
        }


        private bool _ShowCalendar;
        /// <summary>
        /// Written both by UpdateCalendarStatus and by the MeetingsUpdated handler; whichever runs
        /// last decides visibility.
        /// </summary>
        public bool ShowCalendar
        {
            get => _ShowCalendar;
            set => this.RaiseAndSetIfChanged(ref _ShowCalendar, value);
        }

        private ObservableCollection<CalDay> _CalDayList;
        public ObservableCollection<CalDay> CalDayList
        {
            get => _CalDayList;
            set => this.RaiseAndSetIfChanged(ref _CalDayList, value);
        }

        private ObservableCollection<CalEvent> _EventList;
        /// <summary>
        /// Replaced as a whole by each rebuild rather than edited in place, so bindings see a
        /// property change rather than collection changes.
        /// </summary>
        public ObservableCollection<CalEvent> EventList
        {
            get => _EventList;
            set => this.RaiseAndSetIfChanged(ref _EventList, value);
        }

        private DateTime _CurrDay;
        public DateTime CurrDay
        {
            get => _CurrDay;
            set => this.RaiseAndSetIfChanged(ref _CurrDay, value);
        }

        private string _CurrDateString;
        public string CurrDateString
        {
            get => _CurrDateString;
            set => this.RaiseAndSetIfChanged(ref _CurrDateString, value);
        }

        private SolidColorBrush _NoCalendarColor;
        /// <summary>
        /// Only ever white or red; red means the board has an error message, the network is down,
        /// or the last refresh ended SignedOut or Error.
        /// </summary>
        public SolidColorBrush NoCalendarColor
        {
            get => _NoCalendarColor;
            set => this.RaiseAndSetIfChanged(ref _NoCalendarColor, value);
        }

        private bool _ShowBusy;
        public bool ShowBusy
        {
            get => _ShowBusy;
            set => this.RaiseAndSetIfChanged(ref _ShowBusy, value);
        }

        /// <summary>
        /// Both this and ShowBusy start false, so refreshing is not shown as available until the
        /// first MeetingsUpdated event sets CanRefresh to true.
        /// </summary>
        private bool _CanRefresh;
        public bool CanRefresh
        {
            get => _CanRefresh;
            set => this.RaiseAndSetIfChanged(ref _CanRefresh, value);
        }

        private ObservableCollection<CalEvent> GetAllEvents()
        {
            // The four flags are read once, so the whole pass uses one consistent set of settings.
            bool useTeamsProtocol = PlayerSettings.AllowLaunchingTeams;
            bool useZoomProtocol = PlayerSettings.AllowLaunchingZoom;
            bool useGoogleMeetProtocol = PlayerSettings.AllowLaunchingGoogleMeet;
            bool useWebexProtocol = PlayerSettings.AllowLaunchingCiscoWebex;

            // Counts events whose dates could not be parsed; each one gets the next one-hour slot
            // of today.
            int errorHour = 0;
            ObservableCollection<CalEvent> list = new ObservableCollection<CalEvent>();
            List<Event> events = ServiceManager.O365Board.Events;

            // With no events the empty list is returned before UpdateCalendarStatus, so status is
            // not recomputed on this path.
            if (events == null)
                return list;

            foreach (Event evt in events)
            {
                // Blank subjects become empty without going through DecodeFromUtf8, which would
                // throw on null.
                string subject = string.IsNullOrWhiteSpace(evt.Subject) ? string.Empty : DecodeFromUtf8(evt.Subject);
                // The single & makes both TryParse calls run, which the compiler needs for endDate
                // to be definitely assigned below; && would leave it unassigned when the first
                // parse fails. AssumeUniversal reads a time without offset as UTC and, without
                // AdjustToUniversal, converts it to local time, so 12:00 with no offset is stored
                // as the local equivalent of 12:00 UTC.
                bool dateValid = DateTime.TryParse(evt.Start.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime startDate)
                    & DateTime.TryParse(evt.End.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime endDate);

                if (!dateValid)
                {
                    // Placeholder slot: the first failing event gets 00:00 to 01:00 today and
                    // errorHour becomes 1, the second gets 01:00 to 02:00, and so on.
                    startDate = DateTime.Now.Date.AddHours(errorHour);
                    endDate = DateTime.Now.Date.AddHours(++errorHour);
                }

                CalEvent newEvent = new CalEvent
                {
                    Start = startDate,
                    End = endDate,
                    MSEvent = evt,
                    Subject = subject,
                    HasError = !dateValid                    
                };
                // The error text is written into the Graph Event itself, the same object held in
                // O365Board.Events, while the CalEvent keeps the decoded subject.
                if (!dateValid)
                {
                    newEvent.MSEvent.Subject = $"[ERROR] start='{evt.Start.DateTime}', end='{evt.End.DateTime}', Subject='{subject}'";
                }
                // Added before link detection; the assignments below change the CalEvent that is
                // already in the list.
                list.Add(newEvent);

                // Stage one: the join URL taken from the Graph event.
                string meetingUrl = MeetingLinkHelper.GetJoinUrl(evt);
                if (!string.IsNullOrEmpty(meetingUrl))
                {
                    // A TeamsForBusiness provider is accepted on the provider value alone; with
                    // the Teams flag off, the URL goes to the else branch and is classified by its
                    // text like any other.
                    if (evt.OnlineMeetingProvider == OnlineMeetingProviderType.TeamsForBusiness && useTeamsProtocol)
                    {
                        newEvent.Image = TeamsMeetingProxy.Instance.MeetingIcon;
                        newEvent.MeetingType = MeetingTypeEnum.Teams;
                        newEvent.MeetingUrl = meetingUrl;
                        // continue skips the location and body stages for this event.
                        continue;
                    }
                    else
                    {
                        // The URL text decides the provider here. A recognised provider whose flag
                        // is off breaks out of the switch, and the search goes on to the location
                        // and body.
                        MeetingTypeEnum meetingType = WebMeetingProxy.GetMeetingType(meetingUrl);
                        switch (meetingType)
                        {
                            case MeetingTypeEnum.CiscoWebex:
                                if (useWebexProtocol)
                                {
                                    newEvent.Image = CiscoWebexProxy.Instance.MeetingIcon;
                                    newEvent.MeetingType = MeetingTypeEnum.CiscoWebex;
                                    newEvent.MeetingUrl = meetingUrl;
                                    continue;
                                }
                                break;
                            case MeetingTypeEnum.GoogleMeet:
                                if (useGoogleMeetProtocol)
                                {
                                    newEvent.Image = GoogleMeetingProxy.Instance.MeetingIcon;
                                    newEvent.MeetingType = MeetingTypeEnum.GoogleMeet;
                                    newEvent.MeetingUrl = meetingUrl;
                                    continue;
                                }
                                break;
                            case MeetingTypeEnum.Zoom:
                                if (useZoomProtocol)
                                {
                                    newEvent.Image = ZoomMeetingProxy.Instance.MeetingIcon;
                                    newEvent.MeetingType = MeetingTypeEnum.Zoom;
                                    newEvent.MeetingUrl = meetingUrl;
                                    continue;
                                }
                                break;
                        }
                    }
                }

                // Check if the event location is a meeting link
                string location = evt.Location?.DisplayName;
                // Stage two: the location display name, checked in the order ZoomMeetingProxy,
                // TeamsMeetingProxy, GoogleMeetingProxy, CiscoWebexProxy; on a match the location
                // text itself becomes MeetingUrl, unlike the body stage, which extracts the link
                // with GetLink.
                if (useZoomProtocol && ZoomMeetingProxy.Instance.IsMeetingLink(location, true))
                {
                    newEvent.Image = ZoomMeetingProxy.Instance.MeetingIcon;
                    newEvent.MeetingType = MeetingTypeEnum.Zoom;
                    newEvent.MeetingUrl = location;
                }
                else if (useTeamsProtocol && TeamsMeetingProxy.Instance.IsMeetingLink(location, true))
                {
                    newEvent.Image = TeamsMeetingProxy.Instance.MeetingIcon;
                    newEvent.MeetingType = MeetingTypeEnum.Teams;
                    newEvent.MeetingUrl = location;
                }
                else if (useGoogleMeetProtocol && GoogleMeetingProxy.Instance.IsMeetingLink(location, true))
                {
                    newEvent.Image = GoogleMeetingProxy.Instance.MeetingIcon;
                    newEvent.MeetingType = MeetingTypeEnum.GoogleMeet;
                    newEvent.MeetingUrl = location;
                }
                else if (useWebexProtocol && CiscoWebexProxy.Instance.IsMeetingLink(location, true))
                {
                    newEvent.Image = CiscoWebexProxy.Instance.MeetingIcon;
                    newEvent.MeetingType = MeetingTypeEnum.CiscoWebex;
                    newEvent.MeetingUrl = location;
                }
                else
                {
                    // Check if the event body contains a meeting link
                    foreach (string contentLine in WebMeetingProxy.SplitContent(evt.Body?.Content ?? string.Empty))
                    {
                        if (contentLine.Contains("https://"))
                        {
                            if (useZoomProtocol && ZoomMeetingProxy.Instance.IsMeetingLink(contentLine))
                            {
                                // The content is a Zoom link
                                newEvent.Image = ZoomMeetingProxy.Instance.MeetingIcon;
                                newEvent.MeetingType = MeetingTypeEnum.Zoom;
                                newEvent.MeetingUrl = ZoomMeetingProxy.Instance.GetLink(contentLine);
                                break;
                            }

                            if (useTeamsProtocol && TeamsMeetingProxy.Instance.IsMeetingLink(contentLine))
                            {
                                // The content is a Teams link
                                newEvent.Image = TeamsMeetingProxy.Instance.MeetingIcon;
                                newEvent.MeetingType = MeetingTypeEnum.Teams;
                                newEvent.MeetingUrl = TeamsMeetingProxy.Instance.GetLink(contentLine);
                                break;
                            }

                            if (useGoogleMeetProtocol && GoogleMeetingProxy.Instance.IsMeetingLink(contentLine))
                            {
                                // The content is a Google Meet link
                                newEvent.Image = GoogleMeetingProxy.Instance.MeetingIcon;
                                newEvent.MeetingType = MeetingTypeEnum.GoogleMeet;
                                newEvent.MeetingUrl = GoogleMeetingProxy.Instance.GetLink(contentLine);
                                break;
                            }

                            if (useWebexProtocol && CiscoWebexProxy.Instance.IsMeetingLink(contentLine))
                            {
                                // The content is a Cisco Webex link
                                newEvent.Image = CiscoWebexProxy.Instance.MeetingIcon;
                                newEvent.MeetingType = MeetingTypeEnum.CiscoWebex;
                                newEvent.MeetingUrl = CiscoWebexProxy.Instance.GetLink(contentLine);
                                break;
                            }
                        }
                    }
                }
            }
            // Status is recomputed on every rebuild that had an event list, after the list is
            // complete.
            UpdateCalendarStatus();

            list.Sort();

            return list;
        }

        /// <summary>
        /// Another list builder over the same events, following a different path: stage one is
        /// entered only when OnlineMeetingUrl is set and switches on the Graph provider,
        /// TeamsForBusiness meetings are taken without checking the Teams flag, and the subject is
        /// left undecoded for events whose dates fail to parse. The location and body stages use
        /// the same order as GetAllEvents.
        /// </summary>
        private ObservableCollection<CalEvent> GetAllEvents0()
        {
            bool useTeamsProtocol = PlayerSettings.AllowLaunchingTeams;
            bool useZoomProtocol = PlayerSettings.AllowLaunchingZoom;
            bool useGoogleMeetProtocol = PlayerSettings.AllowLaunchingGoogleMeet;
            bool useWebexProtocol = PlayerSettings.AllowLaunchingCiscoWebex;

            int errorHour = 0;
            ObservableCollection<CalEvent> list = new ObservableCollection<CalEvent>();
            List<Event> events = ServiceManager.O365Board.Events;

            if (events != null)
            {
                // The enumeration runs over a copy of the board's list rather than the list
                // itself.
                foreach (Event evt in new List<Event>(events))
                {
                    string subject = evt.Subject;

                    CalEvent eventCandidate = null;
                    // Here && is enough because endDate is used only inside the success branch.
                    if (DateTime.TryParse(evt.Start.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime startDate)
                        &&
                        DateTime.TryParse(evt.End.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime endDate))
                    {
                        if (string.IsNullOrWhiteSpace(subject))
                        {
                            subject = string.Empty;
                        }
                        else
                        {
                            subject = DecodeFromUtf8(subject);
                        }

                        eventCandidate = new CalEvent
                        {
                            Start = startDate,
                            End = endDate,
                            MSEvent = evt,
                            Subject = subject
                        };
                        list.Add(eventCandidate);
                    }
                    else
                    {
                        // If we cannot parse a date, we will assign a value from 0h00 counting by 1h each time

                        eventCandidate = new CalEvent
                        {
                            Start = DateTime.Now.Date.AddHours(errorHour++),
                            End = DateTime.Now.Date.AddHours(errorHour),
                            MSEvent = evt,
                            HasError = true,
                            Subject = subject
                        };

                        // The message carries the raw Graph subject, since this branch skips
                        // DecodeFromUtf8.
                        eventCandidate.MSEvent.Subject = $"[ERROR] start='{evt.Start.DateTime}', end='{evt.End.DateTime}', Subject='{eventCandidate.Subject}'";
                        list.Add(eventCandidate);
                    }

                    // Only events with an OnlineMeetingUrl enter stage one, yet the link stored is
                    // the one from GetJoinUrl.
                    if (!string.IsNullOrEmpty(evt.OnlineMeetingUrl))
                    {
                        switch (evt.OnlineMeetingProvider)
                        {
                            case OnlineMeetingProviderType.TeamsForBusiness:
                                eventCandidate.Image = TeamsMeetingProxy.Instance.MeetingIcon;
                                eventCandidate.MeetingType = MeetingTypeEnum.Teams;

                                // We may want to use the GetJoinUrl because the OnlineMeetingUrl by default redirect to the Teams client
                                // which we do not want because it create multiple instance of Teams (if he is already running)                                
                                eventCandidate.MeetingUrl = MeetingLinkHelper.GetJoinUrl(evt);
                                // continue inside the switch applies to the foreach, so the
                                // location and body stages are skipped.
                                continue;
                            // With an unknown provider the join URL text is classified; a match
                            // whose flag is off breaks out to the location stage.
                            case OnlineMeetingProviderType.Unknown:
                                {
                                    MeetingTypeEnum meetingType = WebMeetingProxy.GetMeetingType(MeetingLinkHelper.GetJoinUrl(evt));

                                    switch (meetingType)
                                    {
                                        case MeetingTypeEnum.CiscoWebex:
                                            if (useWebexProtocol)
                                            {
                                                eventCandidate.Image = CiscoWebexProxy.Instance.MeetingIcon;
                                                eventCandidate.MeetingType = MeetingTypeEnum.CiscoWebex;
                                                eventCandidate.MeetingUrl = MeetingLinkHelper.GetJoinUrl(evt);
                                                continue;
                                            }
                                            break;
                                        case MeetingTypeEnum.GoogleMeet:
                                            if (useGoogleMeetProtocol)
                                            {
                                                eventCandidate.Image = GoogleMeetingProxy.Instance.MeetingIcon;
                                                eventCandidate.MeetingType = MeetingTypeEnum.GoogleMeet;
                                                eventCandidate.MeetingUrl = MeetingLinkHelper.GetJoinUrl(evt);
                                                continue;
                                            }
                                            break;
                                        case MeetingTypeEnum.Zoom:
                                            if (useZoomProtocol)
                                            {
                                                eventCandidate.Image = ZoomMeetingProxy.Instance.MeetingIcon;
                                                eventCandidate.MeetingType = MeetingTypeEnum.Zoom;
                                                eventCandidate.MeetingUrl = MeetingLinkHelper.GetJoinUrl(evt);
                                                continue;
                                            }
                                            break;
                                    }
                                }
                                break;
                        }
                    }

                    if (useZoomProtocol && ZoomMeetingProxy.Instance.IsMeetingLink(evt.Location.DisplayName, true))
                    {
                        // The location is a Zoom link
                        eventCandidate.Image = ZoomMeetingProxy.Instance.MeetingIcon;
                        eventCandidate.MeetingType = MeetingTypeEnum.Zoom;
                        eventCandidate.MeetingUrl = evt.Location.DisplayName;
                    }
                    else if (useTeamsProtocol && TeamsMeetingProxy.Instance.IsMeetingLink(evt.Location.DisplayName, true))
                    {
                        // The location is a Teams link
                        eventCandidate.Image = TeamsMeetingProxy.Instance.MeetingIcon;
                        eventCandidate.MeetingType = MeetingTypeEnum.Teams;
                        eventCandidate.MeetingUrl = evt.Location.DisplayName;
                    }
                    else if (useGoogleMeetProtocol && GoogleMeetingProxy.Instance.IsMeetingLink(evt.Location.DisplayName, true))
                    {
                        // The location is a Google Meet link
                        eventCandidate.Image = GoogleMeetingProxy.Instance.MeetingIcon;
                        eventCandidate.MeetingType = MeetingTypeEnum.GoogleMeet;
                        eventCandidate.MeetingUrl = evt.Location.DisplayName;
                    }
                    else if (useWebexProtocol && CiscoWebexProxy.Instance.IsMeetingLink(evt.Location.DisplayName, true))
                    {
                        // The location is a Cisco Webex link
                        eventCandidate.Image = CiscoWebexProxy.Instance.MeetingIcon;
                        eventCandidate.MeetingType = MeetingTypeEnum.CiscoWebex;
                        eventCandidate.MeetingUrl = evt.Location.DisplayName;
                    }
                    else
                    {
                        foreach (string contentLine in WebMeetingProxy.SplitContent(evt.Body.Content))
                        {
                            if (contentLine.Contains("https://"))
                            {
                                if (useZoomProtocol && ZoomMeetingProxy.Instance.IsMeetingLink(contentLine))
                                {
                                    // The content is a Zoom link
                                    eventCandidate.Image = ZoomMeetingProxy.Instance.MeetingIcon;
                                    eventCandidate.MeetingType = MeetingTypeEnum.Zoom;
                                    eventCandidate.MeetingUrl = ZoomMeetingProxy.Instance.GetLink(contentLine);
                                    break;
                                }

                                if (useTeamsProtocol && TeamsMeetingProxy.Instance.IsMeetingLink(contentLine))
                                {
                                    // The content is a Teams link
                                    eventCandidate.Image = TeamsMeetingProxy.Instance.MeetingIcon;
                                    eventCandidate.MeetingType = MeetingTypeEnum.Teams;
                                    eventCandidate.MeetingUrl = TeamsMeetingProxy.Instance.GetLink(contentLine);
                                    break;
                                }

                                if (useGoogleMeetProtocol && GoogleMeetingProxy.Instance.IsMeetingLink(contentLine))
                                {
                                    // The content is a Google Meet link
                                    eventCandidate.Image = GoogleMeetingProxy.Instance.MeetingIcon;
                                    eventCandidate.MeetingType = MeetingTypeEnum.GoogleMeet;
                                    eventCandidate.MeetingUrl = GoogleMeetingProxy.Instance.GetLink(contentLine);
                                    break;
                                }

                                if (useWebexProtocol && CiscoWebexProxy.Instance.IsMeetingLink(contentLine))
                                {
                                    // The content is a Cisco Webex link
                                    eventCandidate.Image = CiscoWebexProxy.Instance.MeetingIcon;
                                    eventCandidate.MeetingType = MeetingTypeEnum.CiscoWebex;
                                    eventCandidate.MeetingUrl = CiscoWebexProxy.Instance.GetLink(contentLine);
                                    break;
                                }
                            }
                        }
                    }
                }
                // Status and sorting run only when the board had an event list; the null case
                // returns the empty list untouched.
                UpdateCalendarStatus();

                list.Sort();
            }
            return list;
        }

        /// <summary>
        /// Derives visibility and colour from live state rather than from the last refresh result.
        /// The calendar shows only when AppInfo.Instance.IsIwbSku is true, the network is up, the
        /// board is signed in and it has no error message. The colour looks only at the error
        /// message and the network, so a signed-out board with no error and a working network hides
        /// the calendar yet keeps it white.
        /// </summary>
        private void UpdateCalendarStatus()
        {
            ShowCalendar = AppInfo.Instance.IsIwbSku &&
                           System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() &&
                           (ServiceManager.O365Board.IsSignedIn) &&
                           string.IsNullOrWhiteSpace(ServiceManager.O365Board.ErrorMessage);

            NoCalendarColor = (string.IsNullOrWhiteSpace(ServiceManager.O365Board.ErrorMessage) &&
                               System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) ?
                               Brushes.White :
                               Brushes.Red;
        }

        /// <summary>
        /// Transform an UTF-8 string into a readable string (Converting an ANSI string that was incorrectly encoded in UTF-8)
        /// Le problème vient de serveurs Microsoft qui renvoient des chaines en ANSI mais ils encodent cette chaine en UTF-8
        /// </summary>
        /// <param name="utf8String"></param>
        /// <returns></returns>
        public static string DecodeFromUtf8(string utf8String)
        {
            // Turns each character back into its single code page 1252 byte, recovering the UTF-8
            // bytes that were misread, and then decodes them. Example: the two characters Ã©
            // become bytes C3 A9, which UTF-8 reads as é; plain ASCII comes back unchanged, and a
            // null input throws from GetBytes.
            byte[] bytes = Encoding.GetEncoding(1252).GetBytes(utf8String); // Get the bytes using the specified code page
            // Encoding.UTF8 replaces byte sequences that are not valid UTF-8 with U+FFFD, so the
            // input is expected to be such misread text: a single correct é becomes byte E9 and
            // comes back as the replacement character.
            byte[] temp = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, bytes); // Convert it to Unicode

            return Encoding.Unicode.GetString(temp);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// The flag makes repeat calls do nothing, and only the disposing path releases
        /// Disposables, which ends the WhenAnyValue subscriptions and disposes RefreshCommand.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disposables?.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Public entry point; always takes the disposing path.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
