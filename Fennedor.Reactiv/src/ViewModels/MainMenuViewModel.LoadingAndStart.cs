using DynamicData;
using Newtonsoft.Json;
using QRCoder;
using ReactiveUI;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Services;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Resources.Services;
using Fennedor.Reactiv.Scribble.Events;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Views;
using Fennedor.Reactiv.Models.Settings;              

namespace Fennedor.Reactiv.ViewModels
{
    public partial class MainMenuViewModel : ReactiveObject, IActivatableViewModel, IDisposable
    {
        #region Methods

        /// <summary>
        /// Event fires after a file is imported via sync
        /// </summary>
        /// <param name="e"></param>
        private async void OnPresentationImported(PresentationEvent e)
        {
            //If this is an added event 
            if (e.Mode == AddEditMode.Add)
            {
                // Guest users get imported presentations in the public list and signed-in users in
                // the private list. Any mode other than Add reloads all workspaces.
                if (mainMenuModel.AppInfo.ActiveUser is GuestUser)                
                    mainMenuModel.PublicPresentations.Add(e.Presentation);
                else
                {
                    mainMenuModel.PrivatePresentations.Add(e.Presentation);
                }
            }
            else
                await mainMenuModel.InitializeWorkspaces();
        }

        /// <summary>
        /// Invoked when the SelectLauncherView tells us to start Scribble
        /// </summary>
        /// <param name="button"></param>
        private async void StartScribble(LauncherMenuBtnViewModel button)
        {
            // CurrentApp is set before the launcher request, so the AppID subscription sees the
            // new app first.
            AppInfo.Instance.CurrentApp = AppID.Scribble;
            mainMenuModel.IsStage = false;

            await mainMenuModel.menuService.RequestToSuiteLauncher(false, ApplicationMenuService.MENU_ANIM_DUR);
            // The button is re-enabled only after the launcher request finishes and a further
            // one-second pause, which stops repeat clicks during the switch.
            await Task.Delay(TimeSpan.FromSeconds(1));
            button.Enabled = true;
        }

        /// <summary>
        /// Invoked when the SelectLauncherView tells us to start the Stage
        /// </summary>
        /// <param name="button"></param>
        private async void StartStage(LauncherMenuBtnViewModel button)
        {
            AppInfo.Instance.CurrentApp = AppID.Stage;
            mainMenuModel.IsStage = true;

            await mainMenuModel.menuService.RequestToSuiteLauncher(false, ApplicationMenuService.MENU_ANIM_DUR);
            await Task.Delay(TimeSpan.FromSeconds(1));
            button.Enabled = true;
        }

        /// <summary>
        /// Invoked when the app loading is complete
        /// </summary>
        /// <param name="wadisposables"></param>
        private async void OnLoadingComplete(CompositeDisposable wadisposables)
        {
            if (AppInfo.Instance.ZohoPlanCancelled)
                mainMenuModel.ShowLicenseValid = false;

            shellContentVM.IsBusyProgressText = NonTranslatedStrings.LoadingLobby;
            // mainMenuModel is the busy key here, and both branches below must dequeue with that
            // same key.
            shellContentVM.QueueIsBusy(mainMenuModel, null, 0.5);

            //Now we're done so clear the current presentation
            mainMenuModel.CurrentPresentation = null;
            // All three current presentation references are cleared, so the lobby starts with
            // nothing selected.
            mainMenuModel.CurrentSignedInUserPresentation = null;
            mainMenuModel.CurrentMarketplacePresentation = null;

            //clear the library workspace if it is loaded as all the workspaces will have changed
            Locator.Current.GetService<LibraryViewModel>()?.UnloadWorkspace();

            browserService.ClearBrowserHistory();
            if (browserService.BrowserShowing)
                browserService.StopBrowser();

            // In the debug branch below, this path is set again before the project starts.
            AppInfo.Instance.ActivePresentationPath = null;

            //close the menu too in case it is open
            mainMenuModel.MenuIsOpen = false;

            //handle menu events
            mainMenuModel.LauncherMenu.HuddleMenuButtonViewModel.Selected.Subscribe(x => x.Enabled = true).DisposeWith(wadisposables);
            // These subscriptions end when wadisposables is disposed, and each completed load adds
            // its own set.
            mainMenuModel.LauncherMenu.ScribbleMenuButtonViewModel.Selected.Subscribe(x => StartScribble(x)).DisposeWith(wadisposables);
            mainMenuModel.LauncherMenu.StageMenuButtonViewModel.Selected.Subscribe(x => StartStage(x)).DisposeWith(wadisposables);
            // Observed on the main thread because the handler reacts to app switches started from
            // StartScribble and StartStage.
            AppInfo.Instance.WhenAnyValue(x => x.CurrentApp).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => CurrentAppChanged(x)).DisposeWith(wadisposables);

            if(mainMenuModel.MarketplacePresentations == null)
            {
                // Created only when null, so an existing collection keeps its items across
                // reloads.
                mainMenuModel.MarketplacePresentations = new ObservableCollection<MarketplaceSample>();
            }

            //Hardcode for debugging
            if (AppInfo.Instance.StartInDebugProject)
            {
                //Update the project path used for edit mode windows
                AppInfo.Instance.ActivePresentationPath = Path.Combine(Environment.CurrentDirectory, "Content");

                //Start project
                await mainMenuModel.StartPresentation.Execute(await Presentation.LoadFromFile(AppInfo.Instance.DebugProjectPath, false, false));

                //Reset
                AppInfo.Instance.StartInDebugProject = false;
            }

            //Clear the busy text
            shellContentVM.IsBusyProgressText = string.Empty;

            if (!mainMenuModel.Initialized)
            {
                shellContentVM.DeQueueIsBusy(mainMenuModel);
                // Initialized is set only on the first completed load; later loads just dequeue.
                mainMenuModel.Initialized = true;
            }
            else
            {
                shellContentVM.DeQueueIsBusy(mainMenuModel);
            }

            Disposable.Create(() => 
            {
            }).DisposeWith(wadisposables);

        }

        /// <summary>
        /// Shows the busy indicator of the presentation
        /// </summary>
        /// <param name="pres"></param>
        private void ShowPresentationBusy(PresentationModel pres)
        {
            pres.ShowBusy = true;
        }

        /// <summary>
        /// Hides the busy indicator of the presentation
        /// </summary>
        /// <param name="pres"></param>
        private async Task HidePresentationBusy(PresentationModel pres)
        {
            pres.ShowBusy = false;
            await Task.Delay(0);
        }

        /// <summary>
        /// Recurse and delete app cache folders, either during startup or when the user signs out
        /// </summary>
        /// <param name="presentation"></param>
        private async Task<bool> DeleteCacheFolders(PresentationModel presentation)
        {
            // A presentation with no root paths returns false here, before index 0 is read below.
            if (presentation.RootProjectPaths.Count == 0)
                return false;

            // Deletion runs on the thread pool so a deep recursive walk does not block the UI
            // thread. Any exception becomes false, so callers only get a success flag and nothing
            // is rethrown. Only the first root path is cleaned.
            return await Task.Run(async () =>
            {
                //Delete recursive
                try
                {
                    await FileHelper.FindAndDeleteCacheFolders(presentation.RootProjectPaths[0]);
                    return true;
                }
                catch (Exception)
                {
                    //not approachable by user or anything the should worry
                    return false;
                }
            });
        }

        /// <summary>
        /// Opens the workspace wizard to edit the given presentation
        /// </summary>
        /// <param name="pres"></param>
        private async Task OpenEditWorkspaceWizardAsync(PresentationModel? pres)
        {
            //Cancel the presentation menu
            if (pres != null)
            {
                // The presentation menu is closed before the wizard opens. A null presentation
                // returns here without doing anything.
                await CancelPresentationMenu.Execute(pres);
            }
            else
                return;

            // An empty root path list or a blank or whitespace first root path skips the wizard.
            if (pres.RootProjectPaths.Count > 0 && !string.IsNullOrWhiteSpace(pres.RootProjectPaths[0]))
            {
                await OpenAddEditWorkspaceWizard(pres.RootProjectPaths[0], WorkspaceEditMode.EditExitingWorkspace, pres.Description, pres.Title);
            }
        }

        /// <summary>
        /// Starts the presentation while showing the busy indicator
        /// </summary>
        /// <param name="pres"></param>
        private async Task ProcessStartPresentation(PresentationModel pres)
        {
            var shellContent = Locator.Current.GetService<IShellContentViewModel>();
            shellContent.IsBusyProgressText = NonTranslatedStrings.LoadingPresentation;
            // A new token per call keeps overlapping starts from clearing each other's busy entry.
            var busyToken = new BusyToken<string>("MainMenuViewModel");
            shellContent.QueueIsBusy(busyToken, null, 0.5);

            try
            {
                await mainMenuModel.SetupPresentation(pres);
            }
            catch (System.Threading.Tasks.TaskCanceledException ex)
            {
                // TaskCanceledException derives from Exception, so it must be caught first. A
                // cancelled load is logged and shown as a dialog instead of being rethrown. Any
                // other exception is logged and rethrown.
                LogHost.Default.Error(ex.Message, "Init");                    
                await ShowPresentationNotLoadedDialog();                    
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex.Message, "Init");
                throw;
            }
            finally
            {
                // Dequeued in finally with the same token instance, so the busy indicator clears
                // whether the start succeeds, is cancelled or throws.
                shellContent.DeQueueIsBusy(busyToken);
            }
        }

        private async Task ProcessHold(PresentationModel presentationModel)
        {
            await mainMenuModel.Hold.Execute(presentationModel);
        }

        private async Task ProcessCancelEditDialog()
        {
            await mainMenuModel.ProcessCloseEditDialog();
        }

        #endregion Methods
    }
}
