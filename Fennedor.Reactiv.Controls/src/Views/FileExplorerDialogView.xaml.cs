/*
 * Runs a file explorer dialog view whose DataContext follows ViewModel, and on activation wires it
 * to the on-screen keyboard service and to two view-model flags. While active, ShowAddFolderDialog
 * turning true moves focus into the new-folder name box, and ShowErrorDialog shows or hides the
 * error border. The left directory-tree column can be collapsed and restored to its last width.
 * Deactivation releases the keyboard owner and disposes the subscriptions made here, including the
 * activation hook itself.
 */
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReactiveUI;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Splat;
using System;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for FileExplorerDialogView.xaml
    /// </summary>
    public partial class FileExplorerDialogView : UserControl, IViewFor<FileExplorerDialogViewModel>
    {
        #region DepencyProperties

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(FileExplorerDialogViewModel), typeof(FileExplorerDialogView));

        #endregion DepencyProperties

        #region Properties

        public FileExplorerDialogViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as FileExplorerDialogViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The as cast turns an object of any other type assigned through IViewFor into a null
        /// ViewModel rather than throwing.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as FileExplorerDialogViewModel;
        }

        #endregion Properties

        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Border widths for the error box: 2 while the error dialog is shown, 0 while hidden.
        /// </summary>
        private readonly Thickness ShowThickness = new Thickness(2);
        private readonly Thickness HideThickness = new Thickness(0);
        /// <summary>
        /// Width restored when the left column is shown again; it starts at 260 and is overwritten
        /// with the current width each time the column is hidden.
        /// </summary>
        private GridLength oldWidth = new GridLength(260);

        public FileExplorerDialogView()
        {
            {
                InitializeComponent();

                // Resolved once from Splat's service locator and captured by the activation
                // callbacks below.
                var keyBoardService = Locator.Current.GetService<OnScreenKeyboardService>();

                this.WhenAnyValue(x => x.ViewModel)
                    .BindTo(this, x => x.DataContext)
                    .DisposeWith(disposables);
                // Runs on every activation; subscriptions added to waDisposables end at
                // deactivation, while disposables holds the activation hook itself.
                this.WhenActivated(waDisposables =>
                {
                    DirectoryTree.Focus();
                    ToggleLeftPanelColumn(ViewModel.ShowDirTree);
                    if (ViewModel != null)
                    {
                        // Registers this view as the keyboard owner with the view model's floating
                        // keyboard; ResetOwner on deactivation undoes it.
                        keyBoardService.SetOwnerAndKeyboardView(this, false, null, null, ViewModel.FloatingKeyboardViewModel);
                    }
                    ViewModel.WhenAnyValue(x => x.ShowAddFolderDialog)
                        .Subscribe(async (showAddFolderDialog) =>
                        {
                            if (showAddFolderDialog)
                            {
                                await Task.Delay(200);
                                NewFolderNameTextBox.Focus();
                            }
                        })
                        .DisposeWith(waDisposables);

                    ViewModel.WhenAnyValue(x => x.ShowErrorDialog)
                        .Subscribe((showErrorDialog) =>
                        {
                            ErrorBorderBox.BorderThickness = showErrorDialog ? ShowThickness : HideThickness;
                        })
                        .DisposeWith(waDisposables);

                    // Releases the keyboard owner, then Dispose disposes disposables, which ends
                    // the ViewModel-to-DataContext binding and the WhenActivated registration.
                    Disposable.Create(() =>
                    {
                        keyBoardService.ResetOwner(false, true);
                        Dispose();
                    }).DisposeWith(waDisposables);
                })
                .DisposeWith(disposables);
            }
        }

        /// <summary>
        /// Walks up Parent links and returns the highest ancestor below the root folder; an item
        /// with no parent, or whose parent has the root folder ID, is returned as is. Example: for
        /// root &gt; A &gt; B, GetRoot(B) gives A.
        /// </summary>
        private BaseFSModel GetRoot(BaseFSModel item)
        {
            if (item.Parent == null || item.Parent.ID == BaseFSModel.RootFolderIDString)
            {
                return item;
            }
            return GetRoot(item.Parent);
        }

        private void DirTreeToggle_Click(object sender, RoutedEventArgs e)
        {
            ToggleLeftPanelColumn(DirTreeToggle.IsChecked.Value);
        }

        /// <summary>
        /// Hiding saves the current width, then sets Width and MinWidth to 0, since a MinWidth of
        /// 160 would stop the column collapsing; showing restores MinWidth 160 and the saved width.
        /// Example: a column dragged to 300 is hidden, saving 300, and returns at 300.
        /// </summary>
        private void ToggleLeftPanelColumn(bool show)
        {
            if (show)
            {
                LeftPanelColumn.MinWidth = 160;
                LeftPanelColumn.Width = oldWidth;
            }
            else
            {
                oldWidth = LeftPanelColumn.Width;
                LeftPanelColumn.Width = new GridLength(0);
                LeftPanelColumn.MinWidth = 0;
            }
        }

        private void ErrorOKButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ShowErrorDialog = false;
        }

        /// <summary>
        /// Clears the selection both in the explorer panel model and in DirectoryList.
        /// </summary>
        private void LeftPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel.FileExplorerPanel.ResetSelection();
            DirectoryList.SelectedItem = null;
        }

        private void NewFolderNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The Add button is enabled only while the name is non-empty; any edit also clears
            // ShowErrorDialog, which through the activation subscription hides the error border.
            AddFolderButton.IsEnabled = NewFolderNameTextBox.Text.Length != 0;
            ViewModel.ShowErrorDialog = false;
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Disposes disposables once, on the first call with disposing true; disposedValue makes
        /// repeat calls, such as one from deactivation after an explicit Dispose, do nothing.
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

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
