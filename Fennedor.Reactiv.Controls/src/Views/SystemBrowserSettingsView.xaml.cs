/*
 * Code-behind for a system browser settings panel. It binds its view model to DataContext and
 * sizes its Viewbox from the PlayerSettings scale factor. On each activation it fades the main
 * grid in and collapses the quick-launch group unless the application reports the IwbSku flag.
 * Disposal releases the binding and activation subscriptions once.
 */
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using MessageBox = System.Windows.MessageBox;
using Process = System.Diagnostics.Process;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for SystemBrowserSettingsView.xaml
    /// </summary>
    public partial class SystemBrowserSettingsView : UserControl, IViewFor<SystemBrowserSettingsViewModel>, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed = false;

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(SystemBrowserSettingsViewModel), typeof(SystemBrowserSettingsView));

        public SystemBrowserSettingsView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            // With a UIScaleFactor of 1.5, the allowed width runs from 700.5 to 1399.5.
            Viewbox.MinWidth = 467 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 933 * playerSettings.UIScaleFactor;

            this.WhenActivated((CompositeDisposable d) =>
            {
                // Release animator and animate using hardware rendering (according to WPF documentation)
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0;

                // Nothing in this class sets the group visible again, so once collapsed it stays
                // collapsed across later activations.
                if (!AppInfo.Instance.IsIwbSku)
                {
                    QuickLaunchGrp.Visibility = Visibility.Collapsed;
                }

                // Queued at ContextIdle so the fade begins after the collapse and pending layout
                // have been processed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UIAnimationHelper.OpacityToAnimator(mainGrid, 1,
                        UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() => { }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        public SystemBrowserSettingsViewModel ViewModel
        {
            // Reading uses a direct cast, while the interface setter below uses as, so a value of
            // another type is stored as null.
            get => (SystemBrowserSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as SystemBrowserSettingsViewModel;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second Dispose a no-op. The finalizer passes false, which leaves
            // the managed subscriptions untouched.
            if (!this.disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }
                this.disposed = true;
            }
        }

        ~SystemBrowserSettingsView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
