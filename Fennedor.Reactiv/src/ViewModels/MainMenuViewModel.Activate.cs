/*
 * Activate sets up the main menu view model's reactive wiring, and must run before the view
 * activates because it creates the Activator that WhenActivated registers against. It builds the
 * workspace sort options and binds commands that delegate to methods defined elsewhere in this
 * partial class. It subscribes to app-wide state: test SKU, USB, signed-in user, license, culture
 * and presentation events. Those subscriptions and most of the commands go into this.disposables.
 * On IWB SKUs it also starts the device insert and remove watchers and, on each activation,
 * reconciles the user's presenter flag with the cloud. The shell's busy state is released last.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Controls;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Scribble.Events;
using Fennedor.Reactiv.Resources.Services;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.Views;
using Fennedor.Reactiv.Views.Dialogs;
using Fennedor.Services.Tools;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels
{
	public partial class MainMenuViewModel : ReactiveObject, IActivatableViewModel, IDisposable
	{
		public async Task Activate()
		{
			// A fresh activator is created on every call, and the WhenActivated block near the end
			// attaches to this instance.
			this.Activator = new ViewModelActivator();

			//---Sorting options for Workspace---
			this.WorkspaceSortOptionList = new ObservableCollection<WorkspaceSortOption>()
			{
				new WorkspaceSortOption(Fennedor.Controls.SortOption.AlphabeticalAscending, ReactivIconKind.SortAlphabeticalAscending),
				new WorkspaceSortOption(Fennedor.Controls.SortOption.AlphabeticalDescending, ReactivIconKind.SortAlphabeticalDescending),
				new WorkspaceSortOption(Fennedor.Controls.SortOption.OldestToNewest, ReactivIconKind.SortUpArrowOrdered),
				new WorkspaceSortOption(Fennedor.Controls.SortOption.NewestToOldest, ReactivIconKind.SortDownArrowOrdered)
			};
			// If no entry matches the stored default, the first entry (AlphabeticalAscending) is
			// used. For example, a stored NewestToOldest selects the fourth entry.
			this.SelectedWorkspaceSortOption = this.WorkspaceSortOptionList.FirstOrDefault(x => x.SortOption == PlayerSettings.DefultSortOption) ?? this.WorkspaceSortOptionList[0];
			this.HelpVideoCommand_STAGE_SCRIBBLE_Lobby = ReactiveCommand.CreateFromTask(async () =>
			{
				// The help lookup and launch are run through UIThreadHelper so the help service is
				// called from the UI thread.
				await UIThreadHelper.RunAsync(async () =>
				{
					var tourDialogViewModel = Locator.Current.GetService<TourDialogViewModel>();
					var webHelpLaunchService = Locator.Current.GetService<WebHelpLaunchService>();// view help URLs online

					// Only Stage and Scribble have tutorial pages, so for any other current app
					// this command completes without doing anything.
					if (AppInfo.Instance.CurrentApp == AppID.Stage)
					{
						await webHelpLaunchService.ShowHelp(WebpageTutorialURLs.STAGE_Lobby);
					}
					else if (AppInfo.Instance.CurrentApp == AppID.Scribble)
					{
						await webHelpLaunchService.ShowHelp(WebpageTutorialURLs.SCRIBBLE_Lobby);
					}
				});
			});

			//---connect logic for sort option---
			this.SortAlphabeticalAscendingCommand = ReactiveCommand.CreateFromTask(async () => { await SortProject(Fennedor.Controls.SortOption.AlphabeticalAscending); });
			// Each sort command passes its own fixed SortOption to SortProject, so the four
			// commands differ only in that argument.
			this.SortAlphabeticalDescendingCommand = ReactiveCommand.CreateFromTask(async () => { await SortProject(Fennedor.Controls.SortOption.AlphabeticalDescending); });
			this.SortOldestToNewestCommand = ReactiveCommand.CreateFromTask(async () => { await SortProject(Fennedor.Controls.SortOption.OldestToNewest); });
			this.SortNewestToOldestCommand = ReactiveCommand.CreateFromTask(async () => { await SortProject(Fennedor.Controls.SortOption.NewestToOldest); });

			// When Suite is the root application, the launcher request is awaited before the
			// huddle switch is enabled. Every subscription below is therefore set up only after
			// that request finishes.
			if (AppInfo.Instance.RootApplication == AppID.Suite)
			{
				await menuService.RequestToSuiteLauncher(false, ApplicationMenuService.MENU_ANIM_DUR);
				this.EnableHuddleSwitch = true;
			}
			else
			{
				this.EnableHuddleSwitch = false;
			}

			// listen for test sku announcement
			AppInfo.Instance.WhenAnyValue(x => x.IsTestSku).ObserveOn(RxApp.MainThreadScheduler).Subscribe(TestSkuSubscribe).DisposeWith(this.disposables);

			// in Scribble watch for changes to allow Usb device to mount or disable the service
			if (AppInfo.Instance.IsIwbSku)
			{
				// WhenAnyValue emits the current value on subscription, so AllowUsbSubscribe and
				// IsUsbConnectedSubscribe each run once right away with the present state, then
				// again on each change.
				this.PlayerSettings.WhenAnyValue(x => x.AllowUsb).ObserveOn(RxApp.MainThreadScheduler).Subscribe(AllowUsbSubscribe).DisposeWith(this.disposables);
				this.WhenAnyValue(x => x.IsUsbConnected).ObserveOn(RxApp.MainThreadScheduler).Subscribe(IsUsbConnectedSubscribe).DisposeWith(this.disposables);
			}

			// Detect a change in user
			AppInfo.Instance.WhenAnyValue(x => x.SignedInUser).ObserveOn(RxApp.MainThreadScheduler).Subscribe(b =>
			{
				// This also runs immediately with the current user, which may be null, so
				// OnUserChanged must handle a signed-out state.
				OnUserChanged(b);
				if (b == null)
				{
					// sign out	
				}
				else
				{
					//Detect changes to the user
				}
			}).DisposeWith(this.disposables);
			// The current ProjectListIndex is applied on subscription, and each later index change
			// switches the active workspace tab.
			this.WhenAnyValue(x => x.ProjectListIndex).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => ChangeActiveWorkspaceTab(x)).DisposeWith(this.disposables);
			this.ShowSettingsCommand = ReactiveCommand.Create(() =>
			{
				MessageBus.Current.SendMessage(new ShowSettingsEvent(ShowSettingsState.Open));
			}).DisposeWith(this.disposables);

			// The typed overload makes the command parameter a string array, which is handed
			// unchanged to CreatePublicWorkspace.
			this.NewPublicPresentation = ReactiveCommand.CreateFromTask<string[]>(CreatePublicWorkspace).DisposeWith(this.disposables);

			this.AddExistingFolderCommand = ReactiveCommand.CreateFromTask(CreateWorkspaceFromFolderAsync).DisposeWith(this.disposables);

			this.NewUserPresentation = ReactiveCommand.CreateFromTask<string[]>(CreateUserWorkspace).DisposeWith(this.disposables);

			this.EditPresentation = ReactiveCommand.CreateFromTask<PresentationModel>(async (p) => { await this.OpenEditWorkspaceWizardAsync(p); }).DisposeWith(this.disposables);

			this.DeletePresentationCache = ReactiveCommand.CreateFromTask<PresentationModel>(async (p) => { await ResetPresentationThumbnailsAsync(p); }).DisposeWith(this.disposables);

			this.DeletePresentation = ReactiveCommand.CreateFromTask<PresentationModel>(async (p) => { await ConfirmDeletePresentationAsync(p); }).DisposeWith(this.disposables);

			this.CancelPresentationMenu = ReactiveCommand.CreateFromTask<PresentationModel>(async (p) => { await CancelPresentationMenuCommand(p); }).DisposeWith(this.disposables);

			this.OpenDialogCommand = ReactiveCommand.CreateFromTask(HandleOpenButton).DisposeWith(this.disposables);

			// In this overload p is the CancellationToken that ReactiveCommand supplies, so these
			// commands take no command parameter.
			this.USBMode = ReactiveCommand.CreateFromTask(async (p) => { await SetUsbModeDialog(); }).DisposeWith(this.disposables);

			this.GetMarketplacePresentationsCommand = ReactiveCommand.CreateFromTask(async (p) => { await TryToGetMarketplacePresentationsAsync(); }).DisposeWith(this.disposables);


			this.AddFile = ReactiveCommand.CreateFromTask<PresentationModel>(async (p) => { await CopyFileIntoWorkspaceAsync(p); }).DisposeWith(this.disposables);
			this.CloseEditDialog = ReactiveCommand.CreateFromTask(async (p) => { await ProcessCloseEditDialog(); }).DisposeWith(this.disposables);

			this.StartPresentation = ReactiveCommand.CreateFromTask<PresentationModel>(async (p) =>
			{
				await ProcessStartPresentation(p);
			}).DisposeWith(this.disposables);

			// Hold only sets the presentation's IsHeld flag and has no asynchronous work.
			this.Hold = ReactiveCommand.CreateFromTask<PresentationModel>(async (p) => { p.IsHeld = true; ; }).DisposeWith(this.disposables);

			var licensingService = Locator.Current.GetService<LicensingService>();
			// License validity is mirrored onto the app bar property on the main thread, starting
			// with its current value.
			licensingService.WhenAnyValue(x => x.IsLicenseValidSuite).ObserveOn(RxApp.MainThreadScheduler).Subscribe(b =>
			{
				this.AppBarIsLicenseValidSuide = b;
			}).DisposeWith(this.disposables);

			if (AppInfo.Instance.IsIwbSku)
			{
				insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
				// Each watcher gets its handler and query before Start, because
				// ManagementEventWatcher needs a query in order to start listening.
				insertWatcher.Query = insertQuery;
				insertWatcher.Start();
				removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
				removeWatcher.Query = removeQuery;
				removeWatcher.Start();
			}

			var browserService = Locator.Current.GetService<WebBrowserService>();

			// listen to localization provider
			LocalizationProviderHelper.Instance.CurrentCultureObservable.ObserveOn(RxApp.MainThreadScheduler).SubscribeOn(RxApp.MainThreadScheduler).Subscribe(c =>
			{
				// On a culture change, cached culture data is cleared before the tab titles are
				// rebuilt, so the titles pick up the new strings.
				c.ClearCachedData();
				SetTabTitles();
			}).DisposeWith(this.disposables);
			// The titles are set here directly, without relying on whether the culture observable
			// emits on subscription.
			SetTabTitles();

			// listen for events from scribble
			MessageBus.Current.Listen<PresentationEvent>().ObserveOn(RxApp.MainThreadScheduler).Subscribe(OnPresentationImported).DisposeWith(this.disposables);
			// This block runs each time the view activates. The disposables passed to
			// OnLoadingComplete are disposed on deactivation, whereas this.disposables lives for
			// the view model's lifetime.
			this.WhenActivated((CompositeDisposable disposables) =>
			{
				OnLoadingComplete(disposables);
				if (AppInfo.Instance.IsIwbSku)
				{
					string username;
					// The username is taken from Microsoft Graph only when logged in; otherwise
					// null is passed on to UpdateUserInCloud.
					if (MsGraphServices.Instance.LoggedIn == true)
					{
						username = MsGraphServices.Instance.UserPrinciplaName;
						this.MicrosoftLoginViewModel.SetupRenewAndTeamCategoriesIfNeeded();
					}
					else
					{
						username = null;
					}

					// Check the presenter state to see if we need to grab it from the cloud
					if (AppInfo.Instance.SignedInUser != null)
					{
						// The user's IsPresenter flag is brought in line with the menu option, and
						// a change is pushed to the cloud with the presenter cache rewritten. For
						// example, IsPresenter false with ScribblePresenter becomes true. Matching
						// combinations and any other menu option leave the user unchanged.
						if (AppInfo.Instance.SignedInUser.IsPresenter == false && this.ButtonMenuOption == ButtonMenuOption.ScribblePresenter)
						{
							AppInfo.Instance.SignedInUser.IsPresenter = true;
							SyncController.Instance.UpdateUserInCloud(username, rewritePresenterCache: true);
						}
						else if (AppInfo.Instance.SignedInUser.IsPresenter == true && this.ButtonMenuOption == ButtonMenuOption.ScribbleCollaborator)
						{
							AppInfo.Instance.SignedInUser.IsPresenter = false;
							SyncController.Instance.UpdateUserInCloud(username, rewritePresenterCache: true);
						}
					}
				}
			});

			// This is the final step, after every command and subscription exists, so the shell
			// stops treating this view model as busy only once setup is complete.
			this.shellContentVM.DeQueueIsBusy(this);
		}
	}
}
