/*
 * Drives the speech lobby. It keeps two recent-speech lists, a public one and a private one after
 * sign-in, each with its own settings. It also keeps seven bundled default backgrounds plus user
 * backgrounds cached on disk, and offers commands to pick a file, web link, device or recent
 * entry. When the shell is already in a workspace, a pick replaces the current stage content
 * through SwapFile; otherwise it opens the pitch wizard, whose completion starts a full speech
 * through StartSpeech. Both routes end in LoadMediaItem, and a successful load goes to the top of
 * the current list through UpdateRecentList, which saves CurrentSettings. Tab changes run
 * SwitchTabs, and user backgrounds are usable only while the licensing service reports
 * CanRunSuite.
 */
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using Fennedor.Reactiv.Cache;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard;
using Fennedor.Services;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels.Speech
{
    using IO = Fennedor.Helpers.IO;

    public class SpeechMenuViewModel : ReactiveObject
    {
        /// <summary>
        /// Counts the non-selectable add-new tile at index 0 of UserBackgroundImages, so at most
        /// seven real user backgrounds stay listed. SelectBackgroundImageAsync drops the last entry
        /// when an insert pushes the count past this value.
        /// </summary>
        public const int MAX_BG_IMAGES = 8;
        /// <summary>
        /// Cap on RecentSpeeches kept by UpdateRecentList: with 21 entries after an insert, the
        /// entry at index 20 is removed, so the oldest one falls off.
        /// </summary>
        public const int MAX_SPEECHES = 20;

        /// <summary>
        /// Prefix that marks a pasted link as a video watch link. AddURLCommand converts such links
        /// with GetYouTubeEmbedAddress, which appends the extracted id to the embed prefix below.
        /// </summary>
        public const string YOUTUBEVIDEOADDRESS = "https://www.youtube.com/watch?v=";
        public const string YOUTUBEEMBEDADDRESS = "https://www.youtube.com/embed/";

        /// <summary>
        /// Folder of the seven bundled default backgrounds, beside the running assembly.
        /// AddEditBackground also points a default background's folder data here instead of at the
        /// cache folder.
        /// </summary>
        readonly string rootPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), @"Images", "SPEECH_BGs");
        /// <summary>
        /// Resolved once at construction. Its CanRunSuite value gates selecting, adding and
        /// restoring user backgrounds, and drives the freemium banner.
        /// </summary>
        readonly LicensingService ls = Locator.Current.GetService<LicensingService>();
        /// <summary>
        /// Loaded by the first SwitchTabs call and then kept. CurrentSettings refers to it on the
        /// public tab and whenever no user is signed in.
        /// </summary>
        private SpeechSettings publicSpeechSettings;
        /// <summary>
        /// Taken from the signed-in user on sign-in and set back to null on sign-out. SwitchTabs
        /// makes it CurrentSettings only for tab index 2.
        /// </summary>
        private SpeechSettings privateSpeechSettings;
        public ReactiveCommand<Unit, Unit> SignInCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> BeginPITCHCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> HelpVideoCommand_PITCH_Lobby { get; }
        public ReactiveCommand<Unit, Unit> HelpVideoCommand_Section1 { get; }
        public ReactiveCommand<Unit, Unit> HelpVideoCommand_Section2 { get; }
        public ReactiveCommand<Unit, Unit> HelpVideoCommand_Section3 { get; }

        private bool _BeginPresEnabled;

        private SpeechAlignType _CurrentAlignmentSelection;

        private bool _PickFile;
        private bool _PickDevice;
        private bool _SelectURL;
        private bool _HasInternet;
        private bool _IsPrivateTab;
        private bool _IsSignInVisible;
        private string _PrivateTabName;
        private bool _IsFreemiumBannerVisible;

        private SpeechModel _SelectedRecentSpeech;
        private SpeechModel _PublicSelectedRecentSpeech;
        private SpeechModel _PrivateSelectedRecentSpeech;

        private object _CurrentViewModel;
        private BackgroundImage _SelectedUserBackgroundImage;
        private BackgroundImage _SelectedDefaultBackgroundImage;
        private BackgroundImage _CurrentSelectedBackgroundImage;

        private string _SelectedFile;
        private int _SpeechTabIndex;
        /// <summary>
        /// Raised when an unlicensed user reaches a user-background path. ReactiveUI's
        /// Interaction.Handle throws when no handler is registered, so a view must register one
        /// before these paths run.
        /// </summary>
        private readonly Interaction<BackgroundImage, Unit> showBackgroundMediaFreemiumPopup
            = new Interaction<BackgroundImage, Unit>();

        /// <summary>
        /// Builds the background lists first, then the commands, then the subscriptions. The order
        /// matters because several subscriptions use Skip(1) to ignore values already set above
        /// them. The SpeechTabIndex subscription fires at once with 0, which runs the first
        /// SwitchTabs and loads the public settings.
        /// </summary>
        public SpeechMenuViewModel()
        {
            // Created before anything touches RecentSpeeches, because InitializeSettings and
            // UpdateRecentList call helper.UpdateThumbnail. It is disposed together with the rest
            // of the constructor's disposables.
            helper = new RefreshPitchThumbnailHelper().DisposeWith(disposables);
            // Starts bound to the public list and its remembered selection. SwitchTabs later swaps
            // both references when the tab changes.
            RecentSpeeches = PublicRecentSpeeches;
            SelectedRecentSpeech = PublicSelectedRecentSpeech;

            // The add-new tile sits at index 0 of UserBackgroundImages and cannot be selected.
            // Real user backgrounds are inserted at index 1, and RemoveBackground never selects
            // index 0.
            UserBackgroundImages.Add(new BackgroundImage(EditBGCallback)
            {
                BackgroundType = SpeechBackgroundType.AddNew,
                IsSelectable = false
            });

            // The seven bundled backgrounds, built the same way RefreshDefaultBackgrounds rebuilds
            // them. Each gets only an edit callback, so defaults can be edited but have no delete
            // command.
            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 1.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 2.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 3.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 4.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 5.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 6.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 7.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });
            // Set before the background subscriptions exist, so their Skip(1) swallows this
            // starting value and nothing is written to any settings for it.
            SelectedDefaultBackgroundImage = DefaultBackgrounds[0];
            CurrentSelectedBackgroundImage = DefaultBackgrounds[0];

            BackgroundCacheFolder = Path.Combine(AppInfo.AppCacheFolder, "PitchBackgrounds");
            // Created up front because InitializeSettings enumerates this folder and picked user
            // backgrounds are copied into it.
            IO.Unmanaged.CreateDirectory(BackgroundCacheFolder);

            // The starting value is read once; after that the network service's InternetChanged
            // event keeps HasInternet in step.
            HasInternet = ServiceManager.Network.HasInternetConnection;
            ServiceManager.Network.InternetChanged += (object sender, bool hasInternet) =>
            {
                HasInternet = hasInternet;
            };

            // Default caption of the private tab. The sign-in subscription replaces it with a
            // caption matching the signed-in account's kind and restores this one on sign-out.
            PrivateTabName = LocalizationProviderHelper.GetLocalizedValue<string>("PrivateContent");

            // Keeps CurrentAlignmentSelection in step with the stored alignment.
            // SpeechAlignCommand writes the setting rather than this property, so the shown
            // selection follows the setting.
            this.PlayerSettings.WhenAnyValue(x => x.RecentSpeechAlignment)
                .Subscribe(x => CurrentAlignmentSelection = x)
                .DisposeWith(disposables);

            // Each of the four help commands opens one tutorial page through the web help service,
            // resolved at the time of the click.
            HelpVideoCommand_PITCH_Lobby = ReactiveCommand.CreateFromTask(async () =>
            {
                await Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(WebpageTutorialURLs.PITCH_Lobby_General);
            }).DisposeWith(disposables);

            HelpVideoCommand_Section1 = ReactiveCommand.CreateFromTask(async () =>
            {
                await Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(WebpageTutorialURLs.PITCH_Lobby_Layout);
            }).DisposeWith(disposables);

            HelpVideoCommand_Section2 = ReactiveCommand.CreateFromTask(async () =>
            {
                await Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(WebpageTutorialURLs.PITCH_Lobby_PickBG);
            }).DisposeWith(disposables);

            HelpVideoCommand_Section3 = ReactiveCommand.CreateFromTask(async () =>
            {
                await Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(WebpageTutorialURLs.PITCH_Lobby_PresentFile);
            }).DisposeWith(disposables);

            // Runs the same action as clicking a recent entry, so the same checks in
            // SelectRecentSpeechCommand apply: a selection must exist, the list must not just have
            // been scrolled, and no speech dialog session may be open.
            BeginPITCHCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await SelectRecentSpeechCommand.Execute();
            }).DisposeWith(disposables);

            SpeechAlignCommand = ReactiveCommand.Create<string>((alignmentParameter) =>
            {
                // The parameter must be the exact name of a SpeechAlignType member; Enum.Parse
                // throws for null or any other text. Nothing is stored when no PlayerSettings
                // service is registered.
                SpeechAlignType selectedAlignmentType = (SpeechAlignType)Enum.Parse(typeof(SpeechAlignType), alignmentParameter);
                var ps = Locator.Current.GetService<PlayerSettings>();
                if (ps != null)
                {
                    ps.RecentSpeechAlignment = selectedAlignmentType;
                }
            }).DisposeWith(disposables);

            SelectFileCommand = ReactiveCommand.CreateFromTask(() =>
            {
                // Runs under workspace impersonation because the saved locations, the file picker
                // and the later load all touch workspace files.
                return IO.Workspace.Impersonate(async () =>
                {
                    SelectedRecentSpeech = null;
                    // Flags the file option as active while the picker is open; ResetSelections
                    // clears it again as soon as the picker returns.
                    PickFileSelected = true;

                    var locations = new LocationsHelper();
                    // loaded reports whether the saved locations could be read. The last folder is
                    // written back only in that case, so a save never happens on top of data that
                    // failed to load.
                    var loaded = await locations.Load();

                    string sourceFolder = locations.LastPitchFolder;

                    var filePath = await FileExplorer.SelectFileAsync(this, sourceFolder, FileMasks.Supported, NonTranslatedStrings.SelectMedia);

                    ResetSelections();

                    if (filePath != null)
                    {
                        if (loaded)
                        {
                            locations.LastPitchFolder = Path.GetDirectoryName(filePath);
                            await locations.Save();
                        }
                    }

                    // Called even when the picker was cancelled; LoadPitchFromFile treats a null
                    // path as nothing to load and only resets the selections.
                    await LoadPitchFromFile(filePath);
                });
            }).DisposeWith(disposables);

            DragDropFileCommand = ReactiveCommand.Create<string>(async filePath =>
            {
                // SelectedFile is set before the extension check, so an unsupported drop still
                // changes it even though nothing is loaded.
                SelectedFile = filePath;

                var ext = Path.GetExtension(filePath);
                // Only supported extensions go further, and only inside a workspace does the drop
                // replace the stage content. Outside a workspace the drop does nothing more here.
                if (!ReactivSuite.SupportedFiles.Contains(ext)) { return; };

                if (Locator.Current.GetService<IShellContentViewModel>().InWorkspace)
                {
                    await SwapFile();
                }

            }).DisposeWith(disposables);

            SelectDeviceCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                SelectedRecentSpeech = null;
                PickDeviceSelected = true;
                await Task.Delay(100);
                // Camera configurations are refreshed before the device wizard opens. The wizard
                // is told to replace only the stage content when the shell is already in a
                // workspace.
                var scvm = Locator.Current.GetService<IShellContentViewModel>();
                await scvm.CheckForCameraConfiguartions();
                ShowDeviceSelection(scvm.InWorkspace);

            }).DisposeWith(disposables);

            AddURLCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                SelectedRecentSpeech = null;
                PickURLSelected = true;

                // Closes the library's file-swap popup before the link dialog appears, as
                // SelectRecentSpeechCommand also does before a swap.
                var libraryViewModel = Locator.Current.GetService<LibraryViewModel>();
                if (libraryViewModel != null)
                {
                    libraryViewModel.ShowPITCHFileSwapPopup = false;
                }

                // Records, on the UI thread, the button that triggered this command so UiPlacement
                // can position against it; see EnsurePitchThumbnailTriggerTracked.
                UIThreadHelper.Run(() =>
                {
                    EnsurePitchThumbnailTriggerTracked();
                });

                var dialogViewModel = new AddWebLinkDialogViewModel(true);

                var dialogResult = await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<StandardMessageBoxResult>(dialogViewModel);
                if (dialogResult == StandardMessageBoxResult.OK)
                {
                    var url = dialogViewModel.WebLinkUrl;
                    // A watch link is turned into an embed link before the web view file is
                    // written. For example, a link ending in watch?v=abc&t=10 becomes the embed
                    // prefix followed by abc.
                    if (url.Contains(YOUTUBEVIDEOADDRESS))
                    {
                        url = GetYouTubeEmbedAddress(url);
                    }
                    // Writes a web view entry into the default folder under the given name. An
                    // empty or whitespace result means nothing was created, and the command then
                    // only resets the selections.
                    var filePath = await WebHelper.AddWebViewToDefaultFolder(url, dialogViewModel.WebLinkName);
                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        SelectedFile = filePath;

                        var scvm = Locator.Current.GetService<IShellContentViewModel>();

                        // Inside a workspace the new link replaces the current stage item;
                        // otherwise camera configurations are refreshed and the pitch wizard opens
                        // for it.
                        if (scvm.InWorkspace)
                        {
                            await SwapFile();
                        }
                        else
                        {
                            await scvm.CheckForCameraConfiguartions();
                            ShowCameraSelection();
                        }
                    }
                }
                // Runs whether the dialog was confirmed or cancelled, clearing the URL flag set at
                // the start of the command.
                ResetSelections();

            }).DisposeWith(disposables);

            SelectBackgroundCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Unlicensed users get the freemium popup with no background attached, and no
                // background dialog is opened.
                if (!ls.CanRunSuite)
                {
                    await ShowBackgroundMediaFreemiumPopup.Handle(null);
                    return Unit.Default;
                }
                // A null background makes AddEditBackground create a new user background rather
                // than edit an existing one.
                await IO.Workspace.Impersonate(() => AddEditBackground(null));
                return Unit.Default;
            }).DisposeWith(disposables);

            SelectRecentSpeechCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // All pick flags are cleared first, because a recent entry replaces any file,
                // device or link choice in progress.
                PickFileSelected = false;
                PickDeviceSelected = false;
                PickURLSelected = false;

                // A click that ends a scroll of the list is ignored once: the flag is reset, so
                // the next click goes through.
                if (SelectedRecentSpeech == null || RecentListWasScrolled)
                {
                    RecentListWasScrolled = false;
                    return;
                }

                // While a speech dialog session is open and not closed, selecting a recent entry
                // does nothing.
                if (DialogViewModel.Session?.IsClosed == false)
                {
                    return;
                }

                // Queued on the dispatcher at ContextIdle, so the work runs after pending UI work.
                // The selection can be null by then, hence the second null check inside.
                await IO.Workspace.Impersonate(() => System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    if (SelectedRecentSpeech == null)
                    {
                        return;
                    }

                    // SelectedFile must match the entry's path: SwapFile names the speech from
                    // SelectedFile, and StartSpeech reuses SelectedRecentSpeech only when the two
                    // paths are equal.
                    SelectedFile = SelectedRecentSpeech.ItemPath;
                    var scvm = Locator.Current.GetService<IShellContentViewModel>();

                    if (scvm.InWorkspace)
                    {
                        var libraryViewModel = Locator.Current.GetService<LibraryViewModel>();
                        if (libraryViewModel != null)
                        {
                            libraryViewModel.ShowPITCHFileSwapPopup = false;
                        }
                        await SwapFile(SelectedRecentSpeech);
                    }
                    else
                    {
                        // Only file entries of document, image or video type are checked for a
                        // missing source before the wizard opens. A missing file shows a message
                        // and the command stops without opening the wizard.
                        if (SelectedRecentSpeech.MediaType == SpeechMediaType.File && (SelectedRecentSpeech.FileType == SpeechFileType.Document || SelectedRecentSpeech.FileType == SpeechFileType.Image || SelectedRecentSpeech.FileType == SpeechFileType.Video))
                        {
                            var wasFileMissing = await IO.Workspace.Impersonate(async () =>
                        {
                            if (!IO.File.Exists(SelectedRecentSpeech.ItemPath))
                            {
                                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SourceFileMissing"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Question, isModal: true);
                                return true;
                            }
                            return false;
                        });
                            if (wasFileMissing)
                            {
                                return;
                            }
                        }
                        // Opens the pitch wizard; its Completed handler starts the speech for the
                        // selected entry.
                        await scvm.CheckForCameraConfiguartions();
                        ShowCameraSelection(SelectedRecentSpeech);
                    }
                }, System.Windows.Threading.DispatcherPriority.ContextIdle));
            }).DisposeWith(disposables);

            ClearRecentListCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var result = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"), LocalizationProviderHelper.GetLocalizedValue<string>("ClearAll"), StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Question, isModal: true);
                if (result == StandardMessageBoxResult.Yes)
                {
                    RecentSpeeches.Clear();
                    // Before sign-in the private tab shows its own list while CurrentSettings
                    // stays public, so the settings list is cleared only when it is the tab's own.
                    if (CurrentSettings.IsPublic != IsPrivateTab)
                    {
                        CurrentSettings.RecentSpeeches.Clear();
                    }
                    await CurrentSettings.SaveAsync();
                }
            }).DisposeWith(disposables);

            // After a Yes, the entry's thumbnail is deleted first, then the entry is removed from
            // the bound list and from the current settings list before the settings are saved. A
            // No answer leaves everything unchanged.
            DeleteRecentSpeech = ReactiveCommand.CreateFromTask<SpeechModel>((SpeechModel speech) =>
            {
                return UIThreadHelper.RunAsync(async () =>
                {
                    var result = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"), LocalizationProviderHelper.GetLocalizedValue<string>("Remove"), StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Warning, StandardMessageBoxResult.No, isModal: true);

                    if (result == StandardMessageBoxResult.Yes)
                    {
                        await ReactivSuite.DeleteThumbnail(speech.ItemPath);

                        RecentSpeeches.Remove(speech);
                        CurrentSettings.RecentSpeeches.Remove(speech);
                        await CurrentSettings.SaveAsync();
                    }
                });
            }).DisposeWith(disposables);

            SignInCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Hands sign-in to the launcher menu view model resolved when the command runs.
                await Locator.Current.GetService<LauncherMainMenuViewModel>()?.HandleUserSignIn();
            });

            ShowSettingsCommand = ReactiveCommand.Create(() =>
            {
                // Publishes an open request on the message bus for whatever shows the settings
                // view.
                MessageBus.Current.SendMessage(new ShowSettingsEvent(ShowSettingsState.Open));
            }).DisposeWith(disposables);

            // Rebuilds every recent thumbnail on a worker thread; see
            // ProcessRefreshThumbnailsCommandAsync.
            RefreshThumbnailsCommand = ReactiveCommand.CreateFromTask(ProcessRefreshThumbnailsCommandAsync).DisposeWith(disposables);

            // Fires immediately with the current index, so the first SwitchTabs call happens
            // during construction and loads the public settings. The returned task is discarded
            // rather than awaited.
            this.WhenAnyValue(x => x.SpeechTabIndex)
                .Subscribe(speechTabIndex =>
                {
                    _ = SwitchTabs(speechTabIndex);
                }).DisposeWith(disposables);

            // Begin stays enabled only while a recent entry is selected; every path that clears
            // the selection also disables it.
            this.WhenAnyValue(x => x.SelectedRecentSpeech)
                .Subscribe(x =>
                {
                    BeginPresEnabled = (x != null);
                }).DisposeWith(disposables);

            // Skip(1) drops the value present at subscription, so only real sign-in and sign-out
            // changes act. The work runs on the main thread because it changes bound collections
            // and captions.
            this.WhenAnyValue(x => x.MainMenuViewModel.UserSignedIn)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Skip(1)
                .Subscribe(UserSignedIn =>
                {
                    if (UserSignedIn)
                    {
                        // The user's settings become the private settings. IsPublic is forced
                        // false so the tab logic and the clear command treat them as the private
                        // list.
                        privateSpeechSettings = AppInfo.SignedInUser.SpeechSettings;
                        privateSpeechSettings.IsPublic = false;
                        IsSignInVisible = true;
                        // Loads the private recents under impersonation, then switches straight to
                        // the private tab by calling SwitchTabs without changing SpeechTabIndex.
                        IO.Workspace.Impersonate(() =>
                        {
                            InitializeSettings(privateSpeechSettings, false);
                        });
                        _ = SwitchTabs(2);
                        // The private tab caption follows the kind of signed-in account; other
                        // account kinds keep the current caption.
                        if (AppInfo.Instance.SignedInUser is NetworkUser)
                        {
                            PrivateTabName = NonTranslatedStrings.Active_Directory_Content;
                        }
                        else if (AppInfo.Instance.SignedInUser is CloudUser)
                        {
                            PrivateTabName = NonTranslatedStrings.Microsoft_OneDrive_Content;
                        }
                    }
                    else if (privateSpeechSettings != null)
                    {
                        // Sign-out acts only when private settings were loaded. It falls back to
                        // the public settings, forgets the private selection and list, and clears
                        // the active selection only when the private tab is showing.
                        IsSignInVisible = false;
                        CurrentSettings = publicSpeechSettings;
                        privateSpeechSettings = null;
                        PrivateSelectedRecentSpeech = null;
                        if (IsPrivateTab)
                        {
                            SelectedRecentSpeech = null;
                        }
                        PrivateRecentSpeeches.Clear();
                        PrivateTabName = LocalizationProviderHelper.GetLocalizedValue<string>("PrivateContent");
                    }

                }).DisposeWith(disposables);

            // WhereNotNull ignores the null that the user-background handler writes, so clearing
            // one list does not loop back. A new default choice becomes current, clears the user
            // choice, and saves its path when it differs from the stored one.
            this.WhenAnyValue(x => x.SelectedDefaultBackgroundImage).Skip(1).WhereNotNull().ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    if (x != null)
                    {
                        CurrentSelectedBackgroundImage = x;
                        SelectedUserBackgroundImage = null;
                        if (CurrentSettings != null && CurrentSettings.SelectedBackgroundFilePath != CurrentSelectedBackgroundImage.ThumbnailPath)
                        {
                            CurrentSettings.SelectedBackgroundFilePath = CurrentSelectedBackgroundImage.ThumbnailPath;
                            CurrentSettings.SaveAsync();
                        }
                    }
                })
                .DisposeWith(disposables);

            // Handles user background choices. A null, written by the default handler or by this
            // handler itself, is ignored.
            this.WhenAnyValue(x => x.SelectedUserBackgroundImage).Skip(1).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async (x) =>
                {
                    if (x != null)
                    {
                        // Licensed: the user background becomes current, the default choice is
                        // cleared, and the stored path in CurrentSettings is updated to match.
                        if (ls.CanRunSuite)
                        {
                            CurrentSelectedBackgroundImage = x;
                            SelectedDefaultBackgroundImage = null;
                            if (CurrentSettings != null && CurrentSettings.SelectedBackgroundFilePath != CurrentSelectedBackgroundImage.ThumbnailPath)
                            {
                                CurrentSettings.SelectedBackgroundFilePath = CurrentSelectedBackgroundImage.ThumbnailPath;
                            }
                        }
                        else
                        {
                            // Reset the whole thing to default
                            SelectedUserBackgroundImage = null;
                            // After the popup has been handled, the first default background is
                            // restored if either the default or the current selection was left
                            // empty, so a current background is set again.
                            await ShowBackgroundMediaFreemiumPopup.Handle(x);
                            if (SelectedDefaultBackgroundImage == null || CurrentSelectedBackgroundImage == null)
                            {
                                SelectedDefaultBackgroundImage = DefaultBackgrounds.FirstOrDefault();
                                CurrentSelectedBackgroundImage = DefaultBackgrounds.FirstOrDefault();
                            }
                        }
                    }
                })
                .DisposeWith(disposables);

            // The speech dialog's start signal starts a speech with no device and no camera.
            DialogViewModel.StartSpeechObservable.Subscribe(x => StartSpeech()).DisposeWith(disposables);

            // The banner follows licensing on the main thread, but the AppInfo plan-cancelled flag
            // forces it visible whatever CanRunSuite says.
            ls.WhenAnyValue(x => x.CanRunSuite)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe((suiteActivated) =>
                {
                    if (AppInfo.Instance.ZohoPlanCancelled)
                    {
                        IsFreemiumBannerVisible = true;
                        return;
                    }
                    IsFreemiumBannerVisible = !suiteActivated;
                })
                .DisposeWith(disposables);
        }

        /// <summary>
        /// Replaces the stage content with speech, or with a new file speech built from
        /// SelectedFile when none is given. Inked items other than sticky notes make it ask first,
        /// and any answer but Yes cancels. The new item is placed where the removed item was. It is
        /// added to the recent list only when LoadMediaItem reports success.
        /// </summary>
        async Task SwapFile(SpeechModel speech = null)
        {
            var scvm = Locator.Current.GetService<IShellContentViewModel>();

            var continueToLoadNextPITCHMedia = true;

            var hasInk = false;
            foreach (MediaItemViewModel mvm in scvm.StageViewModel.Items)
            {
                if (mvm.IsInked && !(mvm is StickyNoteViewModel))
                {
                    hasInk = true;
                    break;
                }
            }
            if (hasInk)
            {
                var msg = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(string.Empty, LocalizationProviderHelper.GetLocalizedValue<string>("DiscardInk"), StandardMessageBoxButton.YesNo, isModal: true);

                if (msg != StandardMessageBoxResult.Yes)
                {
                    continueToLoadNextPITCHMedia = false;
                }
            }
            if (continueToLoadNextPITCHMedia)
            {
                if (speech == null)
                {
                    speech = new SpeechModel();
                    speech.MediaType = SpeechMediaType.File;
                    speech.ItemPath = SelectedFile;
                }

                // Tab 0 is the public tab; on other tabs IsPublic is left as it was on the given
                // speech.
                if (SpeechTabIndex == 0)
                {
                    speech.IsPublic = true;
                }

                await IO.Workspace.Impersonate(async () =>
                {
                    // Capture devices have no file to check, so only non-capture speeches are
                    // tested for a missing source before anything is removed.
                    if (speech.MediaType != SpeechMediaType.AVcapture)
                    {
                        if (!IO.File.Exists(speech.ItemPath))
                        {
                            await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SourceFileMissing"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Question, isModal: true);
                            return;
                        }
                    }

                    // Removing the current item first records lastScatterItemPos, which the new
                    // item then uses as its forced position.
                    await RemoveCurrentMediaItem();
                    // The name comes from SelectedFile even when a speech was passed in, so
                    // callers set SelectedFile to the speech's path before calling.
                    speech.Name = Path.GetFileName(SelectedFile);
                    if (await LoadMediaItem(speech, forcedPosition: lastScatterItemPos))
                    {
                        UpdateRecentList(speech);
                    }
                });
            }
        }
        /// <summary>
        /// Loads a P.I.T.C.H. from the given file path.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public Task LoadPitchFromFile(string filePath)
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                ResetSelections();

                // A null path, as from a cancelled picker, only resets the selections.
                if (filePath != null)
                {
                    SelectedFile = filePath;
                    // Marks that the dialog is not picking a device, and remembers the file as the
                    // user's default location before the swap or the wizard.
                    DialogViewModel.IsSelectingDevice = false;
                    AppInfo.Instance.ActiveUser.DefaultDir = filePath;
                    var scvm = Locator.Current.GetService<IShellContentViewModel>();

                    if (scvm.InWorkspace)
                    {
                        await SwapFile();
                    }
                    else
                    {
                        await scvm.CheckForCameraConfiguartions();
                        ShowCameraSelection(null);
                    }
                }
            });
        }

        /// <summary>
        /// Clears the stage from the last item to the first, so RemoveAt never shifts an item not
        /// yet visited. Before each removal, state is copied back: a document's page or a video's
        /// seek position goes into its matching recent entry, and a screen mirror gets a
        /// zero-volume event. lastScatterItemPos is overwritten for each item, so it ends as the
        /// position of the item that was at index 0.
        /// </summary>
        private Task RemoveCurrentMediaItem()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                var svm = Locator.Current.GetService<IShellContentViewModel>().StageViewModel;
                for (var i = svm.Items.Count - 1; i >= 0; i--)
                {
                    var mediaItem = svm.Items[i];
                    lastScatterItemPos = new Point(mediaItem.PositionX, mediaItem.PositionY);
                    if (mediaItem is ScreenMirrorConnectionViewModel)
                    {
                        MessageBus.Current.SendMessage(new ScreenMirrorVolumeEvent((mediaItem as ScreenMirrorConnectionViewModel).ConnectionId, (mediaItem as ScreenMirrorConnectionViewModel).ConnectionType, 0));
                    }
                    else if (mediaItem is DocumentViewModel)
                    {
                        var dvm = mediaItem as DocumentViewModel;
                        var speech = RecentSpeeches.FirstOrDefault(x => x.ItemPath == dvm.AbsolutePath);
                        if (speech != null)
                        {
                            speech.CurrentPage = dvm.CurrentPage;
                        }

                    }
                    else if (mediaItem is VideoItemViewModel)
                    {
                        var vivm = mediaItem as VideoItemViewModel;
                        var speech = RecentSpeeches.FirstOrDefault(x => x.ItemPath == vivm.AbsolutePath);
                        if (speech != null)
                        {
                            speech.CurrentSeekPosition = vivm.CurrentVideoTimeStamp;
                        }
                    }

                    // WasRemoved is set after the item has left the stage and before Dispose runs.
                    svm.Items.RemoveAt(i);
                    mediaItem.WasRemoved = true;

                    mediaItem.Dispose();
                }
            });
        }

        /// <summary>
        /// Resets theselections to all defaults.
        /// </summary>
        public void ResetSelections()
        {
            PickFileSelected = false;
            PickDeviceSelected = false;
            PickURLSelected = false;

            // Clearing the selection also turns BeginPresEnabled off through its subscription.
            SelectedRecentSpeech = null;
        }

        /// <summary>
        /// Created in the constructor and disposed with the view model; it refreshes recent-entry
        /// thumbnails for InitializeSettings, UpdateRecentList and the refresh command.
        /// </summary>
        private readonly RefreshPitchThumbnailHelper helper;

        /// <summary>
        /// Changing the index runs SwitchTabs through the SpeechTabIndex subscription, so passing
        /// the tab that is already active causes no switch.
        /// </summary>
        public void SetSpeechTab(SpeechTabEnum tab)
        {
            int newvalues = (int)tab;
            if (newvalues != SpeechTabIndex)
            {
                SpeechTabIndex = newvalues;
            }
        }
        /// <summary>
        /// Swaps the bound recent list and selection, then the settings. Tab 0 is public; any other
        /// index binds the private list, but only index 2 changes settings, sign-in visibility and
        /// IsPrivateTab. The very first call only loads and initializes the public settings and
        /// skips the per-tab branches.
        /// </summary>
        private async Task SwitchTabs(int tabIndex)
        {
            if (tabIndex == 0)
            {
                // The outgoing selection is stored in the private slot and cleared before the list
                // swap, so SelectedRecentSpeech is not left pointing into a list that is no longer
                // bound.
                PrivateSelectedRecentSpeech = SelectedRecentSpeech;
                SelectedRecentSpeech = null;
                RecentSpeeches = PublicRecentSpeeches;
                SelectedRecentSpeech = PublicSelectedRecentSpeech;
            }
            else
            {
                PublicSelectedRecentSpeech = SelectedRecentSpeech;
                SelectedRecentSpeech = null;
                RecentSpeeches = PrivateRecentSpeeches;
                SelectedRecentSpeech = PrivateSelectedRecentSpeech;
            }

            // Public settings load only once. IsPublic is set true so the clear command and the
            // tab logic can tell the two settings apart.
            if (publicSpeechSettings == null)
            {
                publicSpeechSettings = await SpeechSettings.LoadAsync();
                publicSpeechSettings.IsPublic = true;

                CurrentSettings = publicSpeechSettings;
                IsSignInVisible = false;

                InitializeSettings(publicSpeechSettings, true);
            }
            else if (tabIndex == 0)
            {
                CurrentSettings = publicSpeechSettings;
                IsSignInVisible = false;
                Locator.Current.GetService<MainMenuViewModel>().SetWorkspaceTab(WorkspaceTabEnum.Public);

                // Entries carry their own IsPublic flag, and ShowInTab filters them: on the public
                // tab only public entries show.
                foreach (var x in RecentSpeeches)
                {
                    x.ShowInTab = x.IsPublic;
                }

            }
            else if (tabIndex == 2)
            {
                Locator.Current.GetService<MainMenuViewModel>().SetWorkspaceTab(WorkspaceTabEnum.Private);
                // The sign-in prompt shows on the private tab only when sign-in is allowed and no
                // one is signed in.
                IsSignInVisible = PlayerSettings.UserSettings.AllowUserSignIn && !MainMenuViewModel.UserSignedIn;

                // Without private settings, that is while nobody is signed in, CurrentSettings
                // stays public and the entries' ShowInTab flags are left as they were.
                if (privateSpeechSettings != null)
                {
                    CurrentSettings = privateSpeechSettings;
                    foreach (var x in RecentSpeeches)
                    {
                        x.ShowInTab = !x.IsPublic;
                    }
                }
            }
            IsPrivateTab = tabIndex == 2;
        }

        /// <summary>
        /// Walks RecentSpeeches on a thread-pool thread and asks the helper to update each
        /// thumbnail; the command completes with Unit once the walk ends.
        /// </summary>
        private Task<Unit> ProcessRefreshThumbnailsCommandAsync()
        {
            return Task.Run(() =>
            {
                foreach (var speech in RecentSpeeches)
                {
                    helper.UpdateThumbnail(speech);
                }

                return Unit.Default;
            });
        }

        /// <summary>
        /// Fills the bound list from one settings object, then restores its background. Public:
        /// cached user images, minus branding images, are added, and each stored speech gets a
        /// thumbnail update. Private: new speeches are added as busy, and their files are
        /// downloaded in the background before thumbnails refresh. Entries that Contains already
        /// finds in RecentSpeeches are not added again, and they are added to whichever list
        /// RecentSpeeches currently refers to.
        /// </summary>
        private void InitializeSettings(SpeechSettings settings, bool isPublic)
        {
            if (isPublic)
            {
                foreach (var file in Fennedor.Helpers.IO.Directory.EnumerateFiles(BackgroundCacheFolder))
                {
                    // Files carrying the branding suffix are companions of a background rather
                    // than backgrounds, so they are not listed.
                    if (ReactivSuite.IsImageFile(file) && !file.Contains(ReactivSuite.BrandingImageSuffix))
                    {
                        UserBackgroundImages.Add(new BackgroundImage(EditBGCallback, DeleteBGCallback, file));
                    }
                }

                foreach (var speech in settings.RecentSpeeches)
                {
                    // The thumbnail update runs for every stored speech, including ones already in
                    // the list.
                    helper.UpdateThumbnail(speech);

                    if (!RecentSpeeches.Contains(speech))
                    {
                        speech.FileType = GetFileType(speech.ItemPath);
                        speech.IsPublic = isPublic;
                        RecentSpeeches.Add(speech);
                    }
                }
            }
            else
            {
                // Iterates a copy, so changes to settings.RecentSpeeches during the loop do not
                // affect it.
                var recents = new List<SpeechModel>(settings.RecentSpeeches);

                foreach (var speech in recents)
                {
                    if (!RecentSpeeches.Contains(speech))
                    {
                        speech.FileType = GetFileType(speech.ItemPath);
                        speech.IsPublic = isPublic;
                        // IsBusy stays true until the download succeeds; when
                        // EnsureFilesDownloadedAsync returns false, the entry stays busy and no
                        // thumbnail is refreshed.
                        speech.IsBusy = true;
                        RecentSpeeches.Add(speech);
                        Task.Run(async () =>
                        {
                            if (await IO.Workspace.EnsureFilesDownloadedAsync(new List<string> { speech.ItemPath }, true))
                            {
                                helper.UpdateThumbnail(speech);
                                try
                                {
                                    speech.IsBusy = false;
                                    speech.DisplayPath = IO.Workspace.GetDisplayPath(speech.ItemPath);

                                    var thmbPath = speech.ThumbnailPath;
                                    // Assigning null and then the old path changes the property
                                    // twice, so anything bound to ThumbnailPath sees a new value
                                    // and reloads the image.
                                    speech.ThumbnailPath = null;
                                    speech.ThumbnailPath = thmbPath;
                                    if (!string.IsNullOrWhiteSpace(speech.ThumbnailPath))
                                    {
                                        speech.HasThumbnail = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogHost.Default.Error(ex, ex.Message, "InitializeSettings");
                                }
                            }
                        });
                    }
                }
            }
            // Restores the background in this order: an empty stored path selects the first
            // default; a default with that path is selected next; then a user background with that
            // path, but only while licensed; anything else falls back to the first default.
            // Example: a stored cached user image while unlicensed selects the first default.
            if (string.IsNullOrWhiteSpace(settings.SelectedBackgroundFilePath))
            {
                SelectedDefaultBackgroundImage = DefaultBackgrounds[0];
            }
            else
            {
                var selBG = DefaultBackgrounds.FirstOrDefault(x => x.ThumbnailPath == settings.SelectedBackgroundFilePath);
                if (selBG != null)
                {
                    SelectedDefaultBackgroundImage = selBG;
                }
                else
                {
                    selBG = UserBackgroundImages.FirstOrDefault(x => x.ThumbnailPath == settings.SelectedBackgroundFilePath);
                    var ls = Locator.Current.GetService<LicensingService>();
                    if (selBG != null && ls.CanRunSuite)
                    {
                        SelectedUserBackgroundImage = selBG;
                    }
                    else
                    {
                        SelectedDefaultBackgroundImage = DefaultBackgrounds[0];
                    }
                }
            }
        }

        /// <summary>
        /// Edit command target for every BackgroundImage; it is async void because it is passed in
        /// as an Action.
        /// </summary>
        private async void EditBGCallback(BackgroundImage bg)
        {
            await AddEditBackground(bg);
        }

        /// <summary>
        /// Adds a background when bg is null, otherwise edits bg, through the stage background
        /// dialog. Folder data for an edit comes from the background's file; defaults keep their
        /// folder at rootPath and user backgrounds at the cache folder. Changes apply only when the
        /// dialog keeps them. A new entry is added if a file was picked. An edit removes the entry
        /// when the path was cleared, replaces it when a different file was chosen, or resaves
        /// metadata and branding in place.
        /// </summary>
        private async Task AddEditBackground(BackgroundImage bg)
        {
            var addNew = bg == null;
            BGFolderModel folderData;
            string oldBrandingImagePath;
            bool defaultBG;
            if (addNew)
            {
                folderData = await BGFolderModel.CreateBGFolderModel(null);
                oldBrandingImagePath = "";
                defaultBG = false;
            }
            else
            {
                folderData = await BGFolderModel.CreateBGFolderModel(FolderViewModel.CreateFileObject(bg.ThumbnailPath));
                // The old branding path is read before the dialog can change it, so
                // DeleteCacheData removes the copy that is actually on disk.
                oldBrandingImagePath = folderData.BrandingImagePath;
                defaultBG = bg.BackgroundType == SpeechBackgroundType.Default;
            }
            folderData.AbsolutePath = defaultBG ? rootPath : BackgroundCacheFolder;
            var backgroundSettings = Locator.Current.GetService<StageBackgroundSettingsViewModel>();

            await backgroundSettings.ShowDialog(this, folderData, false, true, defaultBG);

            if (backgroundSettings.KeepChanges)
            {
                // Brightness, blur and branding values are copied only when a background path was
                // set and the folder data has a workspace model.
                if (!string.IsNullOrWhiteSpace(backgroundSettings.BackgroundPath))
                {
                    folderData.SetBackgroundMedia(backgroundSettings.BackgroundPath);
                    if (folderData.WorkspaceFolderDataModel != null)
                    {
                        folderData.WorkspaceFolderDataModel.BackgroundBrightness = backgroundSettings.Brightness;
                        folderData.WorkspaceFolderDataModel.BackgroundBlur = backgroundSettings.Blur;
                        folderData.BrandingImagePath = backgroundSettings.BrandingImagePath;
                        folderData.WorkspaceFolderDataModel.BrandingImagePath = backgroundSettings.BrandingImagePath;
                        folderData.WorkspaceFolderDataModel.BrandingImagePosX = backgroundSettings.BrandingImageX;
                        folderData.WorkspaceFolderDataModel.BrandingImagePosY = backgroundSettings.BrandingImageY;
                        folderData.WorkspaceFolderDataModel.BrandingImageWidth = backgroundSettings.BrandingImageWidth;
                        folderData.WorkspaceFolderDataModel.BrandingImageHeight = backgroundSettings.BrandingImageHeight;
                    }
                }
                // Cache location for the background folder; DeleteCacheData and AddBackgroundImage
                // derive metadata and preview paths from it.
                var cachePath = ReactivSuite.GetCacheFolderPath(BackgroundCacheFolder);
                await Task.Delay(300);
                if (addNew)
                {
                    // Insert the new background in the collection (at index 1)
                    if (!string.IsNullOrWhiteSpace(folderData.BackgroundFilePath))
                    {
                        await AddBackgroundImage(folderData, cachePath);
                    }
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(backgroundSettings.BackgroundPath))
                    {
                        // Remove the custom background image as it is no longer used
                        RemoveBackground(bg);

                        // Clear Cache
                        await DeleteCacheData(bg, oldBrandingImagePath, cachePath);
                    }
                    else
                    {
                        // Compared by path: a file different from the entry's thumbnail means a
                        // replacement, so the old entry and its cache data are removed before the
                        // new one is added.
                        if (!folderData.BackgroundFilePath.Equals(bg.ThumbnailPath))
                        {
                            // Remove the old one
                            RemoveBackground(bg);

                            // Clear Cache
                            await DeleteCacheData(bg, oldBrandingImagePath, cachePath);

                            // Add new one
                            await AddBackgroundImage(folderData, cachePath);
                        }
                        else
                        {
                            // SaveBrandingImage calls Contains on BrandingImagePath, so null
                            // becomes empty first. With an empty path, the existing branding copy
                            // is cleared and nothing new is copied.
                            if (folderData.BrandingImagePath == null)
                            {
                                folderData.BrandingImagePath = "";
                            }
                            // The background filepath is traced with a metadata file, so need to update that.
                            await SaveBrandingImage(folderData, folderData.BackgroundFilePath);
                            await folderData.SaveMetadata();
                            // The matching list has its previews recomputed, so the edited preview
                            // shows.
                            if (defaultBG)
                            {
                                RefreshDefaultBackgrounds();
                            }
                            else
                            {
                                RefreshUserBackgrounds();
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the picked file into the cache through SelectBackgroundImageAsync, which rewrites
        /// BackgroundFilePath to the cache path. The old preview name is therefore computed first,
        /// and the preview is moved to match. Example: picking sunset.jpg leaves
        /// sunset_preview.png, which is moved to the hashed name followed by _preview.png.
        /// </summary>
        private async Task AddBackgroundImage(IFolderInfo folderData, string cachePath)
        {
            // Get hold of the old preview before replacing it

            var oldPreviewPath = Path.Combine(cachePath, $"{Path.GetFileNameWithoutExtension(folderData.BackgroundFilePath)}_preview.png");

            await SelectBackgroundImageAsync(folderData);

            // Remembers the folder of the background file as the user's default directory.
            AppInfo.Instance.ActiveUser.DefaultDir = Path.GetDirectoryName(folderData.BackgroundFilePath);

            // Move preview to new spot
            var newPreviewPath = Path.Combine(cachePath, $"{Path.GetFileNameWithoutExtension(folderData.BackgroundFilePath)}_preview.png");
            if (IO.File.Exists(oldPreviewPath))
            {
                await IO.File.MoveAsync(oldPreviewPath, newPreviewPath);
            }
            RefreshUserBackgrounds();
        }

        /// <summary>
        /// Removes the branding copy, the .fo metadata file and the preview belonging to bg. All
        /// three run in one try, so the first failure skips the remaining steps and is only logged.
        /// </summary>
        private async Task DeleteCacheData(BackgroundImage bg, string brandingImagePath, string cachePath)
        {
            try
            {
                // Remove the branding image
                if (brandingImagePath != null && File.Exists(brandingImagePath))
                {
                    await IO.File.DeleteAsync(brandingImagePath);
                }

                // Remove the metadata
                var metadataName = Path.GetFileNameWithoutExtension(bg.ThumbnailPath);
                var metadataPath = Path.Combine(cachePath, metadataName + ".fo");

                await IO.File.DeleteAsync(metadataPath);

                // Remove the preview
                var previewPath = Path.Combine(cachePath, $"{metadataName}_preview.png");
                await IO.File.DeleteAsync(previewPath);
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, $"Unable to delete metadata for background{bg.ThumbnailPath}.", "DeleteCacheData");
            }
        }

        /// <summary>
        /// Replaces the seven default entries with new instances, whose constructors recompute
        /// their preview paths. The selection property still holds an old instance, which compares
        /// equal to its replacement because Equals checks type and path.
        /// </summary>
        public void RefreshDefaultBackgrounds()
        {
            DefaultBackgrounds.Clear();
            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 1.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 2.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 3.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 4.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 5.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 6.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });

            DefaultBackgrounds.Add(new BackgroundImage(EditBGCallback, Path.Combine(rootPath, @"Speech Background 7.png"))
            {
                BackgroundType = SpeechBackgroundType.Default
            });
        }


        /// <summary>
        /// Recomputes previews for user file backgrounds only; the add-new tile has another type
        /// and is skipped.
        /// </summary>
        public void RefreshUserBackgrounds()
        {
            foreach (BackgroundImage item in UserBackgroundImages)
            {
                if (item.BackgroundType == SpeechBackgroundType.File)
                {
                    item.SetPreviewPath();
                }
            }
        }

        /// <summary>
        /// Removes bg from the list and deletes its cached image. When bg is the selected entry,
        /// the one before it is selected. Example: in [add-new, A, B, C] with B selected, index 1
        /// gives A. With A selected, index 0 is the add-new tile, so the selection falls back to
        /// the first default.
        /// </summary>
        private void RemoveBackground(BackgroundImage bg)
        {
            if (SelectedUserBackgroundImage != bg)
            {
                UserBackgroundImages.Remove(bg);
            }
            else
            {
                // Select the next one
                int previousIndex = UserBackgroundImages.IndexOf(bg) - 1;
                UserBackgroundImages.Remove(bg);
                if (previousIndex >= 1 && previousIndex < UserBackgroundImages.Count)
                {
                    SelectedUserBackgroundImage = UserBackgroundImages[previousIndex];
                }
                else
                {
                    SelectedUserBackgroundImage = null;
                    SelectedDefaultBackgroundImage = DefaultBackgrounds.FirstOrDefault();
                }
            }
            // Remove the custom background image as it is no longer used
            if (bg.ThumbnailPath.StartsWith(BackgroundCacheFolder))
            {
                // Do not remove the preview as it is still used as the thumbnail
                IO.Unmanaged.DeleteFile(bg.ThumbnailPath);
            }
        }
        /// <summary>
        /// Delete command target for user backgrounds. After a Yes, the folder data is built before
        /// RemoveBackground deletes the cached image, and its branding path is then passed to
        /// DeleteCacheData.
        /// </summary>
        private async void DeleteBGCallback(BackgroundImage bg)
        {
            var result = await Locator.Current.GetService<IStandardMessageBoxService>()?.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"), LocalizationProviderHelper.GetLocalizedValue<string>("Delete"), StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Warning, StandardMessageBoxResult.No, isModal: true);

            if (result == StandardMessageBoxResult.Yes)
            {
                var folderData = await BGFolderModel.CreateBGFolderModel(FolderViewModel.CreateFileObject(bg.ThumbnailPath));
                RemoveBackground(bg);

                var cachePath = ReactivSuite.GetCacheFolderPath(BackgroundCacheFolder);
                await DeleteCacheData(bg, folderData.BrandingImagePath, cachePath);
            }
        }

        /// <summary>
        /// The cache file name is a hash of the source path plus its extension. When a user entry
        /// already uses that name, a counter suffix is added, first _1, then _2 and so on, until no
        /// entry in UserBackgroundImages uses it. Only list entries are checked, not files on disk.
        /// </summary>
        private string GetSavePath(string filePath)
        {
            var fileHash = HashTools.ConvertStringToHash(filePath);

            var savePath = Path.Combine(BackgroundCacheFolder, $"{fileHash}{Path.GetExtension(filePath)}");

            var item = UserBackgroundImages.FirstOrDefault(x => x.ThumbnailPath == savePath);
            int i = 0;
            while (item != null)
            {
                savePath = Path.Combine(BackgroundCacheFolder, $"{fileHash}_{i += 1}{Path.GetExtension(filePath)}");
                item = UserBackgroundImages.FirstOrDefault(x => x.ThumbnailPath == savePath);
            }

            return savePath;
        }

        /// <summary>
        /// Copies a picked image into the cache and adds it as the newest user background. A path
        /// without an extension, or whose cache name is not an image, shows a message and adds
        /// nothing. On success the folder data points at the cache copy and is saved, and the new
        /// entry goes to index 1 after the add-new tile. It is then selected, which runs the
        /// licensing-checked selection handler.
        /// </summary>
        private async Task SelectBackgroundImageAsync(IFolderInfo bGFolder)
        {
            var backgroundImagePath = bGFolder.BackgroundFilePath;

            if (!string.IsNullOrWhiteSpace(Path.GetExtension(backgroundImagePath)))
            {
                var savePath = GetSavePath(backgroundImagePath);

                if (!ReactivSuite.IsImageFile(savePath))
                {
                    await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError"), isModal: true);
                    return;
                }

                try
                {
                    if (backgroundImagePath != savePath)
                    {
                        // Skips the copy when the file already sits at its cache name; otherwise
                        // any existing file there is overwritten.
                        await IO.File.CopyAsync(backgroundImagePath, savePath, true);
                    }
                    var backgroundToInsert = new BackgroundImage(EditBGCallback, DeleteBGCallback, savePath)
                    {
                        OriginalPath = backgroundImagePath
                    };

                    await SaveBrandingImage(bGFolder, savePath);

                    bGFolder.BackgroundFilePath = savePath;
                    await bGFolder.SaveMetadata();

                    UserBackgroundImages.Insert(1, backgroundToInsert);
                    SelectedUserBackgroundImage = backgroundToInsert;

                    // Trims only the list. Example: eight entries plus the new one make nine, so
                    // the last entry is dropped.
                    if (UserBackgroundImages.Count > MAX_BG_IMAGES)
                    {
                        UserBackgroundImages.RemoveAt(UserBackgroundImages.Count - 1);
                    }
                }
                catch
                {
                    // A failure before the insert leaves the list unchanged and only shows the
                    // load error.
                    await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError"), isModal: true);
                }
            }
            else
            {
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(NonTranslatedStrings.NoFileExtension, isModal: true);
            }
        }

        /// <summary>
        /// Copies the branding image beside the cached background. The copy is named after the
        /// background, plus the branding suffix and the branding file's extension; for example,
        /// background abc.png with logo.jpg gives abc, the suffix and .jpg. It returns early when
        /// there is no background, or when the branding path already contains the background's
        /// name, as such a copy does. The old copy is cleared before a new one is written, and
        /// errors are logged.
        /// </summary>
        private async Task SaveBrandingImage(IFolderInfo bGFolder, string bgCachedPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(bGFolder.BackgroundFilePath))
                {
                    return;
                }
                if (bGFolder.BrandingImagePath.Contains(Path.GetFileNameWithoutExtension(bgCachedPath)))
                {
                    return;
                }
                await ReactivSuite.ClearBrandingImageAsync(bgCachedPath);

                if (string.IsNullOrWhiteSpace(bGFolder.BrandingImagePath) || string.IsNullOrWhiteSpace(bgCachedPath))
                {
                    return;
                }

                var brandingCachedPath = Path.ChangeExtension(bgCachedPath, null) + ReactivSuite.BrandingImageSuffix + Path.GetExtension(bGFolder.BrandingImagePath);
                bGFolder.WorkspaceFolderDataModel.BrandingImagePath = brandingCachedPath;
                // Copy the file to the cache
                await IO.File.CopyAsync(bGFolder.BrandingImagePath, brandingCachedPath, true);
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "SaveBrandingImage");
            }
        }

        /// <summary>
        /// Takes the id after the first '=' and appends it to the embed prefix. A link ending in
        /// '=' is returned unchanged. With one '=', the rest of the link is the id; with more, the
        /// id runs up to the first '&amp;', so v=abc&amp;t=10 gives abc.
        /// </summary>
        private string GetYouTubeEmbedAddress(string url)
        {
            if (url.IndexOf('=') == url.Length - 1)
            {
                return url;
            }
            else
            {
                var youtubeId = url.IndexOf('=') == url.LastIndexOf('=') ? url.Substring(url.IndexOf('=') + 1) : url.Substring(url.IndexOf('=') + 1, url.IndexOf('&') - url.IndexOf('=') - 1);
                var embedAddress = YOUTUBEEMBEDADDRESS + youtubeId;

                return embedAddress;
            }
        }

        /// <summary>
        /// Opens the pitch wizard for camera selection. The Completed handler is attached only
        /// around the ShowDialog call, and the selections are reset after it.
        /// </summary>
        private void ShowCameraSelection(SpeechModel pitch = null)
        {
            var wizard = Locator.Current.GetService<IPitchWizard>();
            wizard.Completed += Wizard_WizardCompleted;
            wizard.IsDeviceSelect = false;
            ((Window)wizard).WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wizard.Owner = ViewModelHelper.GetOwnerWindow(this);

            wizard.ShowDialog(false);
            wizard.Completed -= Wizard_WizardCompleted;

            ResetSelections();
        }

        /// <summary>
        /// Handles wizard completion; an abort does nothing. With ReplaceContentOnly, the current
        /// stage item is replaced by the selected device: a screen mirror for the three mirroring
        /// connection types, a capture device otherwise. Without it, a full speech starts with the
        /// chosen device and camera. Errors are logged and shown as a load error.
        /// </summary>
        private async void Wizard_WizardCompleted(object sender, Dialogs.WizardBase.CompleteEventArgs e)
        {
            try
            {
                if (sender is IPitchWizard vm)
                {
                    // Detaches itself first, so a wizard raising Completed more than once runs
                    // this handler only once.
                    vm.Completed -= Wizard_WizardCompleted;
                    if (!e.WasAbort)
                    {
                        if (e.ReplaceContentOnly)
                        {
                            // Remove the current speech item before continuing.
                            await RemoveCurrentMediaItem();
                            var speech = new SpeechModel();
                            var selectedDevice = e.SelectedDevice;
                            var isScreenMirror = selectedDevice.ConnectionType == ScreenMirrorConnectionType.AirPlay
                                                 || selectedDevice.ConnectionType == ScreenMirrorConnectionType.Chromecast
                                                 || selectedDevice.ConnectionType == ScreenMirrorConnectionType.Miracast;

                            speech.MediaType = isScreenMirror ? SpeechMediaType.ScreenMirror : SpeechMediaType.AVcapture;
                            speech.ItemPath = e.SelectedDevice?.ConnectionName;
                            speech.Name = e.SelectedDevice?.ConnectionName;

                            // LoadMediaItem finds mirrors by ConnectionId and capture devices by
                            // ConnectionMoniker, so DeviceMoniker stores the matching value.
                            if (isScreenMirror)
                            {
                                speech.DeviceMoniker = e.SelectedDevice?.ConnectionId;
                            }
                            else
                            {
                                speech.DeviceMoniker = e.SelectedDevice?.ConnectionMoniker;
                            }

                            await IO.Workspace.Impersonate(async () =>
                            {
                                // Screen mirrors are loaded but not added to the recent list.
                                if (await LoadMediaItem(speech, true) && speech.MediaType != SpeechMediaType.ScreenMirror)
                                {
                                    UpdateRecentList(speech);
                                }

                            });
                            return;
                        }

                        StartSpeech(e.SelectedDevice, e.SelectedCamera);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex.Message, "Wizard_WizardCompleted");
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(ex.Message, LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError"), true);
            }
        }
        /// <summary>
        /// Works like ShowCameraSelection but in device-select mode and owned by the shell
        /// content's window; replaceContentOnly is passed through to the wizard.
        /// </summary>
        private void ShowDeviceSelection(bool replaceContentOnly)
        {
            var wizard = Locator.Current.GetService<IPitchWizard>();
            wizard.Completed += Wizard_WizardCompleted;
            wizard.IsDeviceSelect = true;
            var scvm = Locator.Current.GetService<IShellContentViewModel>();
            wizard.Owner = ViewModelHelper.GetOwnerWindow(scvm);
            wizard.ShowDialog(replaceContentOnly);
            wizard.Completed -= Wizard_WizardCompleted;

            ResetSelections();
        }
        /// <summary>
        /// Maps an extension to a speech file type. Documents and spreadsheets both count as
        /// Document, and anything not listed is NotSupported.
        /// </summary>
        private static SpeechFileType GetFileType(string filepath)
        {
            string ext = Path.GetExtension(filepath);
            if (ReactivSuite.DocumentFiles.Contains(ext))
            {
                return SpeechFileType.Document;
            }
            else if (ReactivSuite.ExcelFiles.Contains(ext))
            {
                return SpeechFileType.Document;
            }
            else if (ReactivSuite.ImageFiles.Contains(ext))
            {
                return SpeechFileType.Image;
            }
            else if (ReactivSuite.VideoFiles.Contains(ext))
            {
                return SpeechFileType.Video;
            }
            else if (ReactivSuite.WebFiles.Contains(ext))
            {
                return SpeechFileType.Weblink;
            }
            else
            {
                return SpeechFileType.NotSupported;
            }
        }

        /// <summary>
        /// Builds the stage item for speech on the UI thread and adds it to the stage. It returns
        /// false, after a message, when a file's thumbnail can't be created or a device is no
        /// longer listed. The shell busy queue holds scvm as its token during the load and releases
        /// it before each return. When justContent is false, the pitch camera is also started and
        /// the speech's background applied.
        /// </summary>
        private static Task<bool> LoadMediaItem(SpeechModel speech, bool justContent = true, bool workspaceEntry = false, Point? forcedPosition = null, double? forcedScale = null)
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                var scvm = Locator.Current.GetService<IShellContentViewModel>();
                var svm = scvm.StageViewModel;
                var settings = Locator.Current.GetService<PlayerSettings>();
                scvm.QueueIsBusy(scvm);

                MediaItemViewModel tempItem = null;

                switch (speech.MediaType)
                {
                    case SpeechMediaType.File:
                        string path = Path.GetFullPath(speech.ItemPath);
                        tempItem = FolderViewModel.CreateFileObject(path);
                        if (tempItem is ImageViewModel iw)
                        {
                            // Avoid dirty flags and extra saves by loading pitch images lazily.
                            iw.DirectLoad = false;
                        }

                        // A saved page or seek position triggers a prompt: Yes restores them, No
                        // starts from page 0 and time zero.
                        if (speech.CurrentPage > 0 || speech.CurrentSeekPosition != System.TimeSpan.Zero)
                        {
                            var msg = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("Workspace_RestorePITCHState"), NonTranslatedStrings.ReactivPITCH, StandardMessageBoxButton.YesNo, isModal: true);
                            await Task.Delay(0);

                            if (msg == StandardMessageBoxResult.Yes)
                            {
                                tempItem.CurrentPage = speech.CurrentPage;
                                tempItem.CurrentVideoTimeStamp = speech.CurrentSeekPosition;
                            }
                            else
                            {
                                tempItem.CurrentPage = 0;
                                tempItem.CurrentVideoTimeStamp = TimeSpan.Zero;
                            }
                        }

                        var cacheService = Locator.Current.GetService<IReactivCacheService>();
                        var wasFileMissing = false;
                        // A thumbnail must be made when its cache file is missing, or, for files
                        // IsOfficeFile accepts, when the backing file is missing.
                        var cacheMetaFile = ReactivSuite.GetThumbnailFilePath(path);
                        var thumbNailFileExists = await IO.File.ExistsAsync(cacheMetaFile);

                        if (thumbNailFileExists == false)
                        {
                            wasFileMissing = true;
                        }
                        else
                        {
                            if (ReactivSuite.IsOfficeFile(path))
                            {
                                var backingFilePath = ReactivSuite.GetBackingFilePath(path);
                                thumbNailFileExists = await IO.File.ExistsAsync(backingFilePath);
                                if (thumbNailFileExists == false)
                                {
                                    wasFileMissing = true;
                                }
                            }
                        }

                        if (wasFileMissing)
                        {
                            //Invoke Thumbnail functionality
                            var cacheFolder = ReactivSuite.GetCacheFolderPathEx(path);
                            await IO.Directory.CreateDirectoryAsync(cacheFolder);

                            var response = await cacheService.CreateThumbnailAsync(path, cacheMetaFile);

                            // A locked file gets an access message naming the path, and other
                            // failures get a generic one. The speech is then marked as having no
                            // thumbnail, and the load returns false.
                            if (response.Status != ReactivCacheStatus.Success)
                            {
                                var messageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();
                                if (response.Status == ReactivCacheStatus.Locked)
                                {
                                    await messageBoxService.ShowMessageBoxAsync(string.Format(NonTranslatedStrings.UnableToAccess, path), LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                                }
                                else
                                {
                                    await messageBoxService.ShowMessageBoxAsync(NonTranslatedStrings.ThumbnailCreationFailed, LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                                }
                                scvm.DeQueueIsBusy(scvm);
                                speech.ThumbnailPath = null;
                                speech.HasThumbnail = false;
                                speech.IsURL = ReactivSuite.IsUrlFile(speech.ItemPath);
                                return false;
                            }
                        }
                        // The thumbnail path is the cache name of the file's folder, plus the
                        // speech name and .png; HasThumbnail records whether that file exists.
                        speech.ThumbnailPath = speech.ItemPath != null ? Path.Combine(IO.Util.CreateCacheName(Path.GetDirectoryName(speech.ItemPath)), speech.Name) + ".png" : null;
                        speech.HasThumbnail = await IO.File.ExistsAsync(speech.ThumbnailPath);
                        break;
                    case SpeechMediaType.AVcapture:
                        {
                            var devicesViewmodel = AppInfo.Instance.CurrentLibraryVM.DeviceTab.WebcamCollection;
                            // The capture device must still be in the webcam list, matched by
                            // moniker; otherwise the load stops with an error message.
                            var camera = devicesViewmodel.FirstOrDefault(x => speech.DeviceMoniker == x.ConnectionMoniker);
                            if (camera == null)
                            {
                                var msg = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(string.Format(NonTranslatedStrings.UnableToAccess, LocalizationProviderHelper.GetLocalizedValue<string>("DEVICE")), LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                                scvm.DeQueueIsBusy(scvm);
                                return false;
                            }
                            var deviceCon = new WebcamConnectionViewModel(camera);
                            tempItem = deviceCon;
                            // Ink saving is turned off for device items.
                            DisableInkSave(tempItem);
                            var deviceId = AudioVideoDeviceService.BuildDeviceId(speech.DeviceMoniker);
                            speech.ThumbnailPath = VideoSnapshot.GetImagePath(deviceId);

                            speech.HasThumbnail = await IO.File.ExistsAsync(speech.ThumbnailPath);
                        }
                        break;
                    case SpeechMediaType.ScreenMirror:
                        {
                            var screenMirrorsViewModel = AppInfo.Instance.CurrentLibraryVM.DeviceTab.MirrorCollection;
                            BaseThumbnailViewModel screenMirror = null;
                            foreach (var item in screenMirrorsViewModel)
                            {
                                // Mirrors are matched by ConnectionId against the speech's
                                // DeviceMoniker.
                                if (speech.DeviceMoniker == item.ConnectionId)
                                {
                                    screenMirror = item;
                                    break;
                                }
                            }

                            if (screenMirror == null)
                            {
                                var msg = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(string.Format(NonTranslatedStrings.UnableToAccess, LocalizationProviderHelper.GetLocalizedValue<string>("DEVICE")), LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                                scvm.DeQueueIsBusy(scvm);
                                return false;
                            }

                            var mirrorCon = new ScreenMirrorConnectionViewModel((ScreenMirrorThumbnailViewModel)screenMirror);
                            settings = Locator.Current.GetService<PlayerSettings>();

                            // The start-muted setting is chosen per connection type; without
                            // settings the mirror starts unmuted.
                            var isMuted = false;
                            if (settings != null)
                            {
                                if (mirrorCon.ConnectionType == ScreenMirrorConnectionType.AirPlay)
                                {
                                    isMuted = settings.StartAirplayMuted;
                                }
                                else if (mirrorCon.ConnectionType == ScreenMirrorConnectionType.Miracast)
                                {
                                    isMuted = settings.StartMiracastMuted;
                                }
                                else if (mirrorCon.ConnectionType == ScreenMirrorConnectionType.Chromecast)
                                {
                                    isMuted = settings.StartChromecastMuted;
                                }
                            }

                            var screenMirrorService = Locator.Current.GetService<IScreenMirrorService>();
                            // A differing value is assigned to IsMuted. When it already matches,
                            // volume 0 or 1 is sent to the mirror service and announced on the bus
                            // instead.
                            if (mirrorCon.IsMuted != isMuted)
                            {
                                mirrorCon.IsMuted = isMuted;
                            }
                            else
                            {
                                var volumeLevel = isMuted ? 0 : 1;

                                screenMirrorService.SetVolume(mirrorCon.ConnectionId, mirrorCon.ConnectionType, volumeLevel);
                                MessageBus.Current.SendMessage(new ScreenMirrorVolumeEvent(mirrorCon.ConnectionId, mirrorCon.ConnectionType, volumeLevel));
                            }

                            tempItem = mirrorCon;

                            DisableInkSave(tempItem);

                        }
                        break;
                }

                // The temp project root folder is created if missing before the item joins the
                // stage.
                if (!IO.Directory.Exists(AppInfo.Instance.TempProjectRootFolder))
                {
                    await IO.Directory.CreateDirectoryAsync(AppInfo.Instance.TempProjectRootFolder);
                }

                tempItem.IsSpeechMode = true;
                tempItem.LoadedFromFile = true;
                if (forcedPosition.HasValue)
                {
                    tempItem.PositionX = forcedPosition.Value.X;
                    tempItem.PositionY = forcedPosition.Value.Y;
                }
                if (forcedScale.HasValue)
                {
                    tempItem.Scale = forcedScale.Value;
                }

                // Counts loads still pending before alignment: one for this item, and one more
                // when a pitch camera is added. Each size subscription decrements once, on its
                // first non-zero OriginalSize, and then disposes itself. AlignLoadedItems acts
                // only when the count reaches zero.
                int scatterItemLoadedDecrementCount = 1;

                // Once every tracked load has finished, holds the shell busy with its own token
                // and sends the alignment event twice, 250 ms apart. For a workspace entry it then
                // runs HandleWorkspaceEntry and sends the event a third time before releasing the
                // token. The item count sent is the stage items plus the shell items.
                async void AlignLoadedItems()
                {
                    if (scatterItemLoadedDecrementCount == 0)
                    {
                        var numItems = svm.Items.Count + scvm.Items.Count;
                        var alignmentType = settings.RecentSpeechAlignment;
                        var delayPitchStart = new object();
                        //Inform UI about the item we just added so that it can spark the AI Magic
                        if (justContent)
                        {
                            scvm.QueueIsBusy(delayPitchStart);
                        }
                        else
                        {
                            scvm.QueueIsBusy(delayPitchStart);
                        }
                        MessageBus.Current.SendMessage(new SpeechAlignEvent(alignmentType, numItems, true, workspaceEntry));

                        await Task.Delay(250);
                        MessageBus.Current.SendMessage(new SpeechAlignEvent(alignmentType, numItems, true, workspaceEntry));

                        await Task.Delay(250);
                        if (workspaceEntry)
                        {
                            await scvm.HandleWorkspaceEntry();
                            MessageBus.Current.SendMessage(new SpeechAlignEvent(alignmentType, numItems, true, workspaceEntry));
                        }

                        scvm.DeQueueIsBusy(delayPitchStart);
                    }
                }

                IDisposable tempDisp = null;
                // Skip(1) ignores the size present at subscription, so only a later measured size
                // counts.
                tempDisp = tempItem.WhenAnyValue(x => x.OriginalSize).Skip(1).Subscribe(x =>
                {
                    if (x.Width > 0 && x.Height > 0)
                    {
                        scatterItemLoadedDecrementCount -= 1;
                        tempDisp?.Dispose();
                        tempDisp = null;
                        AlignLoadedItems();
                    }
                });

                // Full speech starts add the pitch camera. The combo id is tried first, then the
                // camera moniker; with no match, no camera is added.
                if (!justContent)
                {
                    if (AppInfo.Instance.CurrentLibraryVM != null)
                    {
                        if (!string.IsNullOrEmpty(speech.CameraMoniker))
                        {
                            var cameraThumbnailViewModels = AppInfo.Instance.CurrentLibraryVM.ConferenceTab.WebcamCollection;
                            WebcamThumbnailViewModel camera = null;
                            if (!string.IsNullOrWhiteSpace(speech.ComboId))
                            {
                                camera = cameraThumbnailViewModels.FirstOrDefault(x => x.ConnectionId == speech.ComboId);
                            }

                            if (camera == null)
                            {
                                camera = cameraThumbnailViewModels.FirstOrDefault(x => speech.CameraMoniker == x.ConnectionMoniker);
                            }

                            if (camera != null)
                            {
                                var deviceCon = new WebcamConnectionViewModel(camera)
                                {
                                    IsSpeechMode = true,
                                    LoadedFromFile = true
                                };
                                await Locator.Current.GetService<PitchCameraBackgroundViewModel>().StartCommand.Execute(deviceCon);

                                // The camera adds a second pending load to the alignment count.
                                scatterItemLoadedDecrementCount += 1;

                                IDisposable tempCamDisp = null;
                                tempCamDisp = tempItem.WhenAnyValue(x => x.OriginalSize).Skip(1).Subscribe(x =>
                                {
                                    if (x.Width > 0 && x.Height > 0)
                                    {
                                        scatterItemLoadedDecrementCount -= 1;
                                        tempCamDisp?.Dispose();
                                        tempCamDisp = null;
                                        AlignLoadedItems();
                                    }
                                });

                                scvm.Items.Add(deviceCon);
                            }
                        }
                    }
                }

                speech.IsURL = ReactivSuite.IsUrlFile(speech.ItemPath);
                // IsURL, FileType and LastOpened are recomputed from the item path at each load.
                speech.FileType = GetFileType(speech.ItemPath);
                speech.LastOpened = DateTime.Now;

                svm.Items.Add(tempItem);

                // Full starts replace the stage background with the one saved on the speech and
                // rebuild its folder model.
                if (!justContent && !string.IsNullOrWhiteSpace(speech.BackgroundImage))
                {
                    svm.Background.Background = FolderViewModel.CreateFileObject(speech.BackgroundImage);
                    var item = svm;
                    item.PitchBackgroundFolderInfo = await BGFolderModel.CreateBGFolderModel(svm.Background.Background);
                }
                // Releases the load's busy token; the alignment token is held separately until
                // alignment finishes.
                scvm.DeQueueIsBusy(scvm);

                return true;
            });
        }

        private static void DisableInkSave(MediaItemViewModel item)
        {
            var annotation = item.AnnotationViewModel;
            if (annotation != null)
            {
                annotation.IsInkSaveSupported = false;
            }
        }

        /// <summary>
        /// Moves speech to the top of RecentSpeeches, removing an older entry with the same path,
        /// and trims the list to MAX_SPEECHES. It then copies the whole bound list into
        /// CurrentSettings before starting a save, so whatever RecentSpeeches holds at that moment
        /// is what gets saved.
        /// </summary>
        private void UpdateRecentList(SpeechModel speech)
        {
            var existingSpeech = RecentSpeeches.FirstOrDefault(x => x.ItemPath == speech.ItemPath);

            if (existingSpeech != null)
            {
                RecentSpeeches.Remove(existingSpeech);
            }

            RecentSpeeches.Insert(0, speech);
            helper.UpdateThumbnail(speech); //Originally called only for webcams thumbnail but ended up needing it for all

            while (RecentSpeeches.Count > MAX_SPEECHES)
            {
                RecentSpeeches.RemoveAt(MAX_SPEECHES);
            }

            CurrentSettings.RecentSpeeches.Clear();

            foreach (SpeechModel recentSpeech in RecentSpeeches)
            {
                CurrentSettings.RecentSpeeches.Add(recentSpeech);
            }

            CurrentSettings.SaveAsync();
        }

        /// <summary>
        /// Starts a full speech. The speech is the selected recent entry when its path equals
        /// SelectedFile; otherwise one built for the wizard's device (capture or screen mirror);
        /// otherwise a file speech from SelectedFile. Camera, background and public flag are then
        /// set. If the shell allows a speech, it loads as a workspace entry and ProcessSpeechSelect
        /// follows.
        /// </summary>
        private Task StartSpeech(
            BaseThumbnailViewModel device = null,
            IConfDeviceComboItem camera = null
        )
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                SpeechModel speech = new SpeechModel();
                var scvm = Locator.Current.GetService<IShellContentViewModel>();

                var mediaType = SpeechMediaType.File;
                var isDevice = false;

                // Reusing the selected entry keeps its saved page, seek position and other stored
                // details.
                if (SelectedRecentSpeech != null && SelectedRecentSpeech.ItemPath == SelectedFile)
                {
                    speech = SelectedRecentSpeech;
                }
                else if (device != null)
                {
                    isDevice = true;
                    var isScreenMirror = device.ConnectionType == ScreenMirrorConnectionType.AirPlay
                                         || device.ConnectionType == ScreenMirrorConnectionType.Chromecast
                                         || device.ConnectionType == ScreenMirrorConnectionType.Miracast;

                    if (!isScreenMirror)
                    {
                        var videoCaptureService = Locator.Current.GetService<IAudioVideoDeviceService>();
                        var deviceVideo = videoCaptureService.GetVideoDevice(device.ConnectionMoniker);

                        speech.MediaType = SpeechMediaType.AVcapture;
                        speech.ItemPath = device?.ConnectionName;
                        speech.Name = device?.ConnectionName;
                        speech.DeviceMoniker = device?.ConnectionMoniker;
                    }
                    else
                    {
                        speech.DeviceMoniker = device?.ConnectionId;
                        speech.MediaType = SpeechMediaType.ScreenMirror;
                    }
                }
                else //File or URL
                {
                    // Built from SelectedFile; the media type on this path is File.
                    speech.MediaType = mediaType;
                    speech.ItemPath = mediaType == SpeechMediaType.File ? SelectedFile : null;
                    speech.Name = isDevice
                        ? device?.ConnectionName
                        : Path.GetFileName(SelectedFile);
                    speech.DeviceMoniker = device?.ConnectionMoniker;
                }
                // A chosen camera is stored by combo id and moniker, and LoadMediaItem tries the
                // combo id first; without a camera both are cleared.
                if (camera != null)
                {
                    speech.ComboId = camera.Id;
                    speech.CameraMoniker = camera.Video.Moniker;
                }
                else
                {
                    speech.ComboId = null;
                    speech.CameraMoniker = null;
                }

                // The speech records the current background's path, or null when no background is
                // current.
                speech.BackgroundImage = this?.CurrentSelectedBackgroundImage?.ThumbnailPath;
                if (SpeechTabIndex == 0)
                {
                    speech.IsPublic = true;
                }

                await IO.Workspace.Impersonate(async () =>
                {
                    // When CheckIfMediaIsCurrent returns true, the thumbnail is deleted;
                    // LoadMediaItem recreates a thumbnail whose cache file is missing.
                    if (await ReactivSuite.CheckIfMediaIsCurrent(speech.ItemPath))
                    {
                        await ReactivSuite.DeleteThumbnail(speech.ItemPath);
                    }
                    if (speech.MediaType == SpeechMediaType.File)
                    {
                        if (!IO.File.Exists(speech.ItemPath))
                        {
                            await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SourceFileMissing"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Question, isModal: true);
                            return;
                        }
                    }
                    var svm = Locator.Current.GetService<IShellContentViewModel>();

                    // Nothing loads while the shell reports that a speech can't run.
                    if (svm.CanExecuteSpeech)
                    {
                        await LoadMediaItem(speech, justContent: false, workspaceEntry: true);
                        await svm.ProcessSpeechSelect();
                        // Screen mirrors are left out of the recent list here as well.
                        if (speech.MediaType != SpeechMediaType.ScreenMirror)
                        {
                            UpdateRecentList(speech);
                        }
                    }
                });
            });
        }

        #region Properties

        public ReactiveCommand<Unit, Unit> ClearRecentListCommand { get; private set; }

        public ReactiveCommand<string, Unit> SpeechAlignCommand { get; private set; }

        public ReactiveCommand<string, Unit> DragDropFileCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> SelectFileCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> SelectDeviceCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> SelectRecentSpeechCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> SelectBackgroundCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> ShowSettingsCommand { get; private set; }

        public ReactiveCommand<SpeechModel, Unit> DeleteRecentSpeech { get; private set; }

        public ReactiveCommand<Unit, Unit> AddURLCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> RefreshThumbnailsCommand { get; private set; }

        /// <summary>
        /// Exposes the freemium interaction so the view can register its handler.
        /// </summary>
        public Interaction<BackgroundImage, Unit> ShowBackgroundMediaFreemiumPopup => showBackgroundMediaFreemiumPopup;

        public ViewModelActivator Activator { get; } = new ViewModelActivator();
        /// <summary>
        /// Collects the commands, subscriptions and thumbnail helper created in the constructor.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public AppInfo AppInfo { get; } = AppInfo.Instance;
        /// <summary>
        /// Resolved once at construction; the alignment subscription and the private tab's sign-in
        /// check read it.
        /// </summary>
        public PlayerSettings PlayerSettings { get; private set; } = Locator.Current.GetService<PlayerSettings>();
        public LauncherMainMenuViewModel LauncherViewModel { get; private set; } = Locator.Current.GetService<LauncherMainMenuViewModel>();
        public bool BeginPresEnabled
        {
            get => _BeginPresEnabled;
            set { this.RaiseAndSetIfChanged(ref _BeginPresEnabled, value); }
        }

        public SpeechAlignType CurrentAlignmentSelection
        {
            get => _CurrentAlignmentSelection;
            set { this.RaiseAndSetIfChanged(ref _CurrentAlignmentSelection, value); }
        }

        /// <summary>
        /// Set in the constructor to a folder under the app cache and created there; user
        /// backgrounds are copied into it.
        /// </summary>
        public string BackgroundCacheFolder { get; init; }

        public bool PickFileSelected
        {
            get => _PickFile;
            set { this.RaiseAndSetIfChanged(ref _PickFile, value); }
        }

        public bool PickDeviceSelected
        {
            get => _PickDevice;
            set { this.RaiseAndSetIfChanged(ref _PickDevice, value); }
        }

        public bool PickURLSelected
        {
            get => _SelectURL;
            set { this.RaiseAndSetIfChanged(ref _SelectURL, value); }
        }

        public bool HasInternet
        {
            get => _HasInternet;
            private set
            {
                this.RaiseAndSetIfChanged(ref _HasInternet, value);
            }
        }

        public bool IsPrivateTab
        {
            get => _IsPrivateTab;
            private set
            {
                this.RaiseAndSetIfChanged(ref _IsPrivateTab, value);
            }
        }

        public bool IsSignInVisible
        {
            get => _IsSignInVisible;
            private set
            {
                this.RaiseAndSetIfChanged(ref _IsSignInVisible, value);
            }
        }
        public string PrivateTabName
        {
            get => _PrivateTabName;
            set { this.RaiseAndSetIfChanged(ref _PrivateTabName, value); }
        }

        public bool IsFreemiumBannerVisible
        {
            get => _IsFreemiumBannerVisible;
            set { this.RaiseAndSetIfChanged(ref _IsFreemiumBannerVisible, value); }
        }

        /// <summary>
        /// The bound list. It refers to either PublicRecentSpeeches or PrivateRecentSpeeches, as
        /// switched by SwitchTabs, so changes made through it land in that list.
        /// </summary>
        public ObservableCollection<SpeechModel> RecentSpeeches
        {
            get => _RecentSpeeches;
            set { this.RaiseAndSetIfChanged(ref _RecentSpeeches, value); }
        }
        ObservableCollection<SpeechModel> _RecentSpeeches = new ObservableCollection<SpeechModel>();

        public SpeechModel SelectedRecentSpeech
        {
            get => _SelectedRecentSpeech;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedRecentSpeech, value);
            }
        }
        public ObservableCollection<SpeechModel> PublicRecentSpeeches
        {
            get => _PublicRecentSpeeches;
            set
            {
                this.RaiseAndSetIfChanged(ref _PublicRecentSpeeches, value);
            }
        }
        ObservableCollection<SpeechModel> _PublicRecentSpeeches = new ObservableCollection<SpeechModel>();

        public SpeechModel PublicSelectedRecentSpeech
        {
            get => _PublicSelectedRecentSpeech;
            set
            {
                this.RaiseAndSetIfChanged(ref _PublicSelectedRecentSpeech, value);
            }
        }
        public ObservableCollection<SpeechModel> PrivateRecentSpeeches
        {
            get => _PrivateRecentSpeeches;
            set
            {
                this.RaiseAndSetIfChanged(ref _PrivateRecentSpeeches, value);
            }
        }
        ObservableCollection<SpeechModel> _PrivateRecentSpeeches = new ObservableCollection<SpeechModel>();

        public SpeechModel PrivateSelectedRecentSpeech
        {
            get => _PrivateSelectedRecentSpeech;
            set
            {
                this.RaiseAndSetIfChanged(ref _PrivateSelectedRecentSpeech, value);
            }
        }

        public object CurrentViewModel
        {
            get => _CurrentViewModel;
            set { this.RaiseAndSetIfChanged(ref _CurrentViewModel, value); }
        }

        public SpeechCameraSelectViewModel CameraSelectViewModel
        {
            get => _CameraSelectViewModel;
            set { this.RaiseAndSetIfChanged(ref _CameraSelectViewModel, value); }
        }
        SpeechCameraSelectViewModel _CameraSelectViewModel = Locator.Current.GetService<SpeechCameraSelectViewModel>();

        public SpeechDeviceSelectViewModel DeviceSelectViewModel
        {
            get => _DeviceSelectViewModel;
            set { this.RaiseAndSetIfChanged(ref _DeviceSelectViewModel, value); }
        }
        SpeechDeviceSelectViewModel _DeviceSelectViewModel = Locator.Current.GetService<SpeechDeviceSelectViewModel>();

        public SpeechDialogViewModel DialogViewModel
        {
            get => _DialogViewModel;
            set { this.RaiseAndSetIfChanged(ref _DialogViewModel, value); }
        }
        SpeechDialogViewModel _DialogViewModel = Locator.Current.GetService<SpeechDialogViewModel>();

        /// <summary>
        /// The sign-in subscription observes UserSignedIn through this property, so replacing the
        /// view model makes that observation follow the new instance.
        /// </summary>
        public MainMenuViewModel MainMenuViewModel
        {
            get => _MainMenuViewModel;
            set
            {
                this.RaiseAndSetIfChanged(ref _MainMenuViewModel, value);
            }
        }
        MainMenuViewModel _MainMenuViewModel = Locator.Current.GetService<MainMenuViewModel>();

        public ObservableCollection<BackgroundImage> UserBackgroundImages
        {
            get => _UserBackgroundImages;
            set { this.RaiseAndSetIfChanged(ref _UserBackgroundImages, value); }
        }
        ObservableCollection<BackgroundImage> _UserBackgroundImages = new ObservableCollection<BackgroundImage>();

        public ObservableCollection<BackgroundImage> DefaultBackgrounds
        {
            get => _BackgroundImages;
            set { this.RaiseAndSetIfChanged(ref _BackgroundImages, value); }
        }
        ObservableCollection<BackgroundImage> _BackgroundImages = new ObservableCollection<BackgroundImage>();

        public BackgroundImage SelectedUserBackgroundImage
        {
            get => _SelectedUserBackgroundImage;
            set { this.RaiseAndSetIfChanged(ref _SelectedUserBackgroundImage, value); }
        }

        public BackgroundImage SelectedDefaultBackgroundImage
        {
            get => _SelectedDefaultBackgroundImage;
            set { this.RaiseAndSetIfChanged(ref _SelectedDefaultBackgroundImage, value); }
        }

        public BackgroundImage CurrentSelectedBackgroundImage
        {
            get => _CurrentSelectedBackgroundImage;
            set { this.RaiseAndSetIfChanged(ref _CurrentSelectedBackgroundImage, value); }
        }

        public string SelectedFile
        {
            get => _SelectedFile;
            set { this.RaiseAndSetIfChanged(ref _SelectedFile, value); }
        }

        public int SpeechTabIndex
        {
            get => _SpeechTabIndex;
            set { this.RaiseAndSetIfChanged(ref _SpeechTabIndex, value); }
        }

        int _BackgroundIndex = -1;
        public int BackgroundIndex
        {
            get => _BackgroundIndex;
            set { this.RaiseAndSetIfChanged(ref _BackgroundIndex, value); }
        }

        string _AddNewText = "";
        public string AddNewText
        {
            get => _AddNewText;
            set { this.RaiseAndSetIfChanged(ref _AddNewText, value); }
        }

        /// <summary>
        /// Settings that UpdateRecentList, deletes and background choices write to: the public
        /// settings, or the private ones on the private tab while a user is signed in.
        /// </summary>
        public SpeechSettings CurrentSettings { get; private set; }

        /// <summary>
        /// Set from outside after the list scrolls; SelectRecentSpeechCommand consumes it and
        /// resets it.
        /// </summary>
        public bool RecentListWasScrolled { get; set; }

        /// <summary>
        /// Position of the last stage item removed by RemoveCurrentMediaItem; SwapFile places the
        /// next item there.
        /// </summary>
        private Point lastScatterItemPos;

        /// <summary>
        /// Finds the button that started AddURLCommand and records it with UiPlacement. The first
        /// choice is a visible element named EnterURLBtn that is bound to this view model. Failing
        /// that, any visible button bound here whose command is AddURLCommand is used, preferring
        /// one under the mouse. Any exception is swallowed and nothing is recorded.
        /// </summary>
        private void EnsurePitchThumbnailTriggerTracked()
        {
            UiPlacement.EnsureHooked();
            try
            {
                FrameworkElement btn = null;
                foreach (Window win in Application.Current.Windows)
                {
                    if (win == null) continue;
                    btn = win.FindVisualChildren<FrameworkElement>()
                             .FirstOrDefault(f => f != null && f.IsVisible && string.Equals(f.Name, "EnterURLBtn", StringComparison.Ordinal) && (f as System.Windows.Controls.Primitives.ButtonBase)?.DataContext == this);
                    if (btn != null) break;
                }
                if (btn == null)
                {
                    foreach (Window win in Application.Current.Windows)
                    {
                        if (win == null) continue;
                        foreach (var b in win.FindVisualChildren<System.Windows.Controls.Primitives.ButtonBase>())
                        {
                            // Keeps the latest match but stops searching at one under the mouse.
                            if (b != null && b.IsVisible && b.DataContext == this && ReferenceEquals(b.Command, AddURLCommand))
                            {
                                btn = b;
                                if (b.IsMouseOver) break;
                            }
                        }
                        if (btn != null && ((System.Windows.Controls.Primitives.ButtonBase)btn).IsMouseOver) break;
                    }
                }
                if (btn != null) UiPlacement.SetLastTrigger(btn);
            }
            catch { }
        }

        /// <summary>
        /// An entry in either background list. The add-new tile, bundled defaults and cached user
        /// images differ by constructor and BackgroundType.
        /// </summary>
        public class BackgroundImage : ReactiveObject
        {
            /// <summary>
            /// Add-new tile: no path and no preview, only an edit command.
            /// </summary>
            public BackgroundImage(Action<BackgroundImage> editCallback)
            {
                InitEditBGCallback(editCallback);
                ToggleOverlaysCommand = ReactiveCommand.Create(() => { ShowOverlays = !ShowOverlays; });
            }

            /// <summary>
            /// Default background: edit only, with a preview computed from the path.
            /// </summary>
            public BackgroundImage(Action<BackgroundImage> editCallback, string thumbnailPath)
            {
                ThumbnailPath = thumbnailPath;
                InitEditBGCallback(editCallback);
                SetPreviewPath();
                ToggleOverlaysCommand = ReactiveCommand.Create(() => { ShowOverlays = !ShowOverlays; });
            }

            /// <summary>
            /// User background: both edit and delete commands, with a preview computed from the
            /// path.
            /// </summary>
            public BackgroundImage(Action<BackgroundImage> editCallback, Action<BackgroundImage> deleteCallback, string thumbnailPath)
            {
                ThumbnailPath = thumbnailPath;
                InitEditBGCallback(editCallback);
                DeleteBGCallback(deleteCallback);
                SetPreviewPath();
                ToggleOverlaysCommand = ReactiveCommand.Create(() => { ShowOverlays = !ShowOverlays; });
            }

            /// <summary>
            /// The callback runs on the UI thread with this entry as its argument.
            /// </summary>
            void InitEditBGCallback(Action<BackgroundImage> editCallback)
            {
                EditBackgroundCommand = ReactiveCommand.CreateFromTask(async () =>
                {
                    await UIThreadHelper.RunAsync(() => editCallback(this));
                });
            }

            void DeleteBGCallback(Action<BackgroundImage> deleteCallback)
            {
                DeleteBackgroundCommand = ReactiveCommand.CreateFromTask(async () =>
                {
                    await UIThreadHelper.RunAsync(() => deleteCallback(this));
                });
            }

            /// <summary>
            /// The preview is the image's name plus _preview.png in the cache folder of the image's
            /// directory, when that file exists; otherwise it is the image itself. Example: abc.png
            /// with no cached abc_preview.png previews abc.png.
            /// </summary>
            public void SetPreviewPath()
            {
                var path = Path.Combine(ReactivSuite.GetCacheFolderPath(Path.GetDirectoryName(ThumbnailPath)), Path.GetFileNameWithoutExtension(ThumbnailPath) + "_preview.png");
                PreviewPath = "";
                if (System.IO.File.Exists(path))
                {
                    PreviewPath = path;
                }
                else
                {
                    PreviewPath = ThumbnailPath;
                }
            }

            public bool IsSelectable
            {
                get => _IsSelectable;
                set
                {
                    this.RaiseAndSetIfChanged(ref _IsSelectable, value);
                }
            }
            bool _IsSelectable = true;

            /// <summary>
            /// Defaults to File, the type of cached user backgrounds; RefreshUserBackgrounds only
            /// touches File entries.
            /// </summary>
            public SpeechBackgroundType BackgroundType { get; set; } = SpeechBackgroundType.File;
            public string ThumbnailPath
            {
                get => _ThumbnailPath;
                set
                {
                    this.RaiseAndSetIfChanged(ref _ThumbnailPath, value);
                }
            }


            string _ThumbnailPath;

            public string PreviewPath
            {
                get => _PreviewPath;
                set
                {
                    this.RaiseAndSetIfChanged(ref _PreviewPath, value);
                }
            }

            string _PreviewPath;

            /// <summary>
            /// Source path a user background was copied from before it went into the cache.
            /// </summary>
            public string OriginalPath
            {
                get => _OriginalPath;
                set
                {
                    this.RaiseAndSetIfChanged(ref _OriginalPath, value);
                }
            }

            string _OriginalPath;

            public bool ShowSlideOutMenu
            {
                get => _ShowSlideOutMenu;
                set
                {
                    this.RaiseAndSetIfChanged(ref _ShowSlideOutMenu, value);
                }
            }

            bool _ShowSlideOutMenu;

            public ReactiveCommand<Unit, Unit> EditBackgroundCommand { get; private set; }

            public ReactiveCommand<Unit, Unit> DeleteBackgroundCommand { get; private set; }

            public ReactiveCommand<Unit, Unit> ToggleOverlaysCommand { get; private set; }

            public bool IsBusy
            {
                get => _IsBusy;
                set
                {
                    this.RaiseAndSetIfChanged(ref _IsBusy, value);
                }
            }
            bool _IsBusy;

            public bool ShowOverlays
            {
                get => _ShowOverlays;
                set { this.RaiseAndSetIfChanged(ref _ShowOverlays, value); }
            }
            bool _ShowOverlays;

            /// <summary>
            /// Two backgrounds are equal only when both type and ThumbnailPath match. Remove,
            /// IndexOf and Contains on
            /// the background lists follow this rule.
            /// </summary>
            public override bool Equals(object obj)
            {
                // Entries match only when type and path both match; an object that is not a
                // BackgroundImage falls back to the base comparison.
                if (obj is BackgroundImage bg)
                {
                    if (bg.BackgroundType == BackgroundType)
                    {
                        if (BackgroundType == SpeechBackgroundType.Default)
                        {
                            return string.Equals(bg.ThumbnailPath, this.ThumbnailPath);
                        }
                        return bg.ThumbnailPath.Equals(this.ThumbnailPath);
                    }
                    else
                    {
                        return false;
                    }
                }

                return base.Equals(obj);
            }

            /// <summary>
            /// Hashes the path, so entries that Equals treats as equal hash alike; a null path
            /// falls back to the base hash.
            /// </summary>
            public override int GetHashCode()
            {
                if (ThumbnailPath != null)
                {
                    return ThumbnailPath.GetHashCode();
                }
                else
                {
                    return base.GetHashCode();
                }
            }

            /// <summary>
            /// Returns a label built from the path.
            /// </summary>
            public override string ToString()
            {
                return "ThumbnailPath=" + ThumbnailPath;
            }
        }
        #endregion
    }
}
