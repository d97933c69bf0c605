/*
 * Hosts SystemExitApplicationViewModel in a WPF user control. Like the other admin views, it
 * mirrors ViewModel into DataContext and scales its width by the player's UI scale factor. Unlike
 * them, it has no fade, and it tears itself down on its first deactivation.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Settings.Admin;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Settings.Admin
{
    /// <summary>
    /// The exit options page of the system settings: kiosk mode (SystemExitApplicationViewModel
    /// hands the switch to the tray app).
    /// </summary>
    public partial class SystemExitApplicationView : UserControl, IViewFor<SystemExitApplicationViewModel>, IDisposable
    {
        #region Dependency properties
        public static readonly DependencyProperty ViewModelProperty =
           DependencyProperty.Register(nameof(ViewModel), typeof(SystemExitApplicationViewModel), typeof(SystemExitApplicationView));
        public SystemExitApplicationViewModel ViewModel
        {
            get { return GetValue(ViewModelProperty) as SystemExitApplicationViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }
        /// <summary>
        /// The as-cast turns a view model of another type into null rather than an exception.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as SystemExitApplicationViewModel; }
        #endregion // Dependency Properties

        #region IDisposable
        private bool disposedValue;
        private readonly CompositeDisposable disposables = new CompositeDisposable();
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
            Dispose(true);
        }
        #endregion // IDisposable

        #region Constructor
        public SystemExitApplicationView()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
            // This page is narrower than the folder and sign-in pages: with a scale factor of 1.5
            // it spans 525 to 1050 units.
            Viewbox.MinWidth = 350 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 700 * playerSettings.UIScaleFactor;

            this.WhenActivated(waDisposables =>
            {
                // When the view is deactivated, disposing waDisposables calls Dispose. That
                // disposes this WhenActivated subscription and the DataContext binding, so a view
                // deactivated once no longer follows ViewModel changes or reacts to later
                // activations.
                Disposable.Create(() => this.Dispose())
                    .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }
        #endregion // Constructor
    }
}
