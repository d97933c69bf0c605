/*
 * Sets up a launcher background control. When the AppInfo flag IsIwbSku is false, it replaces the
 * layered sky, cloud and mountain elements with one static image. Once the control has loaded, it
 * also copies the PlayerSettings LauncherBackground value into the LauncherViewModel held in
 * DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using System.Reactive.Disposables;
using Fennedor.Reactiv;
using Fennedor.Reactiv.ViewModels;

namespace ReactivParallax
{
    public partial class ParallaxContainer_Ixrovel : UserControl
    {
        public ParallaxContainer_Ixrovel()
        {
            InitializeComponent();
        }
    }

    public partial class ParallaxContainer : UserControl
    {
        private CompositeDisposable disposables;

        public ParallaxContainer()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The layered elements are removed from ImageContainer rather than hidden, so they
            // leave the visual tree of this instance. Loaded is hooked only in this branch, so the
            // background sync never runs when IsIwbSku is true.
            if (!AppInfo.Instance.IsIwbSku)
            {
                StaticImage.Visibility = Visibility.Visible;
                ImageContainer.Children.Remove(SkyBg);
                ImageContainer.Children.Remove(BGClouds);
                ImageContainer.Children.Remove(Mountains);
                ImageContainer.Children.Remove(FGClouds);
                ImageContainer.Children.Remove(FGCloud);

                Loaded += ParallaxContainer_Loaded;
            }
        }

        private void ParallaxContainer_Loaded(object sender, RoutedEventArgs e)
        {
            disposables = new CompositeDisposable();

            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            // DataContext is read once, at load time. If it is not a LauncherViewModel then, no
            // subscription is made and later DataContext changes are not picked up.
            var vm = DataContext as LauncherViewModel;
            if (vm != null)
                playerSettings.WhenAnyValue(x => x.LauncherBackground).Subscribe(x =>
                {
                    // WhenAnyValue emits the current value on subscribe, so the path is set at
                    // once and then again on each change of LauncherBackground.
                    vm.LauncherBackgroundPath = playerSettings.LauncherBackground;
                }).DisposeWith(disposables);
        }
    }
}
