/*
 * Hosts the WPF view for a SignInOptionsViewModel. It mirrors ViewModel into DataContext, sizes
 * the Viewbox to the UI scale from PlayerSettings and fades mainGrid in on every activation.
 * Dispose is public, but the class does not list IDisposable. It is therefore reached through
 * direct calls and through the deactivation hook set up in the constructor.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels.Settings.Admin;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Settings.Admin
{
    /// <summary>
    /// Interaction logic for SignInOptionsView.xaml
    /// </summary>
    public partial class SignInOptionsView : UserControl, IViewFor<SignInOptionsViewModel>
    {
        #region Dependency properties
        public static readonly DependencyProperty ViewModelProperty =
           DependencyProperty.Register(nameof(ViewModel), typeof(SignInOptionsViewModel), typeof(SignInOptionsView));
        public SignInOptionsViewModel ViewModel
        {
            get { return GetValue(ViewModelProperty) as SignInOptionsViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as SignInOptionsViewModel; }
        #endregion // Dependency Properties

        // IDisposable
        #region IDisposable
        private bool disposedValue;
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// disposedValue guards against a second release, and with disposing false nothing is
        /// released; only the flag is set.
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
        #endregion // IDisposable

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public SignInOptionsView()
        {
            InitializeComponent();
            // BindTo pushes the current ViewModel to DataContext right away and then on every
            // later change.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Level width according to the UI scale.
            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            // A scale of 1.0 gives a range of 390 to 780, and a scale of 2.0 gives 780 to 1560,
            // keeping the maximum at twice the minimum.
            Viewbox.MinWidth = 390 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 780 * playerSettings.UIScaleFactor;

            this.WhenActivated(waDisposables =>
            {
                // Animate in.
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                this.mainGrid.Opacity = 0;
                // BeginInvoke returns at once, and the fade to 1 over SETTINGS_FADE_TIME starts
                // only when the dispatcher reaches ContextIdle.
                this.Dispatcher.BeginInvoke((Action)(() => {
                    UIAnimationHelper.OpacityToAnimator(this.mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                // Ties the view's lifetime to this activation: deactivation disposes the view, and
                // the binding goes with it.
                Disposable.Create(() => this.Dispose())
                    .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }
        #endregion // Constructor
    }
}
