/*
 * Shows the default pen settings: the constructor binds ViewModel into DataContext and bounds the
 * Viewbox width by the player UI scale factor. Each activation hides the main panel and queues a
 * fade back in. Subscriptions live in the disposables field for the view's lifetime.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;
using MaterialDesignThemes.Wpf;

using Splat;
using Fennedor.Reactiv.Controls;

namespace Fennedor.Reactiv.Views
{
    public partial class DefaultPenSettingsView : UserControl, IViewFor<DefaultPenSettingsViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(DefaultPenSettingsViewModel), typeof(DefaultPenSettingsView));
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Resolved once from the Splat locator as the view is built; the constructor reads
        /// UIScaleFactor from it, so PlayerSettings must already be registered.
        /// </summary>
        private PlayerSettings PlayerSettings { get; } = Locator.Current.GetService<PlayerSettings>();

        public DefaultPenSettingsView()
        {
            this.InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(this.disposables);

            this.Viewbox.MinWidth = 307d * this.PlayerSettings.UIScaleFactor;
            // Min and max bounds let the Viewbox autosize; at a factor of 2 it ranges from 614 to
            // 1226.
            this.Viewbox.MaxWidth = 613d * this.PlayerSettings.UIScaleFactor;

            this.WhenActivated(d =>
            {
                // Release existing opacity animator to avoid conflicting animations
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);

                // Reset on each activation so the view fades in every time it is shown; the
                // ContextIdle dispatch defers the fade until higher-priority layout and render
                // work is done.
                this.mainStackPanel.Opacity = 0;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UIAnimationHelper.OpacityToAnimator(this.mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                System.Reactive.Disposables.Disposable.Create(() =>
                {
                })
                .DisposeWith(d);
            })
            .DisposeWith(this.disposables);
        }

        public DefaultPenSettingsViewModel ViewModel
        {
            get { return (DefaultPenSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return this.ViewModel; }
            set { this.ViewModel = (DefaultPenSettingsViewModel)value; }
        }
    }
}
