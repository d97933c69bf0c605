/*
 * Code-behind for a keyboard settings panel. Besides the usual view-model binding, scaled Viewbox
 * sizing and fade-in, a button opens a floating on-screen keyboard. That click hides the on-screen
 * keyboard tab, sends a remote-connect popup event on the MessageBus, and shows the pop-out
 * keyboard. It then positions the keyboard view held by OnScreenKeyboardService and sets the
 * limits it may be dragged within. Any mouse-up inside the view hides the pop-out again.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using Point = System.Windows.Point;
using Screen = Fennedor.Helpers.Screen;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for HtmlKeyboardSettingsView.xaml
    /// </summary>
    public partial class HtmlKeyboardSettingsView : UserControl, IViewFor<HtmlKeyboardSettingsViewModel>, IDisposable
    {
        /// <summary>
        /// Holds the DataContext binding and the activation registration; Dispose(true) releases
        /// them.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed = false;

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(HtmlKeyboardSettingsViewModel), typeof(HtmlKeyboardSettingsView));

        public HtmlKeyboardSettingsViewModel ViewModel
        {
            // Uses as, so a value of another type reads as null instead of throwing.
            get => GetValue(ViewModelProperty) as HtmlKeyboardSettingsViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as HtmlKeyboardSettingsViewModel;
        }

        /// <summary>
        /// Resolved once from the Splat locator at construction; both the click path and the
        /// mouse-up override read it.
        /// </summary>
        public FloatingKeyboardViewModel KeyboardStatusViewModel { get; set; } = Splat.Locator.Current.GetService<FloatingKeyboardViewModel>();

        public HtmlKeyboardSettingsView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            Viewbox.MinWidth = 400 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 800 * playerSettings.UIScaleFactor;

            this.WhenActivated((CompositeDisposable d) =>
            {
                // Release animator and animate using hardware rendering (according to WPF documentation)
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                // Each activation restarts the fade from zero, and ContextIdle lets pending layout
                // finish first.
                mainGrid.Opacity = 0;
                Dispatcher.BeginInvoke(new Action(() => {
                    UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                Disposable.Create(() => { }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            // Preview mouse-up tunnels from the root, so releasing the mouse anywhere within this
            // view hides the pop-out keyboard before child controls see the event.
            this.KeyboardStatusViewModel.ShowPopOutKeyboard = false;
        }

        private async void KeyboardStatusButton_Click(object sender, RoutedEventArgs e)
        {
            // async void matches the event handler signature; the popup work runs after a 100 ms
            // delay.
            await KeyboardStatusPopup();
        }

        private async Task KeyboardStatusPopup()
        {
            await Task.Delay(100);
            KeyboardStatusViewModel.ShowOnScreenKeyboardTab = false;

            MessageBus.Current.SendMessage<ShowRemoteConnectPopupEvent>(new ShowRemoteConnectPopupEvent(true));

            KeyboardStatusViewModel.ShowPopOutKeyboard = true;

            var window = Window.GetWindow(this);
            // Half the window's actual size, taken as an offset from this control's origin, is the
            // reference point converted to screen coordinates below.
            var target = new Point(window.ActualWidth / 2, window.ActualHeight / 2);

            var dpi = Screen.GetDpiFromVisual(this);
            var screen = Fennedor.Helpers.Screen.FromVisual(this);

            var point = this.PointToScreen(target);
            // Dividing by dpi/96 turns physical pixels into 96-dpi units; X = 1500 at 144 dpi
            // becomes 1000.
            point.X = point.X / (dpi.X / 96);
            point.Y = point.Y / (dpi.Y / 96);

            // The base keyboard size is 1030 by 350, scaled by the size multiplier. With a
            // multiplier of 1.2 that is 1236 by 420, so the offsets move back 618 and 210 to
            // centre the keyboard on the point.
            double keyboardWidth = 1030 * ViewModel.PlayerSettings.OnScreenKeyboardSizeMultiplier;
            double keyboardHeight = 350 * ViewModel.PlayerSettings.OnScreenKeyboardSizeMultiplier;
            point.X -= keyboardWidth / 2;
            point.Y -= keyboardHeight / 2;

            // The pop-out keyboard is the one the keyboard service holds for the current owner.
            var keyboardView = Locator.Current.GetService<OnScreenKeyboardService>().KeyboardView;
            keyboardView.HorizontalOffset = point.X;
            keyboardView.VerticalOffset = point.Y;

            this.RestrictKeyboardBounds();
        }

        private void RestrictKeyboardBounds()
        {
            var screen = Screen.FromVisual(this);

            double keyboardWidth = 1030 * ViewModel.PlayerSettings.OnScreenKeyboardSizeMultiplier;
            double keyboardHeight = 350 * ViewModel.PlayerSettings.OnScreenKeyboardSizeMultiplier;

            // The vertical limits span the screen's top and bottom edges scaled to 96 dpi; the
            // keyboard height is not subtracted.
            double minYOffset = screen.Bounds.Top / (screen.Dpi.Y / 96);
            double maxYOffset = screen.Bounds.Bottom / (screen.Dpi.Y / 96);

            // The right limit leaves room for the keyboard width plus 10. For example, Right 1920
            // at 96 dpi with multiplier 1 gives (1920 - 1040) / 1 = 880.
            double maxXOffset = (screen.Bounds.Right - (keyboardWidth + 10)) / (screen.Dpi.X / 96);
            double minXOffset = (screen.Bounds.Left) / (screen.Dpi.X / 96);

            // These are the limits the keyboard can be dragged within.
            if (Locator.Current.GetService<OnScreenKeyboardService>().KeyboardView is Fennedor.Reactiv.Controls.Views.FloatingReactivKeyboardView keyboardView)
            {
                // maxTop takes the minimum Y and maxLeft takes the minimum X. When the service
                // holds a view of another type, no limits are set.
                keyboardView.maxTop = minYOffset;
                keyboardView.maxBottom = maxYOffset;
                keyboardView.maxRight = maxXOffset;
                keyboardView.maxLeft = minXOffset;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Skips the call when the composite has already been disposed elsewhere.
                    if (this.disposables != null && !this.disposables.IsDisposed)
                    {
                        this.disposables.Dispose();
                    }
                }
                this.disposed = true;
            }
        }

        ~HtmlKeyboardSettingsView()
        {
            // The finalizer passes false, so managed subscriptions are left alone and only the
            // flag is set.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after explicit disposal prevents the finalizer from running
            // again.
            System.GC.SuppressFinalize(this);
        }
    }
}
