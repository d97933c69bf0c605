/*
 * Hosts the default-audio settings panel as a ReactiveUI view. The ViewModel dependency property
 * is mirrored into DataContext so the XAML bindings follow it. Each time the view is activated,
 * mainGrid fades in from transparent. Subscriptions made in the constructor go into one
 * CompositeDisposable, which Dispose releases once.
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
    /// Interaction logic for DefaultAudioSettingsView.xaml
    /// </summary>
    public partial class DefaultAudioSettingsView : UserControl, IViewFor<DefaultAudioSettingsViewModel>, IDisposable
    {
        public DefaultAudioSettingsView()
        {
            InitializeComponent();
            // Keeps DataContext in step with every later assignment to ViewModel. This
            // subscription lives until Dispose, not only while the view is active.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);

                // Resetting to 0 on every activation makes the panel fade in again each time it is
                // shown, not only the first time.
                mainGrid.Opacity = 0;
                // ContextIdle ranks below layout and render priorities, so the fade is queued
                // behind that pending work instead of running inside the activation callback.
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
        /// The disposed flag makes repeated calls harmless. Only the explicit Dispose path, with
        /// disposing true, releases the subscriptions and drops the reference to them.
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

        ~DefaultAudioSettingsView()
        {
            // Passes false so the finalizer never touches the managed disposables.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion


        private CompositeDisposable disposables = new CompositeDisposable();
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(DefaultAudioSettingsViewModel), typeof(DefaultAudioSettingsView));
        public DefaultAudioSettingsViewModel ViewModel { get => (DefaultAudioSettingsViewModel)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as DefaultAudioSettingsViewModel; }
    }
}
