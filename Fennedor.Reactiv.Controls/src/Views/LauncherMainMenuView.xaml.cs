/*
 * Plays the launcher menu's staged fade-and-slide intro and opens browser shortcuts through the
 * web help service. Loaded binds the LauncherMainMenuViewModel from DataContext, subscribes to
 * each browser shortcut's URL requests and to the menu service's return-to-menu requests, and
 * starts the intro at duration 1.0. Unloaded disposes all of those subscriptions and drops the
 * transforms. StartIntroAnim follows the same steps as in LauncherMainMenuIwbView.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Splat;
using Fennedor.Reactiv.Resources.Services;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;

using static Fennedor.Reactiv.Controls.UIAnimationHelper;
using static Fennedor.Reactiv.Views.LauncherAnimationHelper;

namespace Fennedor.Reactiv.Views
{
    public partial class LauncherMainMenuView : UserControl
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly CubicEase ease = new CubicEase();

        public LauncherMainMenuView()
        {
            InitializeComponent();

            Loaded += HuddleMainMenuView_Loaded;
            Unloaded += HuddleMainMenuView_Unloaded;
        }

        private void HuddleMainMenuView_Unloaded(object sender, RoutedEventArgs e)
        {
            MainMenu = null;
            YouTubeTranslate = null;
            ChromeTranslate = null;
            // Clear disposes both the shortcut subscriptions and the menu subscription, but keeps
            // the collection reusable for the next Loaded.
            disposables.Clear();
        }

        public LauncherMainMenuViewModel ViewModel { get; private set; }

        public MainMenuViewModel MainMenu { get; private set; }

        private TranslateTransform YouTubeTranslate;
        public TranslateTransform ChromeTranslate { get; private set; }

        private void HuddleMainMenuView_Loaded(object sender, RoutedEventArgs e)
        {
            // If DataContext is not a LauncherMainMenuViewModel, the method returns below and
            // leaves the view at opacity 0 with no subscriptions.
            Opacity = 0;

            ViewModel = DataContext as LauncherMainMenuViewModel;
            var svcMenu = Locator.Current.GetService<IApplicationMenuService>();
            if (ViewModel == null)
            {
                return;
            }

            // The first delegate subscribes to a shortcut's OpenWebURL, so each emitted URL opens
            // through ShowHelp with no callback; the second delegate does nothing. The inner
            // subscriptions go into the same composite, so Unloaded ends them too.
            ViewModel.BrowserAppShortcuts.ActOnEveryObject(appShortcut =>
            {
                appShortcut.OpenWebURL.Subscribe((x) => Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(x, null, false)).DisposeWith(disposables);
            }, appShortcut =>
            {
            }).DisposeWith(disposables);

            YouTubeTranslate = new TranslateTransform();
            ChromeTranslate = new TranslateTransform();
            MainMenu = Locator.Current.GetService<MainMenuViewModel>();
            StartIntroAnim(1.0);
            svcMenu.RequestedToSuiteLauncher.Subscribe(x =>
            {
                if (x.ToMenu)
                {
                    StartIntroAnim(x.Duration);
                }
            }).DisposeWith(disposables);
        }

        private void StartIntroAnim(double duration)
        {
            // Each fade takes half the requested seconds and the steps are staggered by half a
            // fade; duration 2.0 gives 1000 ms fades that start 500 ms apart.
            var dur = (int)(duration * 1000 * 0.50);
            var delay = (int)(dur * 0.5);
            ReleaseOpacityAnimator(this);
            Opacity = 0;
            ReleaseOpacityAnimator(ButtonBg);
            ReleaseOpacityAnimator(StageButton);
            ReleaseOpacityAnimator(ScribbleButton);
            if (AppInfo.Instance.UseHuddle)
            {
                ReleaseOpacityAnimator(HuddleButton);
                HuddleButton.Opacity = 0;
            }
            else
            {
                // When Huddle is off, the button is collapsed and never faded in.
                HuddleButton.Visibility = Visibility.Collapsed;
            }
            ButtonBg.Opacity = 0;
            StageButton.Opacity = 0;
            ScribbleButton.Opacity = 0;
            ReleaseAnimationFromTransform(YouTubeTranslate);
            ReleaseAnimationFromTransform(ChromeTranslate);
            // The slides start two thirds of the grid width off to the left; a 1200-wide grid
            // gives X = -800.
            var width = ParentGrid.ActualWidth / 1.50;
            YouTubeTranslate.X = -width;
            ChromeTranslate.X = -width;
            // Each stage starts from the previous fade's completion callback. Inside ButtonBg's
            // callback, the remaining buttons and slides are spaced by Task.Delay, and the two
            // slides always take 1000 ms.
            OpacityToAnimator(this, 1.0, dur, () =>
            {
                OpacityToAnimator(ButtonBg, 1.0, dur, async () =>
                {
                    OpacityToAnimator(StageButton, 1.0, dur, null);
                    await Task.Delay(delay);
                    OpacityToAnimator(ScribbleButton, 1.0, dur, null);
                    await Task.Delay(delay);
                    if (AppInfo.Instance.UseHuddle)
                    {
                        OpacityToAnimator(HuddleButton, 1.0, dur, null);
                    }
                    TranslateTransformToAnimator(YouTubeTranslate, 0, 0, 1000, ease, () =>
                    {
                    });
                    await Task.Delay(delay);
                    TranslateTransformToAnimator(ChromeTranslate, 0, 0, 1000, ease, () =>
                    {
                    });
                });
            });
        }

    }
}
