/*
 * Code-behind for a WPF control that hosts a HuddleIDViewModel. The view model is kept in a
 * dependency property, and a ReactiveUI binding copies it into DataContext so the XAML bindings
 * follow it. The DataContext binding and the activation subscription are both collected in one
 * CompositeDisposable, which is released by the standard dispose pattern.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for HuddleIDView.xaml
    /// </summary>
    public partial class HuddleIDView : UserControl, IViewFor<HuddleIDViewModel>, IDisposable
    {
        public HuddleIDViewModel ViewModel
        {
            get => (HuddleIDViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // The "as" cast turns a view model of another type into null instead of throwing.
            set => ViewModel = value as HuddleIDViewModel;
        }

        // Boolean variable to track whether the Dispose has been called.
        private bool disposed = false;
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(HuddleIDViewModel), typeof(HuddleIDView));

        public HuddleIDView()
        {
            // InitializeComponent runs first so the XAML tree exists. WhenAnyValue then emits the
            // current ViewModel and every later change, and each one is copied into DataContext.
            InitializeComponent();

            // Bind the view and ViewModel
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated((CompositeDisposable waDisposables) =>
            {
                Disposable.Create(() =>
                {
                    
                }).DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// The disposed flag turns repeated calls into no-ops. The subscriptions are released only
        /// when disposing is true; the finalizer path only sets the flag.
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

        ~HuddleIDView(){
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            // Cleanup has already run at this point, so the finalizer is suppressed.
            GC.SuppressFinalize(this);
        }
    }
}
