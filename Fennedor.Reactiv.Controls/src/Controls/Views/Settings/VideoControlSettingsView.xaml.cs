/*
 * Presents the video-control settings panel through ReactiveUI, with ViewModel mirrored into
 * DataContext. The panel's Viewbox width limits are set once in the constructor from the UI scale
 * factor in the PlayerSettings service. Each activation fades mainGrid in from transparent. The
 * constructor's subscriptions are held in a CompositeDisposable and released by Dispose.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Splat;
using Fennedor.Reactiv.ViewModels;
using ReactiveUI;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for VideoControlSettingsView.xaml
    /// </summary>
    public partial class VideoControlSettingsView : UserControl, IViewFor<VideoControlSettingsViewModel>, IDisposable
    {
        public VideoControlSettingsView()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            // Resolves PlayerSettings from Splat's locator. The constructor reads it directly, so
            // it must be registered before this view is created.
            PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();
            // Width bounds scale linearly with UIScaleFactor. At 1.5 the Viewbox may range from
            // 411 to 850.5. The bounds are read once, so a later change to the factor does not
            // resize an existing view.
            Viewbox.MinWidth = 274 * settings.UIScaleFactor;
            Viewbox.MaxWidth = 567 * settings.UIScaleFactor;

            this.WhenActivated(d =>
            {
                // The old animator is released first so the Opacity value set next takes effect
                // before the new fade starts.
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);

                mainGrid.Opacity = 0;
                // ContextIdle places the fade after pending layout and rendering on the
                // dispatcher. It animates opacity from 0 to 1 over SETTINGS_FADE_TIME.
                this.Dispatcher.BeginInvoke((Action)(() => { UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME); }),
                    System.Windows.Threading.DispatcherPriority.ContextIdle, null);

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        #region IDisposable Support
        private bool disposed;
        /// <summary>
        /// Disposes the subscriptions only when called from Dispose. The disposed flag turns any
        /// later call into a no-op.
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

        ~VideoControlSettingsView()
        {
            // Passes false so the finalizer does not reach into managed state.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion


        private CompositeDisposable disposables = new CompositeDisposable();
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(VideoControlSettingsViewModel), typeof(VideoControlSettingsView));
        public VideoControlSettingsViewModel ViewModel { get => (VideoControlSettingsViewModel)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as VideoControlSettingsViewModel; }
    }
}
