/*
 * A settings panel bound to TouchScreenSettingsViewModel: it mirrors the ViewModel dependency
 * property into DataContext, sizes its Viewbox from the PlayerSettings scale factor once at
 * construction, and fades its main grid in on each activation. Its subscriptions live in a
 * CompositeDisposable that the dispose pattern at the end releases.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Settings;


namespace Fennedor.Reactiv.Views
{
    public partial class TouchScreenSettingsView : UserControl, IViewFor<TouchScreenSettingsViewModel>, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(TouchScreenSettingsViewModel), typeof(TouchScreenSettingsView));
        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();
        public TouchScreenSettingsView()
        {
            this.InitializeComponent();
            this.WhenAnyValue<TouchScreenSettingsView, TouchScreenSettingsViewModel>(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(this.disposables);

            // PlayerSettings comes from the Splat locator and its scale factor is read only here,
            // so later changes to it do not resize this view; a factor of 1.5 gives a Viewbox
            // width range of 652.5 to 1305.
            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            Viewbox.MinWidth = 435 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 870 * playerSettings.UIScaleFactor;

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(this.mainGrid);
                this.mainGrid.Opacity = 0.0;
                // Deferred to ContextIdle so the fade from zero opacity begins only after pending
                // layout and render work.
                this.Dispatcher.BeginInvoke(new Action(delegate ()
                {   
                    UIAnimationHelper.OpacityToAnimator(this.mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(this.disposables);
        }
        public TouchScreenSettingsViewModel ViewModel
        {
            get
            {
                return (TouchScreenSettingsViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                this.SetValue(ViewModelProperty, value);
            }
        }

        object IViewFor.ViewModel
        {
            get
            {
                return this.ViewModel;
            }

            set
            {
                // Uses as, so an object of another type sets ViewModel to null instead of
                // throwing.
                this.ViewModel = value as TouchScreenSettingsViewModel;
            }
        }

        /// <summary>
        /// The disposed flag makes repeated calls no-ops; the subscriptions are released only on
        /// the Dispose path, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.disposables.Dispose();
                }

                this.disposed = true;
            }
        }
        ~TouchScreenSettingsView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // The work is already done, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
    }
}
