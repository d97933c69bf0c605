/*
 * Presents the default-microphone settings panel through ReactiveUI. Setting ViewModel also sets
 * DataContext, which is what the XAML binds against. On each activation the old opacity animation
 * on mainGrid is released, the grid is made transparent, and a fade to full opacity is queued on
 * the dispatcher. The constructor's subscriptions live in a CompositeDisposable that is released
 * only through Dispose.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Settings;
using ReactiveUI;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for DefaultMicrophoneSettingsView.xaml
    /// </summary>
    public partial class DefaultMicrophoneSettingsView : UserControl, IViewFor<DefaultMicrophoneSettingsViewModel>, IDisposable
    {
        public DefaultMicrophoneSettingsView()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                // The previous animator is released before Opacity is set, so each activation
                // starts its fade from a fresh state.
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);

                mainGrid.Opacity = 0;
                // The fade is queued at ContextIdle, after higher-priority dispatcher work, and
                // runs over SETTINGS_FADE_TIME from 0 to 1.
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
        /// Runs its body at most once. Only the disposing branch releases the binding and
        /// activation subscriptions; the finalizer path just sets the flag.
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

        ~DefaultMicrophoneSettingsView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer has nothing left to do after an explicit Dispose, so it is suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion


        private CompositeDisposable disposables = new CompositeDisposable();
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(DefaultMicrophoneSettingsViewModel), typeof(DefaultMicrophoneSettingsView));
        public DefaultMicrophoneSettingsViewModel ViewModel { get => (DefaultMicrophoneSettingsViewModel)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as DefaultMicrophoneSettingsViewModel; }
    }
}
