/*
 * Drives the dialog wizard that creates or edits a workspace across up to three pages: folder
 * details, a thumbnail image and a background image. The three page view models come from the
 * Splat locator. UpdateState is a small state machine keyed on currentState and a Setup, Forward
 * or Backward step, reached from the two navigation buttons and three radio-button commands. Each
 * Setup swaps CurrentView, the window title, the buttons and the section highlights. Init must run
 * first, because it creates WorkspaceData and shows the folder page; non-Stage apps finish after
 * the thumbnail page, while Stage goes on to the background page and CollectOutputData later
 * copies every page's input into WorkspaceData.
 */
using Splat;
using ReactiveUI;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Fennedor.Reactiv.Models;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Fennedor.Helpers;
using System.Windows;
using Fennedor.Services;
using Fennedor.Controls;
using Fennedor.Reactiv.ViewModels.Dialogs.WizardBase;

namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    public class AddEditWorkspaceWizardViewModel : WizardNavigationBase
    {
        /// <summary>
        /// These first-visit flags gate the one-time RefreshData and RefreshPath calls, both in
        /// UpdateState and in CollectOutputData, so a page is seeded from the folder page only
        /// until the user has opened it.
        /// </summary>
        bool pickFolderPathVisited = false;
        bool pickThumbnailImageVisited = false;
        bool pickBackgroundImageVisited = false;
        /// <summary>
        /// State names a wizard page; Substate tells UpdateState whether to build that page (Setup)
        /// or to leave it through the next (Forward) or back (Backward) button.
        /// </summary>
        private enum State { PickWorkspaceFolder, PickThumbnailImage, PickBGImage }
        private enum Substate { Setup, Forward, Backward }
        /// <summary>
        /// This is the page the next and back buttons act on. Every path into UpdateState from a
        /// command or a transition assigns it first, so a page reached by a radio button is the one
        /// the buttons then move from.
        /// </summary>
        private State currentState = State.PickWorkspaceFolder;

        private AppID _AppContext;
        public AppID AppContext
        {
            get => _AppContext;
            set => this.RaiseAndSetIfChanged(ref _AppContext, value);
        }


        /// <summary>
        /// WorkspaceData holds the dialog's result and is null until Init runs. The folder page's
        /// Forward step writes into it without a null check, so Init must be called before the user
        /// can press next.
        /// </summary>
        public AddEditServiceData WorkspaceData { get; private set; }        
        public MainMenuViewModel.WorkspaceEditMode EditExistingMode { get; private set; }

        /// <summary>
        /// The section-selected flags set the highlighting. The thumbnail page selects both the
        /// folder and thumbnail sections, while the background page selects only its own.
        /// </summary>
        bool _FolderPathSectionSelected = false;
        public bool FolderPathSectionSelected
        {
            get => _FolderPathSectionSelected;
            set => this.RaiseAndSetIfChanged(ref _FolderPathSectionSelected, value);
        }
        bool _BackgroundImageSectionSelected = false;
        public bool BackgroundImageSectionSelected
        {
            get => _BackgroundImageSectionSelected;
            set => this.RaiseAndSetIfChanged(ref _BackgroundImageSectionSelected, value);
        }

        bool _ThumbnailImageSectionSelected = false;
        public bool ThumbnailImageSectionSelected
        {
            get => _ThumbnailImageSectionSelected;
            set => this.RaiseAndSetIfChanged(ref _ThumbnailImageSectionSelected, value);
        }

        /// <summary>
        /// Only the folder radio button starts enabled. The other two are enabled by Init in edit
        /// mode, or when their page is first shown.
        /// </summary>
        private bool _PickFolderRadioBtnEnabled = true;
        public bool PickFolderRadioBtnEnabled
        {
            get => _PickFolderRadioBtnEnabled;
            set => this.RaiseAndSetIfChanged(ref _PickFolderRadioBtnEnabled, value);
        }

        private bool _PickBackgroundImageRadioBtnEnabled = false;
        public bool PickBackgroundImageRadioBtnEnabled
        {
            get => _PickBackgroundImageRadioBtnEnabled;
            set => this.RaiseAndSetIfChanged(ref _PickBackgroundImageRadioBtnEnabled, value);
        }
        private bool _PickThumbnailImageRadioBtnEnabled = false;
        public bool PickThumbnailImageRadioBtnEnabled
        {
            get => _PickThumbnailImageRadioBtnEnabled;
            set => this.RaiseAndSetIfChanged(ref _PickThumbnailImageRadioBtnEnabled, value);
        }

        private PickBackgroundImageViewModel _PickBackgroundImageViewModel = null;
        public PickBackgroundImageViewModel PickBackgroundImageViewModel
        {
            get => _PickBackgroundImageViewModel;
            set => this.RaiseAndSetIfChanged(ref _PickBackgroundImageViewModel, value);
        }
        
        private PickFolderImageViewModel _PickFolderImageViewModel = null;
        public PickFolderImageViewModel PickFolderImageViewModel
        {
            get => _PickFolderImageViewModel;
            set => this.RaiseAndSetIfChanged(ref _PickFolderImageViewModel, value);
        }

        private PickFolderViewModel _PickFolderViewModel = null;
        public PickFolderViewModel PickFolderViewModel
        {
            get => _PickFolderViewModel;
            set => this.RaiseAndSetIfChanged(ref _PickFolderViewModel, value);
        }

        public ReactiveCommand<Unit, Unit> PickFolderRadioBtnCommand { get; }
        public ReactiveCommand<Unit, Unit> PickThumbRadioBtnCommand { get; }
        public ReactiveCommand<Unit, Unit> PickBackgroundRadioBtnCommand { get; }

        /// <summary>
        /// Any of the three page view models resolved here may be null, so every later use checks
        /// for null. The background page's Init runs here, while the folder page is initialized
        /// later in Init.
        /// </summary>
        public AddEditWorkspaceWizardViewModel()
        {
            WindowIsBusy = true;
            PickFolderViewModel = Locator.Current.GetService<PickFolderViewModel>();
            PickFolderImageViewModel = Locator.Current.GetService<PickFolderImageViewModel>();
            PickBackgroundImageViewModel = Locator.Current.GetService<PickBackgroundImageViewModel>();
            PickBackgroundImageViewModel?.Init();           

            // The folder section starts selected and the folder page counts as visited, matching
            // the page that Init shows.
            FolderPathSectionSelected = true;
            ThumbnailImageSectionSelected = false;
            BackgroundImageSectionSelected = false;
            PickFolderRadioBtnEnabled = true;

            if (PickFolderImageViewModel != null)
            {
                // The thumbnail and background pages start with SectionComplete already true; the
                // folder page's flag is left to that page.
                PickFolderImageViewModel.SectionComplete = true;
            }
            if (PickBackgroundImageViewModel != null)
            {
                PickBackgroundImageViewModel.SectionComplete = true;
            }
            pickFolderPathVisited = true;
            pickThumbnailImageVisited = false;
            pickBackgroundImageVisited = false;


            // Back and next both act on whatever page currentState names. UpdateState returns a
            // Task that these commands do not await, so a long step such as RefreshPath can finish
            // after the command has returned.
            Btn1Command = ReactiveCommand.Create(() => { UpdateState(currentState, Substate.Backward); }).DisposeWith(disposables);
            Btn2Command = ReactiveCommand.Create(() => { UpdateState(currentState, Substate.Forward); }).DisposeWith(disposables);

            // Each radio button first moves currentState to its own page, so that next and back
            // continue from there, and then builds that page.
            PickFolderRadioBtnCommand = ReactiveCommand.Create(() =>
            {
                currentState = State.PickWorkspaceFolder;
                UpdateState(State.PickWorkspaceFolder, Substate.Setup);              
            }).DisposeWith(disposables);

            PickThumbRadioBtnCommand = ReactiveCommand.Create(() =>
            {
                currentState = State.PickThumbnailImage;
                UpdateState(State.PickThumbnailImage, Substate.Setup);                
            }).DisposeWith(disposables);

            PickBackgroundRadioBtnCommand = ReactiveCommand.Create(() =>
            {                
                currentState = State.PickBGImage;
                UpdateState(State.PickBGImage, Substate.Setup);                
            }).DisposeWith(disposables);

        }

        public void Init(AppID appContext, MainMenuViewModel.WorkspaceEditMode editMode, string workspacePath, string description, string folderImagePath, string backgroundImagePath, string title = null)
        {
            EditExistingMode = editMode;
            // In edit mode every page can be reached at once and the wizard is marked complete
            // immediately. SetWizardCompleted is async void, so its optional prompt and settings
            // save run on without Init waiting for them.
            if (EditExistingMode == MainMenuViewModel.WorkspaceEditMode.EditExitingWorkspace)
            {
                PickThumbnailImageRadioBtnEnabled = true;
                PickBackgroundImageRadioBtnEnabled = true;
                SetWizardCompleted();
            }
            else
            {
                PickThumbnailImageRadioBtnEnabled = false;
                PickBackgroundImageRadioBtnEnabled = false;
            }

            // PickFolderViewModel receives the mode, path, description and title. The thumbnail
            // and background pages get the folder page's values only on their first visit or in
            // CollectOutputData.
            PickFolderViewModel?.Init(appContext, EditExistingMode, workspacePath, description, title);            
            this.AppContext = appContext;
            // The result is seeded with the paths passed in. CollectOutputData later replaces the
            // title, description and paths with what the pages hold, and keeps this
            // FolderImagePath only when no custom thumbnail was chosen.
            WorkspaceData = new AddEditServiceData()
            {
                FolderImagePath = folderImagePath,
                WorkspaceBackgroundPath = backgroundImagePath,
                WorkspacePath = workspacePath
            };

            // The wizard always starts on the folder page, even when editing.
            currentState = State.PickWorkspaceFolder;
            UpdateState(currentState, Substate.Setup);
        }

        /// <summary>
        /// When a branding image is set without a background, a Yes/No prompt defaults to No.
        /// Unless the user answers No, folder settings are then saved before the base class marks completion.
        /// </summary>
        protected async override void SetWizardCompleted()
        {
            // Only a branding image with no background asks for confirmation; every other
            // combination goes straight to saving.
            if(PickBackgroundImageViewModel != null && PickBackgroundImageViewModel.HasBrandingImage && !PickBackgroundImageViewModel.HasBackground)
            {
                // prompt user to confirm they want to proceed
                var result = await Locator.Current.GetService<IStandardMessageBoxService>()?.ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("Branding_Image_Warning"),
                LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Question, StandardMessageBoxResult.No, true);
                // Any answer but Yes, including the default No, returns before the save and before
                // base.SetWizardCompleted, so the wizard is not marked complete.
                if (result != StandardMessageBoxResult.Yes)
                {
                    return;
                }
            }
            
            // save paths
            if (PickFolderViewModel != null)
            {
                // The folder settings are awaited before the base class is told, so completion is
                // reported only after the save has finished.
                await PickFolderViewModel.SaveSettings();
            }

            base.SetWizardCompleted();
        }

        /// <summary>
        /// Gathers every page's input into WorkspaceData. It does nothing unless Init has run and
        /// all three page view models were resolved.
        /// </summary>
        public Task CollectOutputData()
        {
            if (WorkspaceData == null || PickFolderViewModel == null || PickBackgroundImageViewModel==null || PickFolderImageViewModel==null)
            {
                return Task.CompletedTask;
            }
            // The mapping runs inside UIThreadHelper.RunAsync, and the caller receives the task it
            // returns.
            return UIThreadHelper.RunAsync(async () =>
            {               
                // update the data of the following pages if the user has not gone to the page yet
                if (PickFolderViewModel != null && !string.IsNullOrWhiteSpace(PickFolderViewModel.WorkspaceFullPath) && !string.IsNullOrWhiteSpace(PickFolderViewModel.WorkspaceLabel))
                {
                    // A page the user never opened was never refreshed from the folder page, so it
                    // is refreshed here just as its Setup step would do; pages already visited
                    // keep what they hold.
                    if (!pickThumbnailImageVisited && PickFolderImageViewModel!=null)
                    {
                        PickFolderImageViewModel.RefreshData(PickFolderViewModel.WorkspaceFullPath, PickFolderViewModel.WorkspaceLabel, PickFolderViewModel.WorkspaceDescription);
                    }

                    if (!pickBackgroundImageVisited && PickBackgroundImageViewModel != null)
                    {
                        await PickBackgroundImageViewModel.RefreshPath(PickFolderViewModel.WorkspaceFullPath);
                    }
                }
                // map user input in the workspace data. User input may not be in order that the HasCompleted flags are processed so must store all user input from a given slide in 'WorkspaceData'
                if (WorkspaceData.WorkspaceFolderDataModel == null && PickBackgroundImageViewModel!=null)
                {
                    WorkspaceData.WorkspaceFolderDataModel = new WorkspaceFolderDataModel()
                    {
                        BrandingImagePath = PickBackgroundImageViewModel.BrandingImagePath,
                        BrandingImageHeight = PickBackgroundImageViewModel.BrandingImageHeight,
                        BrandingImageWidth = PickBackgroundImageViewModel.BrandingImageWidth,
                        BrandingImagePosX = PickBackgroundImageViewModel.BrandingImageX,
                        BrandingImagePosY = PickBackgroundImageViewModel.BrandingImageY,
                        BackgroundBrightness = PickBackgroundImageViewModel.Brightness,
                        BackgroundBlur = PickBackgroundImageViewModel.Blur
                    };
                }

                // The title, description and paths are mapped only when both the full path and the
                // label are non-blank. Otherwise WorkspaceData keeps what Init or the folder
                // page's Forward step stored, and WizardCompleted is not copied.
                if(PickFolderViewModel!=null && !string.IsNullOrWhiteSpace(PickFolderViewModel.WorkspaceFullPath) && !string.IsNullOrWhiteSpace(PickFolderViewModel.WorkspaceLabel))
                {
                    WorkspaceData.Title = PickFolderViewModel.WorkspaceLabel;   // map user text for the title field
                    WorkspaceData.Description = PickFolderViewModel.WorkspaceDescription ?? string.Empty;       // map user text for the description field
                    WorkspaceData.WorkspacePath = PickFolderViewModel.WorkspaceFullPath;            // map user text for the URL field

                    if (PickBackgroundImageViewModel != null)
                    {
                        // A null background path is stored as an empty string.
                        WorkspaceData.WorkspaceBackgroundPath = PickBackgroundImageViewModel.BackgroundPath ?? string.Empty;            // map URL of background image chosen by the user
                    }
                    // The thumbnail is taken only when it is set and differs from the app's
                    // default preview image path. The Equals comparison is exact and
                    // case-sensitive, so the same path in other letter case counts as a custom
                    // image.
                    if (PickFolderImageViewModel!=null && !string.IsNullOrWhiteSpace(PickFolderImageViewModel.UserSelectedThumbnailImage)
                    && !AppInfo.Instance.DefaultWorkspacePreviewImagePath.Equals(PickFolderImageViewModel.UserSelectedThumbnailImage))
                    {
                        WorkspaceData.FolderImagePath = PickFolderImageViewModel.UserSelectedThumbnailImage;          // map path of thumbnail image chosen by the user
                    }
                    WorkspaceData.WizardCompleted = WizardCompleted;
                }
            });            
        }


        /// <summary>
        /// Removes every invalid file-name and path character from filename and joins the result
        /// under parentPath; for example, parent "C:\Work" and filename "Q1/Q2" give
        /// "C:\Work\Q1Q2". If no characters are left, Path.Combine returns parentPath unchanged,
        /// and a null filename throws NullReferenceException at the first Replace.
        /// </summary>
        public static string BuildFullWorkspacePath(string parentPath, string filename)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                filename = filename.Replace(c.ToString(), "");
            }

            foreach (var c in Path.GetInvalidPathChars())
            {
                filename = filename.Replace(c.ToString(), "");
            }

            return Path.Combine(parentPath, filename);
        }


        /// <summary>
        /// Setup builds a page. Forward and Backward update currentState and recurse into the
        /// neighbouring page's Setup, or finish the wizard from the last page, and every Setup sets
        /// WindowIsBusy at its start and clears it at its end.
        /// </summary>
        private async Task UpdateState(State state, Substate substate = Substate.Setup)
        {
            switch (state)
            {
                case State.PickWorkspaceFolder:
                    switch (substate)
                    {
                        case Substate.Forward:
                            // update label, description and URL and other fields used later in the workflow
                            if (PickFolderViewModel != null)
                            {
                                // Copies the folder page's values as the user leaves it. Unlike
                                // CollectOutputData, no blank check is made here, and a null
                                // description stays null.
                                WorkspaceData.Title = PickFolderViewModel.WorkspaceLabel;   // map user text for the title field
                                WorkspaceData.Description = PickFolderViewModel.WorkspaceDescription;       // map user text for the description field
                                WorkspaceData.WorkspacePath = PickFolderViewModel.WorkspaceFullPath;            // map user text for the URL field
                            }

                            currentState = State.PickThumbnailImage;
                            await UpdateState(State.PickThumbnailImage, Substate.Setup);
                            break;
                        case Substate.Backward:
                            // There is no previous window in the workflow
                            break;
                        case Substate.Setup:
                            WindowIsBusy = true;
                            // Stage gets workspace titles and other apps get whiteboard titles.
                            // "New" wording is used only for NewWorkspace.
                            if(AppContext == AppID.Stage)
                            {
                                if(EditExistingMode != MainMenuViewModel.WorkspaceEditMode.NewWorkspace)
                                {
                                    WindowTitle = LocalizationProviderHelper.GetLocalizedValue<string>("Workspace").ToUpper();

                                } else
                                {
                                    WindowTitle = LocalizationProviderHelper.GetLocalizedValue<string>("NewWorkspace").ToUpper();

                                }
                            } else
                            {
                                if (EditExistingMode != MainMenuViewModel.WorkspaceEditMode.NewWorkspace)
                                {
                                    WindowTitle = LocalizationProviderHelper.GetLocalizedValue<string>("Whiteboard").ToUpper();

                                }
                                else
                                {
                                    WindowTitle = LocalizationProviderHelper.GetLocalizedValue<string>("CreateNewWhiteboard").ToUpper();

                                }
                            }                           

                            // Disposes whatever sectionCompleteDisp holds from the page shown
                            // before. ResetCompletedDisposable is then given the new page before
                            // it becomes CurrentView, and each Setup keeps this order.
                            sectionCompleteDisp?.Dispose();
                            
                            // The first page hides the back button because its Backward step does
                            // nothing.
                            ShowBtn1 = false;
                            ShowBtn2 = true;
                            Btn1Content = new WindowNavBtn(ReactivIconKind.LeftArrow);
                            Btn2Content = new WindowNavBtn(ReactivIconKind.RightArrow);

                            ResetCompletedDisposable(PickFolderViewModel);                            
                            CurrentView = PickFolderViewModel;
                            FolderPathSectionSelected = true;
                            BackgroundImageSectionSelected = false;
                            ThumbnailImageSectionSelected = false;
                            PickFolderRadioBtnEnabled = true;
                            pickFolderPathVisited = true;
                            // In NewWorkspace mode NextEnabled is left untouched here.
                            if (EditExistingMode != MainMenuViewModel.WorkspaceEditMode.NewWorkspace)
                            {
                                NextEnabled = true;
                            }
                            WindowIsBusy = false;
                            break;
                        default:
                            break;
                    }
                    break;
                case State.PickThumbnailImage:
                    switch (substate)
                    {
                        case Substate.Setup:
                            WindowIsBusy = true;
                            // The thumbnail radio button is disabled while the page is being built
                            // and enabled again at the end of Setup.
                            PickThumbnailImageRadioBtnEnabled = false;                        
                            {                            
                                if (AppContext == AppID.Stage)
                                {
                                    WindowTitle = LocalizationProviderHelper.GetLocalizedValue<string>("SelectWorkspaceFolderImage").ToUpper();
                                } else
                                {
                                    WindowTitle = LocalizationProviderHelper.GetLocalizedValue<string>("SelectWhiteboardFolderImage").ToUpper();
                                }

                                sectionCompleteDisp?.Dispose();
                                
                                ShowBtn1 = true;
                                ShowBtn2 = true;
                                Btn1Content = new WindowNavBtn(ReactivIconKind.LeftArrow);
                                Btn2Content = new WindowNavBtn(ReactivIconKind.RightArrow);
                                // The right arrow set just above is replaced for each app.
                                // Non-Stage apps end on this page, so their next button shows
                                // Create and its Forward step completes the wizard.
                                if(AppContext == AppID.Stage)
                                {
                                    Btn2Content = new WindowNavBtn(ReactivIconKind.RightArrow);
                                } else
                                {
                                    Btn2Content = new WindowNavBtn(ReactivIconKind.Create);
                                }
                              
                                // The refresh from the folder page's current path, label and
                                // description happens on the first visit only; returning later
                                // leaves the page as it was.
                                if (!pickThumbnailImageVisited && PickFolderImageViewModel!=null && PickFolderViewModel!=null)
                                {
                                    PickFolderImageViewModel.RefreshData(PickFolderViewModel.WorkspaceFullPath, PickFolderViewModel.WorkspaceLabel, PickFolderViewModel.WorkspaceDescription);
                                    pickThumbnailImageVisited = true;
                                }

                                // Both the folder and thumbnail sections are highlighted on this
                                // page.
                                FolderPathSectionSelected = true;
                                ThumbnailImageSectionSelected = true;
                                BackgroundImageSectionSelected = false;
                                PickThumbnailImageRadioBtnEnabled = true;
                                       
                                ResetCompletedDisposable(PickFolderImageViewModel);                                
                                CurrentView = PickFolderImageViewModel;
                                // Next is enabled at once only for Stage in modes other than
                                // NewWorkspace.
                                if (EditExistingMode != MainMenuViewModel.WorkspaceEditMode.NewWorkspace)
                                {
                                    if (AppContext == AppID.Stage)
                                    {
                                        NextEnabled = true;
                                    }
                                }
                                PickThumbnailImageRadioBtnEnabled = true;
                            }
                            WindowIsBusy = false;
                            break;
                        case Substate.Forward:
                            // Stage continues to the background page. Other apps complete here,
                            // without awaiting SetWizardCompleted.
                            if (AppContext == AppID.Stage)
                            {
                                currentState = State.PickBGImage;
                                await UpdateState(State.PickBGImage);
                            } else
                            {
                                SetWizardCompleted();
                            }                            
                            break;
                        case Substate.Backward:
                            currentState = State.PickWorkspaceFolder;
                            await UpdateState(State.PickWorkspaceFolder);
                            break;
                        default:
                            break;
                    }
                    break;
                case State.PickBGImage:
                    switch (substate)
                    {
                        case Substate.Setup:
                            WindowIsBusy = true;
                            PickBackgroundImageRadioBtnEnabled = true;                            
                            {
                                WindowTitle = LocalizationProviderHelper.GetLocalizedValue<string>("SelectWorkspaceBackgroundImage").ToUpper();

                                sectionCompleteDisp?.Dispose();
                                                               
                                ShowBtn1 = true;

                                Btn1Content = new WindowNavBtn(ReactivIconKind.LeftArrow);
                                // In edit mode the next button is disabled, and ShowBtn2 and
                                // Btn2Content stay as the previous page set them. In the two
                                // new-workspace modes the button is shown as Create.
                                if (EditExistingMode == MainMenuViewModel.WorkspaceEditMode.EditExitingWorkspace)
                                {
                                    NextEnabled = false;
                                }
                                else if(EditExistingMode == MainMenuViewModel.WorkspaceEditMode.NewWorkspaceFromFolder || EditExistingMode == MainMenuViewModel.WorkspaceEditMode.NewWorkspace)
                                {
                                    ShowBtn2 = true;
                                    Btn2Content = new WindowNavBtn(ReactivIconKind.Create);
                                }                                
                                FolderPathSectionSelected = false;
                                BackgroundImageSectionSelected = true;
                                ThumbnailImageSectionSelected = false;

                                // This is awaited on the first visit only, so the background page
                                // reflects the folder path chosen at that moment; a later change
                                // of folder is not passed on here again.
                                if (!pickBackgroundImageVisited && PickBackgroundImageViewModel!=null && PickFolderViewModel!=null)
                                {
                                    await PickBackgroundImageViewModel.RefreshPath(PickFolderViewModel.WorkspaceFullPath);
                                    pickBackgroundImageVisited = true;
                                }
                                ResetCompletedDisposable(PickBackgroundImageViewModel);                                
                                CurrentView = PickBackgroundImageViewModel;
                                PickBackgroundImageRadioBtnEnabled = true;

                            }
                            WindowIsBusy = false;
                            break;
                        case Substate.Forward:
                            // The background page is the last page for Stage, so next completes
                            // the wizard.
                            SetWizardCompleted();
                            break;
                        case Substate.Backward:
                            // Go to previous window
                            currentState = State.PickThumbnailImage;
                            await UpdateState(State.PickThumbnailImage);

                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Disposes the base class first, then each page view model, and then clears the
        /// properties, which raises change notifications for them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            PickFolderViewModel?.Dispose();
            PickFolderImageViewModel?.Dispose();
            PickBackgroundImageViewModel?.Dispose();
            PickFolderViewModel = null;
            PickFolderImageViewModel = null;
            PickBackgroundImageViewModel = null;
        }
    }
}
