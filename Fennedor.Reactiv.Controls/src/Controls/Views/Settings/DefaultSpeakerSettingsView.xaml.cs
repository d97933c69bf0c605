/*
 * Shows a DefaultSpeakerSettingsViewModel in a view that keeps its DataContext equal to its
 * ViewModel, so the XAML bindings follow whichever view model is assigned. Each time the view
 * becomes active, it also fades mainGrid in. Both subscriptions are held in the disposables field
 * and end when Dispose(true) runs, through a guarded dispose pattern with a finalizer.
 */
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    public partial class DefaultSpeakerSettingsView : UserControl, IViewFor<DefaultSpeakerSettingsViewModel>, IActivatableView, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(DefaultSpeakerSettingsViewModel), typeof(DefaultSpeakerSettingsView));

        public DefaultSpeakerSettingsViewModel ViewModel
        {
            get { return (DefaultSpeakerSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // The as cast turns a value of any other type into null rather than throwing.
            set { ViewModel = value as DefaultSpeakerSettingsViewModel; }
        }

        private CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed = false;

        public DefaultSpeakerSettingsView()
        {
            InitializeComponent();
            // WhenAnyValue emits the current ViewModel at once and then each later change, so
            // DataContext never lags behind it.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            // Each activation sets mainGrid to transparent, then queues the fade to full opacity
            // at ContextIdle priority so that it runs after pending layout and render work.
            this.WhenActivated(d =>
            {
                // Fade in
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0d;
                this.Dispatcher.BeginInvoke(new Action(() => { UIAnimationHelper.OpacityToAnimator(mainGrid, 1d, UIAnimationHelper.SETTINGS_FADE_TIME); }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        #region Dispose
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing; disposables is only disposed when
            // called from Dispose(), not from the finalizer.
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

        ~DefaultSpeakerSettingsView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
