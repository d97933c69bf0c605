/*
 * Reacts to sign-in changes and workspace tab switches for the main menu view model. OnUserChanged
 * sets the sign-in flags from the user's type and, for guest and signed-in users, binds that
 * user's workspace list to a sorted UI collection. The collection re-sorts when an item's
 * last-opened date or title changes, or when the selected sort option changes.
 * ChangeActiveWorkspaceTab clears the current presentation selections, swaps the active user and
 * tab on the shared AppInfo instance, and tells the speech menu which tab is shown. The remaining
 * command handlers each await a single helper of the class.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using Splat;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.ViewModels.Speech;

namespace Fennedor.Reactiv.ViewModels
{
    public partial class MainMenuViewModel: ReactiveObject, IActivatableViewModel, IDisposable
    {
		#region User Changes

		/// <summary>
		/// Because this is async void, callers cannot await it, and an exception thrown after the
		/// first await is not returned to the caller.
		/// </summary>
		private async void OnUserChanged(BaseUser user)
		{
			SetTabTitles();

			// A null user means no one is signed in, so all three flags are cleared and no list is
			// bound.
			if (user == null)
			{
				UserSignedIn = false;
				SignedIntoNetwork = false;
				SignedIntoMicrosoft = false;
				return;
			}

			if (user is GuestUser)
			{
				// A guest's workspaces are loaded and bound only while PublicPresentations is
				// still null.
				if (PublicPresentations == null)
				{
					InitializeWorkspaceList(user);
					await InitializeWorkspaces();

					// This binds AppInfo.Instance.ActiveUser's list, not the user parameter.
					// ObserveOn moves collection updates to the UI thread, and DisposeWith ties
					// the subscription's lifetime to disposables.
					AppInfo.Instance.ActiveUser.WorkspaceList.Connect()
						.AutoRefresh(x => x.LastOpenedDate)
						.AutoRefresh(x => x.Title)
						.Sort((IObservable<IComparer<PresentationModel>>)this.WhenAnyValue(x => x.SelectedWorkspaceSortOption), SortOptions.None, null, 50)
						.ObserveOn(RxApp.MainThreadScheduler)
						.Bind(out publicWorkspaceUIList, 25)
						.Subscribe()
						.DisposeWith(disposables);

					// Bind assigns the field directly, so this notification tells views to read
					// the new collection.
					this.RaisePropertyChanged("PublicWorkspaceUIList");
				}

				UserSignedIn = false;
			}
			else if (user is ISignedInUser)
			{
				UserSignedIn = true;

				// A CloudUser's workspace list is not initialized here. Other signed-in users get
				// their list initialized before it is bound below.
				if (user is CloudUser)
				{
					SignedIntoNetwork = false;
					SignedIntoMicrosoft = true;
				}
				else
				{
					InitializeWorkspaceList(user);
					SignedIntoNetwork = true;
					SignedIntoMicrosoft = false;
					await InitializeWorkspaces();
				}

				// Each signed-in change adds another subscription to disposables.
				user.WorkspaceList.Connect()
					.AutoRefresh(x => x.LastOpenedDate)
					.AutoRefresh(x => x.Title)
					.Sort((IObservable<IComparer<PresentationModel>>)this.WhenAnyValue(x => x.SelectedWorkspaceSortOption), SortOptions.None, null, 50)
					.ObserveOn(RxApp.MainThreadScheduler)
					.Bind(out privateWorkspaceUIList, 25)
					.Subscribe()
					.DisposeWith(disposables);

				this.RaisePropertyChanged("PrivateWorkspaceUIList");
			}
		}

		#endregion User Changes

		#region Commands and Actions

		/// <summary>
		/// Index 0 selects Public, 2 selects Private and 4 selects Marketplace. Any other value
		/// only clears the selections, stops folder monitoring and refreshes the root drives.
		/// </summary>
		private async void ChangeActiveWorkspaceTab(int projectListIndex)
		{
			this.CurrentPresentation = null;
			this.CurrentSignedInUserPresentation = null;
			this.CurrentMarketplacePresentation = null;

			// The application data folder is watched only while the Marketplace tab is active.
			if (projectListIndex != 4)
			{
				FolderWatcher.StopMonitoring(AppInfo.Instance.ApplicationDataPath);
			}

			#region WorkspaceTabEnum.Public
			if (projectListIndex == 0)
			{
				AppInfo.Instance.CurrentWorkspaceTab = WorkspaceTabEnum.Public;
				AppInfo.Instance.ActiveUser = AppInfo.Instance.SignedInUsers[UserTypeEnum.Guest];
				AppInfo.Instance.IsInUserProject = false;
				Locator.Current.GetService<SpeechMenuViewModel>().SetSpeechTab(SpeechTabEnum.Public);
			}
			#endregion WorkspaceTabEnum.Public
			#region WorkspaceTabEnum.Private
			else if (projectListIndex == 2)
			{
				AppInfo.Instance.ActiveUser = AppInfo.Instance.SignedInUser;
				AppInfo.Instance.CurrentWorkspaceTab = WorkspaceTabEnum.Private;
				// This is true only when the signed-in user implements ISignedInUser.
				AppInfo.Instance.IsInUserProject = AppInfo.Instance.SignedInUser is ISignedInUser;
				Locator.Current.GetService<SpeechMenuViewModel>().SetSpeechTab(SpeechTabEnum.Private);
			}
			#endregion WorkspaceTabEnum.Private
			#region WorkspaceTabEnum.Marketplace
			else if (projectListIndex == 4)
			{
				IShellContentViewModel busyService = Locator.Current.GetService<IShellContentViewModel>();
				// The busy state is queued with this view model as its key and is dequeued once
				// the marketplace fetch has finished and the watcher has started.
				busyService.QueueIsBusy(this, string.Empty, 0.5);

				AppInfo.Instance.CurrentWorkspaceTab = WorkspaceTabEnum.Marketplace;
				AppInfo.Instance.ActiveUser = AppInfo.Instance.SignedInUsers[UserTypeEnum.Guest];
				AppInfo.Instance.IsInUserProject = false;

				await TryToGetMarketplacePresentationsAsync();

				FolderWatcher.StartMonitoring(AppInfo.Instance.ApplicationDataPath, () =>
				{
					RxApp.MainThreadScheduler.Schedule(async () =>
					{
						try
						{
						}
						catch (Exception ex)
						{

						}
					});
				});
				busyService.DeQueueIsBusy(this);
				busyService = null;
			}
			#endregion WorkspaceTabEnum.Marketplace

			// This runs for every index, including ones that match no tab.
			AppInfo.Instance.CurrentRootDrives = Workspace.RootDrives;
		}

		private async Task NewPublicPresentationAsync(string[] files)
		{
			// Creates the workspace on the public tab; NewUserPresentationAsync uses the private tab.
			await CreatePublicWorkspace(files);
		}

		private async Task NewUserPresentationAsync(string[] files)
		{
			await CreateUserWorkspace(files);
		}

		private async Task EditPresentationAsync(PresentationModel pres)
		{
			await OpenEditWorkspaceWizardAsync(pres);
		}

		private async Task DeletePresentationCacheAsync(PresentationModel pres)
		{
			await ResetPresentationThumbnailsAsync(pres);
		}

		private async Task DeletePresentationAsync(PresentationModel pres)
		{
			await ProcessDeletePresentation(pres);
		}

		private async Task CancelPresentationMenuAsync(PresentationModel pres)
		{
			await CancelPresentationMenuCommand(pres);
		}

		/// <summary>
		/// Returns the dialog helper's result unchanged.
		/// </summary>
		private async Task<bool> ShowOpenDialogAsync()
		{
			return await ProcessOpenDialog();
		}

		private async Task RunUSBModeAsync()
		{
			await SetUsbModeDialog();
		}

		/// <summary>
		/// This is the same fetch that switching to the Marketplace tab performs.
		/// </summary>
		private async Task GetMarketplacePresentationsAsync()
		{
			await TryToGetMarketplacePresentationsAsync();
		}

		private async Task AddFileAsync(PresentationModel pres)
		{
			await CopyFileIntoWorkspaceAsync(pres);
		}

		#endregion Commands and Actions
	}
}
