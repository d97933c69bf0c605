/*
 * Holds a duplicate-free cache of webcam view models and the view model behind the add/edit
 * meeting form. The form view model copies the organisation name, e-mail and room name from the
 * SystemIdentityViewModel resolved through Splat, and keeps them current through WhenAnyValue
 * subscriptions. Contacts and teams are stored in meetings.json in the application's common data
 * path. Each save loads that model on first use through EnsureMeetingsModelAsync, adds the new
 * entry, writes the whole model back, reports the outcome in a message box, and then updates the
 * bound collection. Subscriptions and commands share one CompositeDisposable, which Dispose
 * releases.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models.Huddle;
using Fennedor.Reactiv.Models.Settings;
using Fennedor.Reactiv.Resources;
using Fennedor.Services;
using Fennedor.Reactiv.Services.Remote.Models;
using Splat;

namespace Fennedor.Reactiv.ViewModels.Huddle
{
    /// <summary>
    /// Keeps a list of webcam connection view models in insertion order; AddDeviceToCache is the
    /// only public method.
    /// </summary>
    public class HuddleDeviceStateManager
    {
        private List<WebcamConnectionViewModel> cachedWebcams = new List<WebcamConnectionViewModel>();

        public HuddleDeviceStateManager()
        {

        }

        public void AddDeviceToCache(WebcamConnectionViewModel webCamViewModel)
        {
            // Contains is a linear scan, so each add costs time in proportion to the cache size;
            // an entry that is already present is ignored.
            if (!cachedWebcams.Contains(webCamViewModel))
            {
                cachedWebcams.Add(webCamViewModel);
            }
        }

        private void WebCamViewModel_WebCamDisposing(object sender, System.EventArgs e)
        {
        }

        private void RemoveWebCam(WebcamConnectionViewModel webCam)
        {
            // List.Remove drops only the first equal entry and returns quietly when there is none.
            cachedWebcams.Remove(webCam);
        }
    }

    public class AddEditMeetingViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Holds the three IdSettings subscriptions and every command, so one Dispose call releases
        /// them all.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();

        DateTime defaultTime = DateTime.Now;

        /// <summary>
        /// Stays null until EnsureMeetingsModelAsync or LoadMeetingsCache fills it, and Dispose
        /// sets it back to null; SaveContact and SaveTeam write through this field directly.
        /// </summary>
        HuddleMeetingsModel meetingsModel;

        public HuddleMeetingsModel MeetingsModelData
        {
            get
            {
                return meetingsModel;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref meetingsModel, value);
            }
        }

        /// <summary>
        /// Resolved from Splat in the constructor and dereferenced without a null check, so the
        /// service must be registered before this view model is created.
        /// </summary>
        SystemIdentityViewModel IdSettings;

        string meetingName = "";
        public string MeetingName
        {
            get { return meetingName; }
            set { this.RaiseAndSetIfChanged(ref meetingName, value); }
        }

        DateTime meetingDate = DateTime.Now;
        public DateTime MeetingDate
        {
            get { return meetingDate; }
            set { this.RaiseAndSetIfChanged(ref meetingDate, value); }
        }

        DateTime meetingTime = DateTime.Now;
        public DateTime MeetingTime
        {
            get { return meetingTime; }
            set { this.RaiseAndSetIfChanged(ref meetingTime, value); }
        }

        string organizationName = "";
        public string OrganizationName
        {
            get { return organizationName; }
            set { this.RaiseAndSetIfChanged(ref organizationName, value); }
        }

        string organizationEmail = "";
        public string OrganizationEmail
        {
            get { return organizationEmail; }
            set { this.RaiseAndSetIfChanged(ref organizationEmail, value); }
        }

        string boardRoomName = "";
        public string BoardRoomName
        {
            get { return boardRoomName; }
            set { this.RaiseAndSetIfChanged(ref boardRoomName, value); }
        }

        /// <summary>
        /// Filled by LoadTestValues, AddTeamMemberCommand and PopulatePremadeTeamDetails; SaveTeam
        /// copies its members into each new team.
        /// </summary>
        ObservableCollection<TeamMember> currentMeetingTeam = new ObservableCollection<TeamMember>();
        public ObservableCollection<TeamMember> CurrentMeetingTeam
        {
            get { return currentMeetingTeam; }
            set { this.RaiseAndSetIfChanged(ref currentMeetingTeam, value); }
        }

        ObservableCollection<TeamMember> savedMembers = new ObservableCollection<TeamMember>();
        public ObservableCollection<TeamMember> SavedMembers
        {
            get { return savedMembers; }
            set { this.RaiseAndSetIfChanged(ref savedMembers, value); }
        }

        ObservableCollection<MeetingTeam> savedTeams = new ObservableCollection<MeetingTeam>();
        public ObservableCollection<MeetingTeam> SavedTeams
        {
            get { return savedTeams; }
            set { this.RaiseAndSetIfChanged(ref savedTeams, value); }
        }

        /// <summary>
        /// An index into SavedMembers; -1, or any negative value, means no selection, and
        /// AddTeamMemberCommand then does nothing.
        /// </summary>
        public int selectedMemberIndex = -1;
        public int SelectedMemberIndex
        {
            get { return selectedMemberIndex; }
            set { this.RaiseAndSetIfChanged(ref selectedMemberIndex, value); }
        }

        /// <summary>
        /// The combined command can execute only when both SaveMeetingCommand and
        /// CloseAddEditControl can.
        /// </summary>
        public CombinedReactiveCommand<Unit, Unit> SaveAndCloseMeetingCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SaveMeetingCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> CloseAddEditControl { get; private set; }
        public ReactiveCommand<Unit, Unit> AddTeamMemberCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> SaveContactCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SaveTeamCommand { get; private set; }

        /// <summary>
        /// These stay null until set. SaveContact joins them with a space, and C# concatenation
        /// turns null into an empty string, so a contact with only a first name gets a trailing
        /// space.
        /// </summary>
        string contactFirstName;

        string contactLastName;

        string contactEmail;

        public string ContactFirstName
        {
            get { return contactFirstName; }
            set { this.RaiseAndSetIfChanged(ref contactFirstName, value); }
        }
        public string ContactLastName
        {
            get { return contactLastName; }
            set { this.RaiseAndSetIfChanged(ref contactLastName, value); }
        }
        public string ContactEmail
        {
            get { return contactEmail; }
            set { this.RaiseAndSetIfChanged(ref contactEmail, value); }
        }

        public AddEditMeetingViewModel()
        {
            // Assigns the field directly, so no change notification is raised, unlike the two
            // setters that follow.
            savedMembers = new ObservableCollection<TeamMember>();
            CurrentMeetingTeam = new ObservableCollection<TeamMember>();
            SavedTeams = new ObservableCollection<MeetingTeam>();

            // Adds four members to CurrentMeetingTeam, and replaces SavedMembers and SavedTeams
            // with new collections of seven members and two teams.
            LoadTestValues();

            IdSettings = Splat.Locator.Current.GetService<SystemIdentityViewModel>();

            // WhenAnyValue also emits the current value when it subscribes, so these three
            // properties are each set again just below.
            OrganizationName = IdSettings.OrganizationName;

            OrganizationEmail = IdSettings.OrganizationEmail;

            BoardRoomName = IdSettings.MeetingRoomName;

            // The subscription gives IdSettings a reference to this view model until Dispose runs.
            IdSettings.WhenAnyValue(x => x.OrganizationName).Subscribe((currentName) =>
            {
                OrganizationName = currentName;
            }).DisposeWith(disposables);

            IdSettings.WhenAnyValue(x => x.OrganizationEmail).Subscribe((currentEmail) =>
            {
                OrganizationEmail = currentEmail;
            }).DisposeWith(disposables);

            IdSettings.WhenAnyValue(x => x.MeetingRoomName).Subscribe((currentBoardRoomName) =>
            {
                BoardRoomName = currentBoardRoomName;
            }).DisposeWith(disposables);

            // MeetingTime still holds its initializer DateTime.Now at this point, so defaultTime
            // takes that value.
            defaultTime = MeetingTime;

            // The action is empty; the command's role is to be the second child of
            // SaveAndCloseMeetingCommand.
            CloseAddEditControl = ReactiveCommand.Create(() =>
            {

            }).DisposeWith(disposables);

            SaveMeetingCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await SaveMeeting();
            }).DisposeWith(disposables);

            SaveAndCloseMeetingCommand = ReactiveCommand.CreateCombined(new[] { SaveMeetingCommand, CloseAddEditControl }).DisposeWith(disposables);

            // Adds the saved member at SelectedMemberIndex, so index 4 adds the fifth saved
            // member; an index at or past SavedMembers.Count throws ArgumentOutOfRangeException.
            AddTeamMemberCommand = ReactiveCommand.Create(() =>
            {
                var selectedIndex = SelectedMemberIndex;

                if(selectedIndex >= 0)
                {
                    CurrentMeetingTeam.Add(SavedMembers[selectedIndex]);
                }
            }).DisposeWith(disposables);


            SaveContactCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await SaveContact();
            }).DisposeWith(disposables);

            SaveTeamCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await SaveTeam();
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Adds the members of the chosen premade teams to the meeting's team. A member whose
        /// e-mail is already in the team is not added again.
        /// </summary>
        public void PopulatePremadeTeamDetails(HashSet<RemotePremadeTeam> premadeTeams)
        {
            foreach (RemotePremadeTeam team in premadeTeams)
            {
                foreach (TeamMember member in team.TeamMembers)
                {
                    if (!CurrentMeetingTeam.Any(x => string.Equals(x.Email, member.Email, StringComparison.OrdinalIgnoreCase)))
                    {
                        CurrentMeetingTeam.Add(member);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the contact to the stored model, writes the file on a pool thread and shows the
        /// outcome. It then appends the contact to savedMembers whatever the outcome, because the
        /// return in the catch only leaves the lambda.
        /// </summary>
        private async Task SaveContact()
        {
            TeamMember newContact = new TeamMember(contactFirstName + " " + ContactLastName, ContactEmail);

            // Must finish before Task.Run, because the lambda dereferences meetingsModel.
            await EnsureMeetingsModelAsync();

            await Task.Run(async () =>
            {
                try
                {
                    // An exception from the add reports a failed save and skips the file write.
                    meetingsModel.AllTeamMembers.Add(newContact);
                }
                catch (Exception)
                {
                    await Splat.Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<String>("SaveFailed"), StandardMessageBoxButton.OK);
                    return;
                    
                }

                // Writes the whole model, so meetings.json is replaced with every member and team
                // held in memory.
                var result = await JsonHelper.WriteToFileAsync(Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "meetings.json"), meetingsModel);

                var messageBox = Splat.Locator.Current.GetService<IStandardMessageBoxService>();

                if (!result.Failed)
                {
                    await messageBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<String>("SaveSuccessful"), StandardMessageBoxButton.OK);
                }
                else
                {
                    await messageBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<String>("SaveFailed"), StandardMessageBoxButton.OK);
                }
            });
            
            savedMembers.Add(newContact);
        }

        /// <summary>
        /// Reads meetings.json only while no model is held. If the read reports failure, it starts
        /// from an empty model, so later saves write only entries added from then on. Unlike
        /// LoadMeetingsCache, it does not fill SavedMembers or SavedTeams.
        /// </summary>
        private async Task EnsureMeetingsModelAsync()
        {
            if (meetingsModel != null)
            {
                return;
            }

            var result = await JsonHelper.ReadFromFileAsync<HuddleMeetingsModel>(Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "meetings.json"));
            // Set through the property, so bindings on MeetingsModelData are notified.
            MeetingsModelData = result.Failed ? new HuddleMeetingsModel() : result.Data;
        }

        /// <summary>
        /// Saves a snapshot of CurrentMeetingTeam as a new numbered team, then appends that team to
        /// SavedTeams after the write, whatever the write's result.
        /// </summary>
        private async Task SaveTeam()
        {
            await EnsureMeetingsModelAsync();
            MeetingTeam newTeam = new MeetingTeam();
            // The number comes from the stored team count before the add, so a model holding two
            // teams names the new one "Team 3".
            newTeam.TeamName = "Team " + (meetingsModel.Teams.Count + 1);
            await Task.Run(async () =>
            {
                // Members are shared by reference between CurrentMeetingTeam and the new team, not
                // copied.
                foreach (TeamMember member in CurrentMeetingTeam)
                {
                    newTeam.TeamMembers.Add(member);
                }

                meetingsModel.Teams.Add(newTeam);
                var result = await JsonHelper.WriteToFileAsync(Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "meetings.json"), meetingsModel);
                var messageBox = Splat.Locator.Current.GetService<IStandardMessageBoxService>();

                if (!result.Failed)
                {
                    await messageBox.ShowMessageBoxAsync(NonTranslatedStrings.TeamSaveSuccess, StandardMessageBoxButton.OK);
                }
                else
                {
                    await messageBox.ShowMessageBoxAsync(NonTranslatedStrings.TeamSaveFailed, StandardMessageBoxButton.OK);
                }
            });
            
            SavedTeams.Add(newTeam);
        }

        /// <summary>
        /// Because this is async void, a caller cannot await it or catch its exceptions. On a
        /// successful read, it appends every stored member and team to the bound collections.
        /// </summary>
        private async void LoadMeetingsCache()
        {
            var result = await JsonHelper.ReadFromFileAsync<HuddleMeetingsModel>(Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "meetings.json"));
            if (!result.Failed)
            {
                // Assigned to the field, so no change notification fires here, unlike the failure
                // branch, which goes through MeetingsModelData.
                meetingsModel = result.Data;

                foreach (TeamMember teamMember in meetingsModel.AllTeamMembers)
                {
                    savedMembers.Add(teamMember);
                }

                foreach (MeetingTeam team in meetingsModel.Teams)
                {
                    SavedTeams.Add(team);
                }
            }
            else
            {
                MeetingsModelData = new HuddleMeetingsModel();
            }


        }

        /// <summary>
        /// The same TeamMember instances are shared between CurrentMeetingTeam, SavedMembers and
        /// both teams. SavedMembers and SavedTeams are replaced through their setters, while
        /// CurrentMeetingTeam gets the new members added to its existing instance.
        /// </summary>
        private void LoadTestValues()
        {
            TeamMember member1 = new TeamMember("Alex", "alex@company.example");
            TeamMember member2 = new TeamMember("Blake", "blake@company.example");
            TeamMember member3 = new TeamMember("Casey", "casey@company.example");
            TeamMember member4 = new TeamMember("Dana", "dana@company.example");
            TeamMember member5 = new TeamMember("Evan", "evan@partner.example");
            TeamMember member6 = new TeamMember("Frankie", "frankie@partner.example");
            TeamMember member7 = new TeamMember("Gale", "gale@partner.example");

            CurrentMeetingTeam.Add(member1);
            CurrentMeetingTeam.Add(member2);
            CurrentMeetingTeam.Add(member3);
            CurrentMeetingTeam.Add(member4);

            SavedMembers = new ObservableCollection<TeamMember>();
            SavedMembers.Add(member1);
            SavedMembers.Add(member2);
            SavedMembers.Add(member3);
            SavedMembers.Add(member4);
            SavedMembers.Add(member5);
            SavedMembers.Add(member6);
            SavedMembers.Add(member7);

            SavedTeams = new ObservableCollection<MeetingTeam>();
            MeetingTeam team = new MeetingTeam();
            team.TeamMembers.Add(member1);
            team.TeamMembers.Add(member2);
            team.TeamMembers.Add(member3);
            team.TeamMembers.Add(member4);
            team.TeamName = "Software Department";

            SavedTeams.Add(team);

            MeetingTeam team2 = new MeetingTeam();
            team2.TeamMembers.Add(member5);
            team2.TeamMembers.Add(member6);
            team2.TeamMembers.Add(member7);
            team2.TeamName = "Hardware Department";
            SavedTeams.Add(team2);
        }

        async Task SaveMeeting()
        {
            await Task.Delay(100);
        }

        /// <summary>
        /// Clearing meetingsModel makes the next EnsureMeetingsModelAsync call read the file again;
        /// CompositeDisposable.Dispose also disposes anything added to it later.
        /// </summary>
        public void Dispose()
        {
            meetingsModel = null;
            disposables.Dispose();
        }
    }
}
