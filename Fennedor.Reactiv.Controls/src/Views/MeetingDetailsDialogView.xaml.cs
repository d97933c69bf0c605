/*
 * Code-behind for a control that shows a MeetingDetailsDialogViewModel, kept in a dependency
 * property and mirrored into DataContext. Unlike a plain activation hook, its activation block
 * registers a cleanup that calls Dispose. Deactivating the view once therefore tears down both the
 * DataContext binding and the activation subscription for good. After that first deactivation,
 * later activations and ViewModel changes are no longer handled.
 */
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for MeetingDetailsDialogView.xaml
    /// </summary>
    public partial class MeetingDetailsDialogView : UserControl, IViewFor<MeetingDetailsDialogViewModel>, IDisposable
    {

        public MeetingDetailsDialogViewModel ViewModel
        {
            get => (MeetingDetailsDialogViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A direct cast is used, so assigning an object of another type throws
            // InvalidCastException rather than storing null.
            set => ViewModel = (MeetingDetailsDialogViewModel)value;
        }

        private readonly CompositeDisposable Disposables = new CompositeDisposable();

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MeetingDetailsDialogViewModel), typeof(MeetingDetailsDialogView));

        public MeetingDetailsDialogView()
        {
            InitializeComponent();
            // Bind the view and ViewModel
            Disposables.Add(this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext));

            this.WhenActivated((CompositeDisposable waDisposables) =>
            {
                // This runs on deactivation. Dispose empties Disposables, which holds this same
                // WhenActivated subscription, so the view stops reacting to activation afterwards.
                Disposable.Create(() => this.Dispose()).DisposeWith(waDisposables);
            }).DisposeWith(Disposables);
        }

        #region IDisposable Support
        private bool disposedValue;

        /// <summary>
        /// In this class only Dispose() calls this, always with true. disposedValue makes a second
        /// call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disposables.Dispose();
                }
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
    }
}
