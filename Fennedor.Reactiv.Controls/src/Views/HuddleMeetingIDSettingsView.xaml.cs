/*
 * Presents a HuddleMeetingIDSettingsViewModel and fades its main grid in each time ReactiveUI
 * activates the view. The constructor binds ViewModel to DataContext and sizes the Viewbox from
 * the PlayerSettings scale factor, which is read once at construction. It also registers the
 * activation handler. Both subscriptions go into one CompositeDisposable that Dispose releases.
 */
using System;
using System.Reactive.Disposables;
using ReactiveUI;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls;
using System.Windows.Threading;
using Splat;
using System.Reactive;
using Fennedor.Helpers;
using Fennedor.Reactiv.Resources;

namespace Fennedor.Reactiv.Views
{
    public partial class HuddleMeetingIDSettingsView : UserControl, IViewFor<HuddleMeetingIDSettingsViewModel>, IDisposable
    {
        private bool disposed = false;
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public HuddleMeetingIDSettingsView()
        {
            InitializeComponent();

            // Copies ViewModel into DataContext so XAML bindings resolve against it; setting
            // ViewModel to null clears DataContext as well.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            // The width range scales linearly: a factor of 1.5 gives MinWidth 300 and MaxWidth
            // 600.
            Viewbox.MinWidth = 200 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 400 * playerSettings.UIScaleFactor;


            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                // Opacity is set to 0 before the fade is queued, so every activation starts from
                // fully transparent.
                mainGrid.Opacity = 0.0;
                // ContextIdle is below Render priority, so the fade starts only after pending
                // layout and render work has run.
                Dispatcher.BeginInvoke(new Action(() => { 
                    UIAnimationHelper.OpacityToAnimator(mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), DispatcherPriority.ContextIdle);

                System.Reactive.Disposables.Disposable.Create(() => { }).DisposeWith(d);
            }).DisposeWith(disposables);

        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(HuddleMeetingIDSettingsViewModel), typeof(HuddleMeetingIDSettingsView));

        public HuddleMeetingIDSettingsViewModel ViewModel {
            get => (HuddleMeetingIDSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel {
            get => ViewModel;
            // A value of any other type becomes null here instead of throwing.
            set => ViewModel = value as HuddleMeetingIDSettingsViewModel;
        }

        #region IDispose

        /// <summary>
        /// The disposed flag turns repeated calls into no-ops, and the subscriptions are released
        /// only on the explicit path, since the finalizer passes false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }
                disposed = true;
            }
        }

        ~HuddleMeetingIDSettingsView()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing)
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing)
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
