/*
 * Holds the state that a file-browsing panel binds to: the items of the folder being shown, the
 * selected items, the item whose context menu is open, and the flags and texts for messages.
 * UpdatePanel loads a folder's items after ResetSelection has cleared the selection and menu
 * state. ClearErrors resets the message state. Every settable property raises a ReactiveUI change
 * notification, so bound views refresh. The file explorer service is resolved only on the first
 * read of FileExplorer.
 */
using DynamicData;
using DynamicData.Binding;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using ReactiveUI;
using System.Reactive.Linq;
using Splat;
using Fennedor.Interfaces;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    public class FileExplorerPanelViewModel : ReactiveObject, IActivatableViewModel, IDisposable
    {
        public ViewModelActivator Activator { get; } = new ViewModelActivator();
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Resolved through the Splat locator only when FileExplorer is first read, so building
        /// this view model does not need the service to be registered yet.
        /// </summary>
        private readonly Lazy<IFileExplorerService> lazyFileExplorer = new Lazy<IFileExplorerService>(() => Locator.Current.GetService<IFileExplorerService>());
        /// <summary>
        /// One shared empty list that ResetSelection assigns to SelectedItems. Because it is always
        /// the same instance, a second reset raises no change notification.
        /// </summary>
        public readonly List<BaseFSModel> BlankList = new List<BaseFSModel>();

        public PlayerSettings PlayerSettings { get; set; } = Locator.Current.GetService<PlayerSettings>();

        public FileExplorerPanelViewModel()
        {
            // Registers a cleanup action with an empty body, which is disposed when the view
            // deactivates.
            this.WhenActivated(waDisposable =>
            {
                Disposable.Create(() =>
                {
                }).DisposeWith(waDisposable);
            });
        }

        #region Fields

        private ObservableCollection<BaseFSModel> _ItemList = new ObservableCollection<BaseFSModel>();
        private List<BaseFSModel> _SelectedItems = new List<BaseFSModel>();
        private string _EmptyRootFoldersMessage;

        #endregion

        public event EventHandler SelectAll;

        #region Public Method

        /// <summary>
        /// ResetSelection runs first so nothing selected in the previous folder carries over.
        /// ItemList then refers to the folder's own Items collection rather than a copy, and
        /// CurrentFolder is set back to null.
        /// </summary>
        internal void UpdatePanel(BaseFSModel selectedFolder)
        {
            ResetSelection();
            ItemList = selectedFolder.Items;
            CurrentFolder = null;
        }

        /// <summary>
        /// Clears MenuRequested on the item whose menu is open before dropping the reference. When
        /// no menu is open, only the null assignment and the selection reset take effect.
        /// </summary>
        public void ResetSelection()
        {
            if (MenuOpenedFolder != null)
            {
                MenuOpenedFolder.MenuRequested = false;
            }
            MenuOpenedFolder = null;
            SelectedItems = BlankList;
        }

        /// <summary>
        /// Turns off both message flags and nulls both texts. Each change raises a notification
        /// only if the value actually differs.
        /// </summary>
        public void ClearErrors()
        {
            ShowIsRootMessage = false;
            EmptyFolderMessage = null;
            ShowForbiddenMessage = false;
            ErrorMessage = null;
        }

        /// <summary>
        /// Raises SelectAll with a null sender and null arguments, so handlers cannot use either.
        /// </summary>
        public void RaiseSelectAllEvent()
        {
            SelectAll?.Invoke(null, null);
        }
        #endregion

        #region Properties
        /// <summary>
        /// The `as` cast yields null when the registered service is not a
        /// FileExplorerDialogViewModel.
        /// </summary>
        public FileExplorerDialogViewModel FileExplorer => lazyFileExplorer.Value as FileExplorerDialogViewModel;

        public string EmptyRootFoldersMessage { get => _EmptyRootFoldersMessage; set => this.RaiseAndSetIfChanged(ref _EmptyRootFoldersMessage, value); }
        public ObservableCollection<BaseFSModel> ItemList { get => _ItemList; set => this.RaiseAndSetIfChanged(ref _ItemList, value); }
        public BaseFSModel CurrentFolder { get => _CurrentFolder; set => this.RaiseAndSetIfChanged(ref _CurrentFolder, value); }
        public List<BaseFSModel> SelectedItems { get => _SelectedItems; set => this.RaiseAndSetIfChanged(ref _SelectedItems, value); }
        /// <summary>
        /// The setter is internal, so only code in this assembly can change the selection mode.
        /// </summary>
        public FileSelectionEnum SelectionMode { get => _SelectionMode; internal set => this.RaiseAndSetIfChanged(ref _SelectionMode, value); }

        private BaseFSModel _CurrentFolder;
        private FileSelectionEnum _SelectionMode;
        private BaseFSModel _MenuOpenedFolder;
        private bool _ShowIsRootMessage;
        private string _EmptyFolderMessage;
        private bool _IsForbidden;
        private string _ErrorMessage;
        private bool _ShowBusy;
        private bool disposedValue;

        public BaseFSModel MenuOpenedFolder { get => _MenuOpenedFolder; set => this.RaiseAndSetIfChanged(ref _MenuOpenedFolder, value); }
        public bool ShowIsRootMessage { get => _ShowIsRootMessage; set => this.RaiseAndSetIfChanged(ref _ShowIsRootMessage, value); }
        public string EmptyFolderMessage { get => _EmptyFolderMessage; set => this.RaiseAndSetIfChanged(ref _EmptyFolderMessage, value); }
        /// <summary>
        /// Backed by _IsForbidden, not by a field named after the property.
        /// </summary>
        public bool ShowForbiddenMessage { get => _IsForbidden; set => this.RaiseAndSetIfChanged(ref _IsForbidden, value); }
        public string ErrorMessage { get => _ErrorMessage; set => this.RaiseAndSetIfChanged(ref _ErrorMessage, value); }
        public bool ShowBusy { get => _ShowBusy; set => this.RaiseAndSetIfChanged(ref _ShowBusy, value); }

        #endregion
        #region IDisposable
        /// <summary>
        /// The disposedValue guard makes repeat calls do nothing, so disposables is disposed at
        /// most once. When disposing is false, only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion
    }
}
