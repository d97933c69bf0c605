/*
 * Shows the background media settings, fades them in on every activation and, when IsIwbSku is
 * set, restores the list selection from the view model. The constructor binds ViewModel into
 * DataContext, shows one of two grids, and sizes the pro Viewbox by the player UI scale factor.
 * Subscriptions live in the disposables field for the view's lifetime.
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
using System.Windows.Threading;

namespace Fennedor.Reactiv.Views
{
    public partial class BackgroundMediaSettingsView : UserControl, IViewFor<BackgroundMediaSettingsViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(BackgroundMediaSettingsViewModel), typeof(BackgroundMediaSettingsView));

        private CompositeDisposable disposables = new CompositeDisposable();
        public BackgroundMediaSettingsView()
        {
            this.InitializeComponent();

            // Mirrors every ViewModel change, including null, into DataContext so the XAML
            // bindings follow whichever view model is assigned.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(this.disposables);

            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            // Exactly one of IWBGrid and PROGrid ends up visible, because the two checks cover
            // both values of IsIwbSku.
            if (AppInfo.Instance.IsIwbSku)
            {
                IWBGrid.Visibility = Visibility.Visible;
                PROGrid.Visibility = Visibility.Collapsed;
            }

            if (!AppInfo.Instance.IsIwbSku)
            {
                IWBGrid.Visibility = Visibility.Collapsed;
                PROGrid.Visibility = Visibility.Visible;

                // do not use Width proeprty, use min and max to allow autosizing
                ViewboxPro.MinWidth = 525d * playerSettings.UIScaleFactor;
                // Both limits scale with UIScaleFactor; at a factor of 1.5 the Viewbox sizes
                // itself between 787.5 and 1462.5.
                ViewboxPro.MaxWidth = 975d * playerSettings.UIScaleFactor;
            }

            this.WhenActivated(d =>
            {
                // Release existing opacity animator to avoid conflicting animations
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);

                // Starting at 0 hides the content until the queued fade runs; ContextIdle priority
                // lets pending layout and render work go first.
                this.mainStackPanel.Opacity = 0;

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UIAnimationHelper.OpacityToAnimator(this.mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), DispatcherPriority.ContextIdle);

                if (AppInfo.Instance.IsIwbSku)
                {
                   int counter = 0;
                   bool isFound = false;
                   // Uses the position of the first video whose ThumbnailPath equals the selected
                   // video's as the list index, which assumes the list shows BackgroundVideos in
                   // the same order.
                   foreach (var currentItem in this.ViewModel.BackgroundVideos)
                   {
                     if(currentItem.ThumbnailPath == this.ViewModel.SelectedBackgroundVideo?.ThumbnailPath)
                     {
                        this.BackgroundVideoList.SelectedIndex = counter;
                        isFound = true;
                        break;
                     }
                     counter++;
                   }

                   // With no match, for example when nothing is selected and every path is set,
                   // the first entry is selected.
                   if(!isFound)
                   {
                     this.BackgroundVideoList.SelectedIndex = 0;
                   }
                }
                
                System.Reactive.Disposables.Disposable.Create(() =>
                {
                })
                .DisposeWith(d);
            })
            .DisposeWith(this.disposables);
        }

        public BackgroundMediaSettingsViewModel ViewModel
        {
            get { return (BackgroundMediaSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return this.ViewModel; }
            set { this.ViewModel = (BackgroundMediaSettingsViewModel)value; }
        }

        private void PlaySelectedVideo()
        {
          UIAnimationHelper.OpacityToAnimator(this.mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
        }
    }
}
