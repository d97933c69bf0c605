/*
 * Hosts the WPF view for a ScreenRecordSettingsViewModel, mirroring the assigned ViewModel into
 * DataContext for the XAML bindings and fading mainGrid in on each activation. Both subscriptions
 * live in one CompositeDisposable, which Dispose releases once. Deactivation calls Dispose, so the
 * view's subscriptions end with its first deactivation.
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
    /// Interaction logic for ScreenRecordSettingsView.xaml
    /// </summary>
    public partial class ScreenRecordSettingsView : UserControl, IViewFor<ScreenRecordSettingsViewModel>, IDisposable
    {
        #region Dependency properties
        public static readonly DependencyProperty ViewModelProperty =
           DependencyProperty.Register(nameof(ViewModel), typeof(ScreenRecordSettingsViewModel), typeof(ScreenRecordSettingsView));
        public ScreenRecordSettingsViewModel ViewModel
        {
            // Returns null when the stored value is not a ScreenRecordSettingsViewModel, since the
            // cast uses as.
            get { return GetValue(ViewModelProperty) as ScreenRecordSettingsViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as ScreenRecordSettingsViewModel; }
        #endregion // Dependency Properties

        // IDisposable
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
        /// <summary>
        /// Constructor
        /// </summary>
        public ScreenRecordSettingsView() 
        {
            InitializeComponent();
            // WhenAnyValue emits the current ViewModel immediately and again on each change, so
            // DataContext stays in step; the subscription sits in disposables until Dispose.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            this.WhenActivated(waDisposables =>
            {
                // Animate in.
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                // Reset on every activation so the fade always starts from fully transparent.
                this.mainGrid.Opacity = 0;
                // Because it is queued at ContextIdle, the fade runs after the dispatcher has
                // handled layout and render work, not inside this handler.
                this.Dispatcher.BeginInvoke((Action)(() => {
                    UIAnimationHelper.OpacityToAnimator(this.mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                // Disposing waDisposables on deactivation calls this view's Dispose, which ends
                // the DataContext binding and the WhenActivated registration itself.
                Disposable.Create(() => this.Dispose())
                    .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }
        #endregion // Constructor
    }
}
