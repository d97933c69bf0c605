/*
 * Hosts the WPF view for a OneDriveFoldersViewModel and keeps its DataContext equal to whatever
 * ViewModel is assigned. The constructor sizes the Viewbox from the UI scale factor in the
 * PlayerSettings service. It then registers an activation handler that fades mainStackPanel in
 * from transparent. Deactivation disposes the whole view, which tears down both the DataContext
 * binding and the activation subscription held in the shared CompositeDisposable.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Settings.Admin;
using WpfKb.Controls;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Settings.Admin
{
    /// <summary>
    /// Interaction logic for OneDriveFoldersView.xaml
    /// </summary>
    public partial class OneDriveFoldersView :  UserControl, IViewFor<OneDriveFoldersViewModel>, IDisposable
    {
        #region Dependency properties
        public static readonly DependencyProperty ViewModelProperty =
           DependencyProperty.Register(nameof(ViewModel), typeof(OneDriveFoldersViewModel), typeof(OneDriveFoldersView));
        public OneDriveFoldersViewModel ViewModel
        {
            get { return GetValue(ViewModelProperty) as OneDriveFoldersViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }
        /// <summary>
        /// ReactiveUI reads and writes the view model through this untyped member, and an object of
        /// any other type is stored as null.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as OneDriveFoldersViewModel; }
        #endregion // Dependency Properties

        #region IDisposable
        private bool disposedValue;
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// The flag turns repeat calls into no-ops, and a call with disposing false only sets the
        /// flag and leaves the subscriptions alive.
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
        public OneDriveFoldersView()
        {
            // Must run first, because it creates the named elements Viewbox and mainStackPanel
            // that are used below.
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Level width according to the UI scale.
            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            // The maximum is always twice the minimum, so with UIScaleFactor 1.5 the range is 585
            // to 1170; Splat's GetService returns null if PlayerSettings is not registered, which
            // makes this line throw.
            Viewbox.MinWidth = 390 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 780 * playerSettings.UIScaleFactor;

            this.WhenActivated(waDisposables =>
            {
                // Animate in.
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                this.mainStackPanel.Opacity = 0;
                this.Dispatcher.BeginInvoke((Action)(() => {
                    UIAnimationHelper.OpacityToAnimator(this.mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() => this.Dispose())
                    .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }
        #endregion // Constructor
    }
}
