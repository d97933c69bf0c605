/*
 * Code-behind for the remote-connect dialog. It binds the RemoteConnectDialogViewModel to
 * DataContext and ties its own disposal to ReactiveUI deactivation. Leaving the visual tree
 * therefore tears down its subscriptions. Clicking or touching the overlay runs the view model's
 * CloseDialog command. Presses on the dialog card are marked handled so that they stop bubbling.
 */
using ReactiveUI;
using System;
using System.Windows.Controls;
using Fennedor.Reactiv;
using Splat;
using System.Reactive.Disposables;
using System.Windows;
using System.Reactive.Linq;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Helpers;
using SimpleImpersonation;
using Fennedor.Reactiv.Services.UserManagement;
using System.Windows.Input;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for RemoteConnectDialogView.xaml
    /// </summary>
    public partial class RemoteConnectDialogView : UserControl, IViewFor<RemoteConnectDialogViewModel>, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(RemoteConnectDialogViewModel), typeof(RemoteConnectDialogView));
        public RemoteConnectDialogViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as RemoteConnectDialogViewModel;
            set => SetValue(ViewModelProperty, value);
        }
        object IViewFor.ViewModel
        {
            get => ViewModel;
            // 'as' turns a view model of any other type into null instead of throwing.
            set => ViewModel = value as RemoteConnectDialogViewModel;
        }

        CompositeDisposable disposables = new CompositeDisposable();

        public RemoteConnectDialogView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // On deactivation, the disposable created here calls Dispose. That releases the whole
            // CompositeDisposable, including this activation subscription, so the view no longer
            // reacts to later activations or ViewModel changes.
            this.WhenActivated(waDisposables =>
            {
                Disposable
                    .Create(() =>
                    {
                        Dispose();
                    })
                    .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        #region Dispose

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // Only the first call releases the composite and clears the field; later calls find
            // disposedValue set and do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    disposables?.Dispose();
                    disposables = null;
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #region Event Handlers

        private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ReactiveCommand.Execute returns a cold observable, so Subscribe is what actually
            // runs the command. If ViewModel or CloseDialog is null nothing runs, but the event is
            // still marked handled.
            ViewModel?.CloseDialog?.Execute().Subscribe();
            e.Handled = true;
        }

        private void Overlay_TouchDown(object sender, TouchEventArgs e)
        {
            ViewModel?.CloseDialog?.Execute().Subscribe();
            e.Handled = true;
        }

        private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the card press handled stops it from bubbling to ancestors. Where the card
            // sits inside the overlay, a tap inside the dialog therefore does not close it.
            e.Handled = true;
        }

        private void DialogCard_TouchDown(object sender, TouchEventArgs e)
        {
            e.Handled = true;
        }

        #endregion
    }
}
