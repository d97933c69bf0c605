/*
 * A WPF user control that shows a list of file and folder items bound to a
 * FileExplorerPanelViewModel and keeps the list's selection and the view model's SelectedItems in
 * step. On each activation it watches the view model's SelectionMode and SelectedItems and hooks
 * its SelectAll event, and all of these are released on deactivation. Mouse, stylus and
 * right-click handlers either send an item through HandleSelection or open that item's menu by
 * setting MenuOpenedFolder and its MenuRequested flag. SelectionChanged writes the list's
 * selection back to the view model, filtered by selection mode. The menu buttons act on the item,
 * then clear MenuRequested.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.ViewModels.Settings.Admin;

namespace Fennedor.Reactiv.UserControls
{
    /// <summary>
    /// Interaction logic for FileExplorerPanelView.xaml
    /// </summary>
    public partial class FileExplorerPanelView : UserControl, IViewFor<FileExplorerPanelViewModel>, IDisposable
    {
        /// <summary>
        /// Registered as a dependency property so XAML can bind it, with a null default.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(FileExplorerPanelViewModel), typeof(FileExplorerPanelView), new PropertyMetadata(null));
        public FileExplorerPanelViewModel ViewModel
        {
            get { return (FileExplorerPanelViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Untyped IViewFor access used by ReactiveUI. The setter casts, so a non-null value of
        /// another type throws InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (FileExplorerPanelViewModel)value; }
        }

        /// <summary>
        /// Holds the DataContext binding and the WhenActivated registration for the control's whole
        /// lifetime, and is emptied only by Dispose.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed = false;

        public FileExplorerPanelView()
        {
            this.InitializeComponent();

            // Mirrors ViewModel into DataContext so XAML bindings follow any replacement of the
            // view model. It sits outside WhenActivated so it lasts until Dispose.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            // Runs on every activation and dereferences ViewModel without a null check, so the
            // view model must be set before the control activates.
            this.WhenActivated(waDisposables =>
            {
                // The lambda's parameter receives the SelectionMode value, and WhenAnyValue
                // delivers the current value at once, so the list's mode is correct right after
                // activation. Both multi-item modes map to Multiple. Blank and the two single
                // modes map to Single.
                ViewModel.WhenAnyValue(x => x.SelectionMode).Subscribe(selectedItems =>
                {
                    switch (selectedItems)
                    {
                        case FileSelectionEnum.SelectSingleFolder:
                        case FileSelectionEnum.SelectSingleFile:
                            FileItemList.SelectionMode = SelectionMode.Single;
                            break;
                        case FileSelectionEnum.SelectFiles:
                            FileItemList.SelectionMode = SelectionMode.Multiple;
                            break;
                        case FileSelectionEnum.SelectFilesWithOneFolder:
                            FileItemList.SelectionMode = SelectionMode.Multiple;
                            break;
                        case FileSelectionEnum.Blank:
                            FileItemList.SelectionMode = SelectionMode.Single;
                            break;
                    }
                    return;
                }).DisposeWith(waDisposables);

                // Only an empty collection is pushed to the control, clearing its visual
                // selection. A non-empty SelectedItems leaves the control untouched.
                ViewModel.WhenAnyValue(x => x.SelectedItems).Subscribe(selectedItems =>
                {
                    if (selectedItems.Count == 0)
                    {
                        // In Single mode clearing SelectedItem is enough. In Multiple mode the
                        // SelectedItems collection is cleared.
                        if (FileItemList.SelectionMode == SelectionMode.Single) 
                            FileItemList.SelectedItem = null;
                        else
                            FileItemList.SelectedItems.Clear();
                    }
                    return;
                }).DisposeWith(waDisposables);

                // A local function gives one delegate instance, so the same handler can be
                // detached later.
                void OnSelectAll(object? sender, EventArgs e)
                {
                    // In SelectFiles only items with IsFile are added. In SelectFilesWithOneFolder
                    // the items come from ViewModel.SelectedItems, not ItemList. Other modes do
                    // nothing. Each Add raises the list's SelectionChanged.
                    if (ViewModel.SelectionMode == FileSelectionEnum.SelectFiles)
                    {
                        foreach (var item in ViewModel.ItemList)
                        {
                            if (item.IsFile)
                                FileItemList.SelectedItems.Add(item);
                        }
                    }
                    else if (ViewModel.SelectionMode == FileSelectionEnum.SelectFilesWithOneFolder)
                    {
                        foreach (var item in ViewModel.SelectedItems)
                        {
                            FileItemList.SelectedItems.Add(item);
                        }
                    }
                }

                // Captures the instance that was subscribed, so deactivation unsubscribes from
                // that same object even if ViewModel has been replaced since.
                var selectAllViewModel = ViewModel;
                selectAllViewModel.SelectAll += OnSelectAll;

                Disposable.Create(() =>
                {
                    selectAllViewModel.SelectAll -= OnSelectAll;
                }).DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// async void so event handlers can call it without awaiting. Placeholder items navigate at
        /// once. For other items any open menu is closed first. A press held past the one-second
        /// check opens this item's menu when ShowMenu is on. Otherwise a double click closes the
        /// session with OK for a file, or navigates into a folder. A single click with nothing
        /// selected resets the selection.
        /// </summary>
        private async void HandleSelection(object sender, Boolean isDoubleClick=false)
        {
            FrameworkElement? fe = sender as FrameworkElement;
            if (fe is not null && fe.DataContext is BaseFSModel currentItem)
            {
                if (currentItem.IsPlaceholderFile)
                {
                    // Opens the placeholder item itself as the current folder, then clears the
                    // selection for the new listing.
                    ViewModel.CurrentFolder = fe.DataContext as BaseFSModel;
                    ViewModel.ResetSelection();
                }
                else
                {
                    if (ViewModel.MenuOpenedFolder != null)
                    {
                        ViewModel.MenuOpenedFolder.MenuRequested = false;
                    }

                    // The && order means the hold check is always awaited before ShowMenu is read,
                    // so double-click handling also waits for that check to finish.
                    if (await Fennedor.Helpers.Util.TouchHold(fe, TimeSpan.FromSeconds(1)) && ViewModel.PlayerSettings.Experimental.Explorer.ShowMenu)
                    {
                        ViewModel.MenuOpenedFolder = currentItem;
                        ViewModel.MenuOpenedFolder.MenuRequested = true;
                    }
                    else if (isDoubleClick)
                    {
                        if (currentItem is FileFSModel)
                        {
                            // The ?. skips the close when there is no active session.
                            ViewModel.FileExplorer.Session?.Close(Fennedor.Services.StandardMessageBoxResult.OK);
                        }
                        else
                        {                            
                            ViewModel.CurrentFolder = fe.DataContext as BaseFSModel;
                            ViewModel.ResetSelection();
                        }
                    }
                    else if (FileItemList.SelectedItems.Count == 0)
                    {
                        ViewModel.ResetSelection();
                    }
                }
            }
        }

        /// <summary>
        /// Mouse events raised by touch are ignored, because the stylus gesture handler covers
        /// touch. ClickCount 2 gives isDoubleClick true, and 1 gives false.
        /// </summary>
        private void FileFolderItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (InputHelpers.IsTouch(e.StylusDevice))
                return;

            HandleSelection(sender, e.ClickCount > 1);            
        }

        /// <summary>
        /// Only a tap that IsDoubleTap confirms reaches HandleSelection from here. Single taps are
        /// not routed through it by this handler.
        /// </summary>
        private void ListViewItem_StylusSystemGesture(object sender, StylusSystemGestureEventArgs e)
        {
            if (e.SystemGesture == SystemGesture.Tap && e.IsDoubleTap(sender as IInputElement))
            {
                HandleSelection(sender, isDoubleClick: true);
            }
        }

        /// <summary>
        /// Right click opens the menu straight away, with no hold check. Placeholders are excluded,
        /// and the previous item's flag is cleared first so only one item shows its menu.
        /// </summary>
        private void FileFolderItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe 
                && ViewModel.PlayerSettings.Experimental.Explorer.ShowMenu)
            {
                if (fe.DataContext is BaseFSModel currentItem 
                    && !currentItem.IsPlaceholderFile)
                {
                    if (ViewModel.MenuOpenedFolder != null)
                        ViewModel.MenuOpenedFolder.MenuRequested = false;

                    ViewModel.MenuOpenedFolder = currentItem;
                    ViewModel.MenuOpenedFolder.MenuRequested = true;
                }
            }
        }

        /// <summary>
        /// With nothing selected SelectedValue is null, so this method makes no change to the view
        /// model.
        /// </summary>
        private void FileItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BaseFSModel? selectedItem = FileItemList.SelectedValue as BaseFSModel;
            if (selectedItem != null)
            {
                switch (ViewModel.SelectionMode)
                {
                    case FileSelectionEnum.Blank:
                        break;

                    case FileSelectionEnum.SelectSingleFile:
                        // A true permission selects the item, and false selects BlankList. Any
                        // other value leaves SelectedItems as it was.
                        if (selectedItem.HasWritePermission == true)
                            ViewModel.SelectedItems = [selectedItem];
                        else if (selectedItem.HasWritePermission == false)
                            ViewModel.SelectedItems = ViewModel.BlankList;
                        break;

                    case FileSelectionEnum.SelectSingleFolder:
                        ViewModel.SelectedItems = FileItemList.SelectedItem != null ? [selectedItem] : ViewModel.BlankList;
                        break;

                    case FileSelectionEnum.SelectFiles:
                        // Example: selecting two files and one folder sets SelectedItems to the
                        // two files, then deselects the folder in the list. Each removal raises
                        // SelectionChanged again and recomputes SelectedItems from what remains.
                        List<BaseFSModel> folders = [];
                        List<BaseFSModel> files = [];

                        foreach (BaseFSModel item in FileItemList.SelectedItems)
                        {
                            if (item.IsFile)
                                files.Add(item);
                            else
                                folders.Add(item);
                        }
                        ViewModel.SelectedItems = files;

                        foreach (BaseFSModel folder in folders)
                        {
                            this.FileItemList.SelectedItems.Remove(folder);
                        }
                        break;

                    case FileSelectionEnum.SelectFilesWithOneFolder:
                        // Copies every selected item, files and folders alike, with no filtering
                        // in this method.
                        List<BaseFSModel> emptyFiles = [];
                        foreach (BaseFSModel item in FileItemList.SelectedItems)
                        {
                            emptyFiles.Add(item);
                        }
                        ViewModel.SelectedItems = emptyFiles;
                        break;
                }
            }
        }

        /// <summary>
        /// Any mouse press on the contents area clears the view model's selection.
        /// </summary>
        private void ContentsBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel.ResetSelection();
        }


        /// <summary>
        /// Renames the button's own DataContext item rather than MenuOpenedFolder. The null check
        /// only guards the menu-closing line.
        /// </summary>
        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && ViewModel.MenuOpenedFolder != null)
            {
                ViewModel.FileExplorer.ShowRenameFolderDialog(fe.DataContext as BaseFSModel);
                ViewModel.MenuOpenedFolder.MenuRequested = false;
            }
        }

        /// <summary>
        /// Same pattern as rename: delete the button's item, then close the open menu.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && ViewModel.MenuOpenedFolder != null)
            {
                ViewModel.FileExplorer.DeleteFolder(fe.DataContext as BaseFSModel);
                ViewModel.MenuOpenedFolder.MenuRequested = false;
            }
        }

        /// <summary>
        /// Hover highlight is applied only when the item allows editing, while the leave handler
        /// always resets the background to black.
        /// </summary>
        private void RenameButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is BaseFSModel baseFSModel)
            {
                if (baseFSModel.CanEdit)
                {
                    btn.Background = new SolidColorBrush(Color.FromArgb(95, 80, 80, 80));
                }
            }
        }

        private void RenameButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Button btn)
            {
                btn.Background = Brushes.Black;
            }
        }

        private void SetAsBackground_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is BaseFSModel baseFSModel)
            {
                // The async call is not awaited, so the menu closes before the background has been
                // set.
                ReactivSuite.SetFolderBackgroundAsync(AppInfo.Instance.CurrentFolder.Path, baseFSModel.Path);
                ViewModel.MenuOpenedFolder.MenuRequested = false;
            }
        }

        private void SetFolderPreview_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is BaseFSModel baseFSModel)
            {
                // Not awaited either, so the menu closes at once, whatever the outcome of the
                // preview change.
                ReactivSuite.SetPreviewImageAsync(AppInfo.Instance.CurrentFolder.Path, baseFSModel.Path);
                ViewModel.MenuOpenedFolder.MenuRequested = false;
            }
        }

        /// <summary>
        /// The disposed flag makes repeat calls no-ops. The finalizer passes false, which skips the
        /// managed disposables.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposed = true;
            }
        }

        ~FileExplorerPanelView() { Dispose(false); }

        public void Dispose()
        {
            Dispose(true);
            // Suppresses the finalizer, since the subscriptions are already released.
            GC.SuppressFinalize(this);
        }
    }
}
