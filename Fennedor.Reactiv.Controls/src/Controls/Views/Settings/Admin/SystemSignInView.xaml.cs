/*
 * Hosts SystemSignInViewModel in a WPF user control. The view model is mirrored into DataContext
 * for the XAML bindings, and the viewbox width is bound to the player's UI scale factor. The main
 * panel fades in from transparent each time the view is activated.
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
    /// Interaction logic for SystemSignInView.xaml: the admin password page of SystemSignInViewModel:
    /// unlock with the password, or set, change or clear it.
    /// </summary>
    public partial class SystemSignInView : UserControl, IViewFor<SystemSignInViewModel>, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
           DependencyProperty.Register(nameof(ViewModel), typeof(SystemSignInViewModel), typeof(SystemSignInView));
        public SystemSignInViewModel ViewModel
        {
            get { return GetValue(ViewModelProperty) as SystemSignInViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }
        /// <summary>
        /// Setting a non-matching view model through IViewFor leaves ViewModel null instead of
        /// throwing.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as SystemSignInViewModel; }

        private bool disposedValue;
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Only a disposing call releases the subscriptions, and disposedValue makes any later call
        /// a no-op.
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
            Dispose(true);
        }

        public SystemSignInView()
        {
            InitializeComponent();
            // Null passes through too, so clearing ViewModel clears DataContext.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
            // Example: with UIScaleFactor 1.25 the viewbox is kept between 487.5 and 975 units.
            Viewbox.MinWidth = 390 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 780 * playerSettings.UIScaleFactor;

            this.WhenActivated(waDisposables =>
            {
                // Each activation hides the panel after releasing any animator on it, so the fade
                // always starts again from 0.
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                this.mainStackPanel.Opacity = 0;
                this.Dispatcher.BeginInvoke((Action)(() => {
                    UIAnimationHelper.OpacityToAnimator(this.mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }).DisposeWith(disposables);
        }
    }
}
