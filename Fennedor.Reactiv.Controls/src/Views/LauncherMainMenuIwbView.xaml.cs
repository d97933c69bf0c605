/*
 * Runs the launcher menu's intro animation and opens meeting details when a calendar event is
 * picked. On Loaded it takes a LauncherMainMenuViewModel from DataContext, creates the two slide
 * transforms and plays the intro at duration 1.0. It replays the intro each time the menu service
 * asks to go to the menu; Unloaded drops those objects and disposes the subscription.
 * StartIntroAnim chains fades and slides through completion callbacks and Task.Delay, and
 * ButtonBg_SizeChanged switches the button panel between rows and columns.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Splat;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.Controls.Views.Controls;
using Fennedor.Reactiv.Resources.Services;
using Fennedor.Reactiv.Services;
using Fennedor.Services;

using static Fennedor.Reactiv.Controls.UIAnimationHelper;
using static Fennedor.Reactiv.Views.LauncherAnimationHelper;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for LauncherMainMenuIwbView.xaml
    /// </summary>
    public partial class LauncherMainMenuIwbView : UserControl
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Resolved once, at construction, so every selected meeting reuses and overwrites this
        /// same dialog view model.
        /// </summary>
        private readonly MeetingDetailsDialogViewModel launcher = Locator.Current.GetService<MeetingDetailsDialogViewModel>();
        private readonly CubicEase ease = new CubicEase();

        public LauncherMainMenuIwbView()
        {
            InitializeComponent();


            Loaded += HuddleMainMenuView_Loaded;
            Unloaded += HuddleMainMenuView_Unloaded;

            EventControl.EventSelected += async (CalendaeEventArgs args) =>
            {
                var cm = args.Meeting;
                // Self-invite meetings open no dialog. The dialog's bool result is not used.
                if (cm.MeetingType != Enums.MeetingTypeEnum.SelfInvite)
                {
                    launcher.Meeting = cm;
                    await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<bool>(launcher);
                }
            };
        }

        public LauncherMainMenuViewModel ViewModel { get; private set; }

        public MainMenuViewModel MainMenu { get; private set; }

        private TranslateTransform YouTubeTranslate;
        public TranslateTransform ChromeTranslate { get; private set; }

        private void HuddleMainMenuView_Unloaded(object sender, RoutedEventArgs e)
        {
            MainMenu = null;
            YouTubeTranslate = null;
            ChromeTranslate = null;
            // Clear disposes the menu-request subscription but leaves the collection usable, so a
            // later Loaded can add a new one.
            disposables.Clear();
        }

        private void HuddleMainMenuView_Loaded(object sender, RoutedEventArgs e)
        {
            // The view is hidden before the DataContext check, so a view without a
            // LauncherMainMenuViewModel stays invisible and gets no subscription.
            Opacity = 0;

            ViewModel = DataContext as LauncherMainMenuViewModel;
            var svcMenu = Locator.Current.GetService<IApplicationMenuService>();
            if (ViewModel == null)
            {
                return;
            }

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
            // Each fade lasts half the requested seconds, in milliseconds, and the steps are
            // staggered by half a fade. For example, duration 1.0 gives dur 500 and delay 250.
            var dur = (int)(duration * 1000 * 0.50);
            var delay = (int)(dur * 0.5);
            // Each element's animator is released before its opacity is reset to 0, so a replay
            // starts every element from hidden.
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
                // Without Huddle the button is collapsed and never faded in; nothing in this view
                // makes it visible again.
                HuddleButton.Visibility = Visibility.Collapsed;
            }
            ButtonBg.Opacity = 0;
            StageButton.Opacity = 0;
            ScribbleButton.Opacity = 0;
            ReleaseAnimationFromTransform(YouTubeTranslate);
            ReleaseAnimationFromTransform(ChromeTranslate);
            // Both transforms start two thirds of the grid width to the left and then slide to 0;
            // a 900-wide grid gives X = -600.
            var width = ParentGrid.ActualWidth / 1.50;
            YouTubeTranslate.X = -width;
            ChromeTranslate.X = -width;
            // Timeline for duration 1.0: the view fades from 0 to 500 ms and ButtonBg from 500 to
            // 1000 ms. Stage starts at 1000 ms and Scribble at 1250 ms. Huddle and the first slide
            // start at 1500 ms and the second slide at 1750 ms. The slides take a fixed 1000 ms
            // whatever the duration.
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

        private void ButtonBg_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // This is the width left for the viewbox after its side margins. Below the viewbox's
            // MinWidth the buttons stack vertically with a taller height cap. For example,
            // ButtonBg 500 wide with margins of 20 and 20 leaves 460; with a MinWidth of 480 that
            // selects vertical and MaxHeight 350.
            if (ButtonBg.ActualWidth - (ButonBgViewBox.Margin.Left + ButonBgViewBox.Margin.Right) < ButonBgViewBox.MinWidth)
            {
                AppBtnsWrapPanel.Orientation = Orientation.Vertical;
                ButonBgViewBox.MaxHeight = 350;
            }
            else
            {
                AppBtnsWrapPanel.Orientation = Orientation.Horizontal;
                ButonBgViewBox.MaxHeight = 280;
            }
        }
    }
}
