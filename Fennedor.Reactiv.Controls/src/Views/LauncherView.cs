/*
 * Hosts the launcher as a WPF user control that ReactiveUI can bind, keeping its DataContext in
 * step with its view model. The constructor adds that binding and an activation block to one
 * CompositeDisposable, and Dispose(true) releases it.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;
using System.Reactive.Linq;
using Splat;

namespace Fennedor.Reactiv.Views
{
    public partial class LauncherView : UserControl, IViewFor<LauncherViewModel>, IDisposable
    {
        private bool disposed;
        /// <summary>
        /// Holds the subscriptions created in the constructor; it is set to null once disposed, so
        /// nothing may be added to it afterwards.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();

        public LauncherView()
        {
            InitializeComponent();
            // Pushes the current ViewModel, and each later one, into DataContext so the XAML
            // bindings follow whatever view model ReactiveUI assigns.
            this
                .WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);
            this.WhenActivated(d =>
            {
                var playerSettings = Locator.Current.GetService<PlayerSettings>();
                var workingArea = Screen.GetWorkingArea(this);
                var res = Screen.GetDpiFromVisual(this);
                var scaleFactor = 1080 / workingArea.Y;
                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        #region ViewModel

        public LauncherViewModel ViewModel
        {
            get => (LauncherViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Casting means a non-null value of another type throws InvalidCastException, while
            // null passes through and clears the view model.
            set => ViewModel = (LauncherViewModel)value;
        }
        #endregion
        /// <summary>
        /// Registered without metadata, so ViewModel starts as null until ReactiveUI or a caller
        /// sets it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(LauncherViewModel), typeof(LauncherView));

        /// <summary>
        /// Sizes the button as 80 by 160 times the UI scale factor; with a factor of 1.5 that is
        /// 120 by 240.
        /// </summary>
        private void WebLinkButton_Loaded(object sender, RoutedEventArgs e)
        {
            var btn = (sender as Fennedor.Controls.AnimationButton);
            var settings = Locator.Current.GetService<PlayerSettings>();
            btn.Width = 80 * settings.UIScaleFactor;
            btn.Height = 160 * settings.UIScaleFactor;
        }
        #region IDisposable
        /// <summary>
        /// The disposed flag makes repeated calls no-ops, and the subscriptions are only released
        /// on the explicit Dispose path, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    disposables = null;
                }

                disposed = true;
            }
        }

        ~LauncherView()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(true);
            // Cleanup has already run, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
