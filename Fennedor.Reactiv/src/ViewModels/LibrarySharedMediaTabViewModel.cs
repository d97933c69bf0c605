/*
 * Lists shared media folders, and for some users their personal media folders too, as the
 * read-only root folders of a library tab. GetFolders picks which folder sets to load from the
 * product variant and the active user, and turns each configured path into a shared
 * FolderViewModel. The constructor wires reactive subscriptions: shared-media update messages
 * rebuild the roots, and the chosen sort option and the current culture feed a comparer held in
 * compareSubject. The help command either opens an add-shared-media dialog sized from saved
 * settings or moves the settings view to the shared media page.
 */
using DevExpress.Spreadsheet;
using DocumentFormat.OpenXml.Presentation;
using ReactiveUI;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Resources;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    public class LibrarySharedMediaTabViewModel : LibraryMediaTabViewModel
    {
        /// <summary>
        /// Resolved once when the object is built; its SharedMediaFolders list is the source of
        /// every shared root folder.
        /// </summary>
        private PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();


        public LibrarySharedMediaTabViewModel(LibraryViewModel lbvm)
            : base(lbvm, LibraryTabEnum.Media, MaterialDesignThemes.Wpf.PackIconKind.AccountMultipleOutline, "LibraryTab_SharedMedia")
        {


            ShowAddNew = true;
            IsReadonly = true;

            // Rebuilds the roots on each shared-media update, but only while a presentation is
            // open; CurrentFolders is replaced only at root level, so a user browsing inside a
            // subfolder stays where they are.
            MessageBus.Current.Listen<SharedMediaUpdateEvent>().ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(async x =>
                    {
                        if (AppInfo.Instance.CurrentPresentation != null)
                        {
                            RootFolders = await GetFolders();
                            if (IsInRootFolder)
                            {
                                CurrentFolders = RootFolders;
                            }
                        }
                    }).DisposeWith(disposables);


            // The enum value is used directly as an index, so this relies on SortingOptions being
            // ordered to match the SortOption values.
            CurrentSortModel = SortingOptions[Convert.ToInt32(CurrentSort)];

            // Seeded with the current sort and culture so that a comparer exists before the
            // CombineLatest below first emits.
            compareSubject = new BehaviorSubject<CompareMediaItems>(new CompareMediaItems(CurrentSort, LocalizationProviderHelper.Instance.CurrentCulture)).DisposeWith(disposables);

            // Root folders are not sortable, so sorting is switched on only inside a folder.
            this.WhenAnyValue(x => x.IsInRootFolder).ObserveOn(RxApp.MainThreadScheduler).Subscribe(
             (bool IsRoot) =>
             {
                 IsSortEnabled = !IsRoot;
             }).DisposeWith(disposables);

            // A sort picked in the UI flows through CurrentSort into the CombineLatest pipeline
            // below.
            this.WhenAnyValue(x => x.CurrentSortModel).Subscribe(x => 
            { 
                CurrentSort = x.SortBy;             
            }).DisposeWith(disposables);

            // After each change in item count, waits 500 ms and then re-sorts the open folder; at
            // root CurrentFolder may be null and nothing happens.
            this.WhenAnyValue(x => x.CurrentItems.Count).Subscribe(async x =>
            {
                await Task.Delay(500);
                CurrentFolder?.ReSortMediaItems(this);
            }).DisposeWith(disposables);

            // Emits only after folder, sort and culture have each produced a value; null folders
            // are dropped.
            Observable.CombineLatest(this.WhenAnyValue(x => x.CurrentFolder), this.WhenAnyValue(x => x.CurrentSort), LocalizationProviderHelper.Instance.CurrentCultureObservable, (FolderViewModel folder, SortOption sort, System.Globalization.CultureInfo culture) => new Tuple<FolderViewModel, SortOption, System.Globalization.CultureInfo>(folder, sort, culture))
                .Where(x => x.Item1 != null)
                .Subscribe(x =>
                {
                    var current = compareSubject.Value;

                    // A new comparer is pushed only when sort or culture differs from the current
                    // one, so a folder change alone does not resend the same comparer.
                    if ((x.Item2 != current.SortOption || x.Item3 != current.CultureInfo))
                    {                        
                        compareSubject.OnNext(new CompareMediaItems(x.Item2, x.Item3));
                    }
                }).DisposeWith(disposables);


            this.WhenActivated(waDisposables =>
               {
                   LibraryViewModel.ShowRefreshButton = true;

                   Disposable.Create(() =>
                   {

                   }).DisposeWith(waDisposables);
               });
            
        }


        /// <summary>
        /// Root folders are rebuilt and the breadcrumb cleared before the base load runs, so the
        /// new workspace starts at the refreshed root level.
        /// </summary>
        public override async Task LoadNewWorkspace(CompositeDisposable lastWorkspaceDisposable)
        {
            RootFolders = await GetFolders();
            Breadcrumb.Clear();
            await base.LoadNewWorkspace(lastWorkspaceDisposable);
        }

        protected override async Task ProcessHelpCommand()
        {
            await UIThreadHelper.RunAsync(async () =>
             {
                 // Non-IWB path: a guest user gets the saved shared-media dialog size, and any
                 // other user gets the private-media size.
                 if (!AppInfo.IsIwbSku)
                 {
                     var playerSettings = Locator.Current.GetService<PlayerSettings>();
                     double minWidth = 830;
                     double minHeight = 550;
                     double width = 830;
                     double height = 550;

                     var addMediaDialogSize = AppInfo.ActiveUser is GuestUser ? playerSettings.AddSharedMediaDialogSize : playerSettings.AddPrivateMediaDialogSize;

                     // A saved size is used only if both sides are positive, and is floored; for
                     // example 901.7 x 612.4 becomes 901 x 612, while 0 x 612 keeps the 830 x 550
                     // default.
                     if (addMediaDialogSize.Width > 0 && addMediaDialogSize.Height > 0)
                     {
                         width = Math.Floor(addMediaDialogSize.Width);
                         height = Math.Floor(addMediaDialogSize.Height);
                     }

                     var window = System.Windows.Application.Current.MainWindow;

                     // Without a main window, no dialog is shown.
                     if (window != null)
                     {
                         var suggestedSize = WindowHelper.GetSuggestedDialogSize(window, width, height, minWidth, minHeight);

                         await Locator.Current.GetService<IWindowHostService>().ShowDialogAsync<CustomMessageBoxResult>(new WindowHostSettings()
                         {
                             ShowMaxRestoreButton = false,
                             ShowMinButton = false,
                             ShowFullScreenButton = false,
                             Height = suggestedSize.Height,
                             Width = suggestedSize.Width,
                             MinWidth = minWidth,
                             MinHeight = minHeight,
                             EnableEnhancedTouch = false,                               
                             DefaultToCenter = false,                             
                         }, this, Locator.Current.GetService<AddSharedMediaDialogViewModel>());

                     }
                 }
                 else
                 {
                     // IWB path: both settings levels are pointed at the shared media page before
                     // the open event is sent, so the settings window opens on that page.
                     var settings = Locator.Current.GetService<SettingsViewModel>();
                     var system = Locator.Current.GetService<SystemSettingsViewModel>();

                     settings.CurrentSettingsView = system;
                     system.CurrentSettingsView = Locator.Current.GetService<SharedMediaSettingsViewModel>();
                     MessageBus.Current.SendMessage(new ShowSettingsEvent(ShowSettingsState.Open));

                 }

             });
        }

        protected override void UpdateCurrentFolder(FolderViewModel folder)
        {
            //Do nothing
        }


        /// <summary>
        /// On IWB, a NetworkUser gets personal plus shared folders and other users get shared only;
        /// elsewhere, a user with no MySettings gets shared only and everyone else gets both.
        /// </summary>
        private async Task<ReadOnlyObservableCollection<FolderViewModel>> GetFolders()
        {
            if (AppInfo.IsIwbSku)
            {
                if (AppInfo.ActiveUser is NetworkUser)
                {
                    return await AddAll();
                }
                else
                {
                    return await AddSharedOnly();
                }
            }


            if (AppInfo.ActiveUser.MySettings == null)
            {
                return await AddSharedOnly();
            }

            return await AddAll();
        }


        /// <summary>
        /// Keeps the configured order and skips any folder whose path does not exist.
        /// </summary>
        private async Task<ReadOnlyObservableCollection<FolderViewModel>> AddSharedOnly()
        {
            var folders = new ObservableCollection<FolderViewModel>();

            foreach (var item in playerSettings.SharedMediaFolders)
            {
                if (Fennedor.Helpers.IO.Directory.Exists(item.Path))
                    folders.Add(await GetFolder(item));
            }

            return new ReadOnlyObservableCollection<FolderViewModel>(folders);
        }

        //If this is a network connection then my media needs to be included
        private async Task<ReadOnlyObservableCollection<FolderViewModel>> AddAll()
        {
            // Personal folders come first and are skipped when their path is missing; shared
            // folders are added without an existence check, and those whose path cannot be set
            // come back marked invalid.
            var folders = new ObservableCollection<FolderViewModel>();

            foreach (var item in AppInfo.ActiveUser.MySettings.MyMediaFolders)
            {
                if (Fennedor.Helpers.IO.Directory.Exists(item.Path))
                    folders.Add(await GetFolder(item));
            }

            foreach (var item in playerSettings.SharedMediaFolders)
            {
                var folder = await GetFolder(item);
                if (folder != null)
                    folders.Add(folder);
            }

            return new ReadOnlyObservableCollection<FolderViewModel>(folders);

        }

        /// <summary>
        /// Always returns a shared folder. If setting the path or alias throws, the name falls back
        /// to the last path segment with any trailing backslash removed (for example
        /// "C:\Media\Clips" gives "Clips"), and the folder is flagged invalid.
        /// </summary>
        private async Task<FolderViewModel> GetFolder(BaseFSModel model)
        {
            var folder = new FolderViewModel { IsSharedItem = true };

            try
            {
                folder.SetAbsolutePath(model.Path);

                folder.DisplayName = model.Alias;
            }

            catch
            {
                var name = System.IO.Path.GetFileName(model.Path);
                folder.Name = name.EndsWith("\\") ? name.Substring(0, name.Length - 1) : name;
                folder.IsInvalidFolder = true;
            }         

            return folder;
        }

        

    }



}
