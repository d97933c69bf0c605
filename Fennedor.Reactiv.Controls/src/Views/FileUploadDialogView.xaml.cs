/*
 * Hosts the file upload dialog for FileUploadDialogViewModel. It keeps DataContext equal to
 * ViewModel and calls Dispose when the view deactivates. The check box events pass the
 * UploadedFilesModel bound to the sending check box, with its new state, to the view model's
 * SetCheckedState.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Views
{
    public partial class FileUploadDialogView : UserControl, IViewFor<FileUploadDialogViewModel>, IDisposable
    {
        /// <summary>
        /// Backing dependency property; the getter yields null when the stored value is not a
        /// FileUploadDialogViewModel.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(FileUploadDialogViewModel), typeof(FileUploadDialogView));

        public FileUploadDialogViewModel ViewModel
        {
            get { return GetValue(ViewModelProperty) as FileUploadDialogViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = value as FileUploadDialogViewModel; }
        }

        #region IDisposable Support

        private bool disposedValue = false;
        /// <summary>
        /// Holds the DataContext binding and the activation registration for the control's whole
        /// lifetime.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public FileUploadDialogView()
        {
            InitializeComponent();

            // Every ViewModel assignment, including null, is copied into DataContext so XAML
            // bindings follow it.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            // The only per-activation work is registering Dispose to run on deactivation.
            this.WhenActivated(waDisposables =>
            {
                Disposable.Create(() =>
                {
                    Dispose();
                })
                .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        private void FileNodeItem_Checked(object sender, RoutedEventArgs e)
        {
            // Unlike the Unchecked handler, no type test is made here: a DataContext of another
            // type reaches SetCheckedState as null.
            UploadedFilesModel fileNode = (sender as CheckBox).DataContext as UploadedFilesModel;

            ViewModel.SetCheckedState(fileNode, true);
        }

        private void FileNodeItem_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox)
            {
                // Unchecking is forwarded only when the sender is a CheckBox bound to an
                // UploadedFilesModel; otherwise the event is ignored.
                if ((sender as CheckBox).DataContext is UploadedFilesModel fileNode)
                {
                    ViewModel.SetCheckedState(fileNode, false);
                }
            }
        }
    }
}
