/*
 * Shows a CefSharp browser sized to 22/30 of the primary screen and turns mouse drags on a touch
 * border into page scrolling. Move events while the button is held are forwarded as mouse-wheel
 * events. A release after a drag starts inertial scrolling through script on each render frame. A
 * release without a drag is forwarded as a left click. The DataContext binding lives in
 * disposables, which the private Dispose releases after closing the browser.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CefSharp;
using CefSharp.Wpf;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
    public partial class WhatsNewBrowserDialogView : UserControl, IViewFor<WhatsNewBrowserDialogViewModel>
    {
        private CompositeDisposable disposables = new CompositeDisposable();
        public WhatsNewBrowserDialogView()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
            SetParameters();
        }
        /// <summary>
        /// True from mouse down until mouse up or leave; gates move handling.
        /// </summary>
        private bool touchEnable = false;
        /// <summary>
        /// Set by any move while pressed; tells MouseUp whether to start inertia or send a click.
        /// </summary>
        private bool fromMove = false;
        private Point StartPos;
        /// <summary>
        /// Last vertical move delta in pixels (start minus current), reused as the scroll step per
        /// frame.
        /// </summary>
        private double velocity = 0;
        /// <summary>
        /// Per-frame decay factor; a velocity of 20 falls below 0.5 after about 183 frames, about
        /// three seconds at 60 frames per second.
        /// </summary>
        private double drag = 0.98;
        private void UpdateVelocity(object sender, EventArgs e)
        {
            velocity *= drag;
            // The handler unhooks itself once the speed drops under 0.5, yet still sends this
            // frame's scroll, which truncates to zero.
            if (Math.Abs(velocity) < 0.5)
            {
                CompositionTarget.Rendering -= UpdateVelocity;
            }
            var script = "window.scrollBy(" + 0.ToString() + "," + ((int)velocity).ToString() + ");";
            if (WebDialog.IsVisible)
            {
                WebDialog.ExecuteScriptAsync(script);
            }
        }

        private void WebDialogTouchBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A new press stops any running inertia and resets its speed.
            CompositionTarget.Rendering -= UpdateVelocity;
            velocity = 0;
            StartPos = e.GetPosition(WebDialog);
            touchEnable = true;
        }

        private void WebDialogTouchBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (touchEnable == true)
            {
                Point uie = e.GetPosition(WebDialog);
                // The differences are negated for wheel deltas: start Y 100 and current Y 110 give
                // diffY -10 and a wheel delta of +10.
                var diffX = (int)(StartPos.X - uie.X);

                var diffY = (int)(StartPos.Y - uie.Y);
                velocity = (StartPos.Y - uie.Y);

                WebDialog.GetBrowserHost().SendMouseWheelEvent(new MouseEvent((int)StartPos.X, (int)StartPos.Y, CefEventFlags.None), (int)Math.Round(diffX * -1.0), (int)Math.Round(diffY * -1.0));
                // Resetting the start point makes each move send only its increment.
                StartPos = e.GetPosition(WebDialog);
                fromMove = true;
            }

        }

        private void WebDialogTouchBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving ends the drag but keeps fromMove, so a later release still starts inertia.
            touchEnable = false;
        }

        private void WebDialogTouchBorder_MouseUp(object sender, MouseButtonEventArgs e)
        {
            touchEnable = false;
            if (fromMove == true)
            {
                fromMove = false;
                CompositionTarget.Rendering += UpdateVelocity;
            }
            else
            {
                // A press and release without movement becomes a down and up left click at the
                // pointer's browser coordinates.
                Point uie = e.GetPosition(WebDialog);
                WebDialog.GetBrowserHost()
                    .SendMouseClickEvent((int)uie.X, (int)uie.Y, MouseButtonType.Left, false, 1, CefEventFlags.LeftMouseButton);
                WebDialog.GetBrowserHost()
                    .SendMouseClickEvent((int)uie.X, (int)uie.Y, MouseButtonType.Left, true, 1, CefEventFlags.LeftMouseButton);
            }        
        }

        private void SetParameters()
        {
            var height = SystemParameters.PrimaryScreenHeight;
            var width = SystemParameters.PrimaryScreenWidth;

            // For example, a 1080 by 1920 screen gives a 792 by 1408 window.
            WebDialogWindow.Height = (int)(height * (22.0 / 30.0));
            WebDialogWindow.Width = (int)(width * (22.0 / 30.0));
        }

        private void Dispose()
        {
            // Forces the browser to close before the binding subscription is released.
            WebDialog.GetBrowser().CloseBrowser(true);
            disposables.Dispose();
        }
        #region Define the dependency properties

        public WhatsNewBrowserDialogViewModel ViewModel
        {
            get { return (WhatsNewBrowserDialogViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (WhatsNewBrowserDialogViewModel)value; }
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(WhatsNewBrowserDialogViewModel), typeof(WhatsNewBrowserDialogView), new PropertyMetadata(null));
        #endregion
    }
}
