/*
 * Shows a GFXSettingsViewModel in a view whose DataContext follows its ViewModel. The Viewbox
 * width range is scaled by the UIScaleFactor from the PlayerSettings service, and mainGrid fades
 * in on each activation. The subscriptions are held in the disposables field until Dispose(true)
 * runs, through a guarded dispose pattern with a finalizer.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    public partial class GFXSettingsView : UserControl, IViewFor<GFXSettingsViewModel>, IActivatableView, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(GFXSettingsViewModel), typeof(GFXSettingsView));

        public GFXSettingsViewModel ViewModel
        {
            get { return (GFXSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // The as cast turns a value of any other type into null rather than throwing.
            set { ViewModel = value as GFXSettingsViewModel; }
        }

        private CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed = false;

        public GFXSettingsView()
        {
            InitializeComponent();
            // DataContext gets the current ViewModel at once and every later change.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
            // The scale factor is read once here, so later changes do not reach the limits; with a
            // factor of 1.5 the width range is 411 to 850.5.
            Viewbox.MinWidth = 274 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 567 * playerSettings.UIScaleFactor;

            // Each activation makes mainGrid transparent, then queues the fade to full opacity at
            // ContextIdle priority, after pending layout and render work.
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
            if (!disposed)
            {
                // Repeated calls do nothing, and the finalizer path leaves disposables alone.
                if (disposing)
                {
                    disposables.Dispose();
                    disposables = null;
                }
                disposed = true;
            }
        }

        ~GFXSettingsView()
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
