/*
 * Shows an embedded-browser help window whose size and position are computed from the owner's
 * screen or from the element that opened it, and blocks until it closes. ShowHelp sets the view
 * model's address and derives a 16:9 size from the owner's height. It then tries placements in
 * order: centered in the working area unless wall style applies, beside the trigger element in
 * wall style, and bottom-centered for the Studio SKU. If none applies it falls back to
 * CenterOwner. The browser control is disposed and cleared when the window unloads.
 */
#region

using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Fennedor.Helpers;
using Splat;

#endregion

namespace Fennedor.Reactiv.Controls.Views.Dialogs.HelpDialogs
{
    public partial class HelpBrowserDialog : Window, Fennedor.Reactiv.ViewModels.Dialogs.HelpDialogs.IHelpBrowser, IDisposable
    {
        #region Other Methods        

        ///--------------------------------------------------------------------------------------------------        
        public async void ShowHelp(Window owner, string url = null, Action callbackAfterClose = null)
        {
            // The closed-state message at the end is also sent when the owner or screen is missing
            // and nothing is shown.
            ReactiveUI.MessageBus.Current.SendMessage(new Fennedor.Events.WindowDialogOpenStateEvent(true));

            // Queued at ContextIdle priority; the await finishes only after the dialog closes,
            // because ShowDialog blocks inside the callback.
            await Dispatcher.InvokeAsync(() =>
            {
                // A null owner returns without showing the dialog or invoking the callback.
                if (owner == null)
                {
                    return;
                }

                // The address is only set for a non-blank url and when DataContext is the help
                // view model; a malformed url makes the Uri constructor throw.
                if (DataContext is Fennedor.Reactiv.ViewModels.Dialogs.HelpDialogs.HelpBrowserDialogViewModel vm && !string.IsNullOrWhiteSpace(url))
                {
                    vm.Address = new Uri(url);
                }

                var screen = Screen.FromWindow(owner);
                if (screen == null)
                {
                    return;
                }

                var targetClient = screen.WorkingArea;
                var clientW = targetClient.Width / screen.DpiScale.X;
                var clientH = targetClient.Height / screen.DpiScale.Y;

                // 80% of the owner's height when it is Normal, otherwise 80% of the working area;
                // then clamped to at least 600 and at most the area, e.g. owner 1000 gives 800.
                var height = owner.WindowState == WindowState.Normal
                    ? owner.ActualHeight * 0.8
                    : clientH * 0.8;

                height = Math.Min(Math.Max(height, 600), clientH);

                if (Fennedor.Reactiv.AppInfo.Instance.ProductSku == Fennedor.Reactiv.Enums.ProductSku.Studio)
                {
                    // Studio shrinks the height by a further 10% and clamps it again, e.g. 800
                    // becomes 720.
                    height = Math.Min(Math.Max(height * 0.9, 600), clientH);
                }

                // 720 high gives 1280 wide; if the area is only 1200 wide, width becomes 1200 and
                // height 675, which may fall below the 600 minimum.
                var width = height * (16.0 / 9.0);

                if (width > clientW)
                {
                    width = clientW;
                    height = width / (16.0 / 9.0);
                }

                Owner = owner;
                Width = width;
                Height = height;

                var placed = false;

                var ps = Splat.Locator.Current.GetService<Fennedor.Reactiv.PlayerSettings>();
                var isWallStudio = Fennedor.Reactiv.AppInfo.Instance.ProductSku == Fennedor.Reactiv.Enums.ProductSku.Studio;
                // Wall style applies for the Studio SKU or when the player settings enable it for
                // this dialog; missing settings count as disabled.
                var wallStyle = isWallStudio || (ps?.WallStyleDialogPlacement?.TutorialBrowserDialog == true);

                if (!wallStyle && screen != null)
                {
                    try
                    {
                        var wa = screen.WorkingArea;
                        // Centers the window in the working area, converting the area's origin
                        // from device pixels to window units.
                        var startLeft = (wa.Left / screen.DpiScale.X) + ((clientW - width) / 2.0);
                        var startTop = (wa.Top / screen.DpiScale.Y) + ((clientH - height) / 2.0);

                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left = startLeft;
                        Top = startTop;
                        placed = true;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (Browser != null)
                    {
                        // Browser is null once the window has unloaded, hence the check.
                        Browser.ZoomFactor = isWallStudio ? 0.8 : 1.0;
                    }
                }
                catch
                {
                }

                if (wallStyle)
                {
                    try
                    {
                        UiPlacement.EnsureHooked();

                        // Only trigger records from the last 3 seconds are accepted.
                        var freshness = TimeSpan.FromSeconds(3);

                        var triggerRectPx = System.Windows.Rect.Empty;
                        if (UiPlacement.TryGetLastTriggerRectScreen(freshness, out var triggerClickWindow, out var triggerRectScreenPx) &&
                            triggerRectScreenPx != System.Windows.Rect.Empty)
                        {
                            triggerRectPx = triggerRectScreenPx;
                        }
                        else if (UiPlacement.TryGetLastTrigger(freshness, out var triggerElement) && triggerElement != null)
                        {
                            try
                            {
                                // Falls back to RenderSize and then to 1, so the trigger rectangle
                                // never has zero size.
                                var width0 = triggerElement.ActualWidth;
                                if (width0 <= 0) width0 = triggerElement.RenderSize.Width;
                                if (width0 <= 0) width0 = 1;

                                var height0 = triggerElement.ActualHeight;
                                if (height0 <= 0) height0 = triggerElement.RenderSize.Height;
                                if (height0 <= 0) height0 = 1;

                                var p0 = triggerElement.PointToScreen(new Point(0, 0));
                                var p1 = triggerElement.PointToScreen(new Point(width0, height0));
                                triggerRectPx = new System.Windows.Rect(p0, p1);
                            }
                            catch
                            {
                            }
                        }
                        // The screen of the trigger rectangle is preferred; with no rectangle or
                        // no match the owner's screen is used.
                        var triggerScreen = triggerRectPx != System.Windows.Rect.Empty ? Screen.FromRectangle(triggerRectPx) : null;
                        if (triggerScreen == null)
                        {
                            triggerScreen = screen;
                        }

                        if (triggerRectPx != System.Windows.Rect.Empty && triggerScreen != null)
                        {
                            var triggerRect = new System.Windows.Rect(
                                triggerRectPx.Left / triggerScreen.DpiScale.X,
                                triggerRectPx.Top / triggerScreen.DpiScale.Y,
                                triggerRectPx.Width / triggerScreen.DpiScale.X,
                                triggerRectPx.Height / triggerScreen.DpiScale.Y);

                            var workingArea = triggerScreen.WorkingArea;

                            var waLeft = workingArea.Left / triggerScreen.DpiScale.X;
                            var waTop = workingArea.Top / triggerScreen.DpiScale.Y;
                            var waRight = waLeft + (workingArea.Width / triggerScreen.DpiScale.X);
                            var waBottom = waTop + (workingArea.Height / triggerScreen.DpiScale.Y);

                            // Placed 12 units right of the trigger, or left of it if that
                            // overflows; e.g. trigger right 1500, width 1280, area right 1920
                            // gives 1512 + 1280 > 1908, so it moves left.
                            var left = triggerRect.Right + 12;
                            if (left + width > waRight - 12)
                            {
                                left = triggerRect.Left - width - 12;
                            }

                            // The right clamp runs last, so it wins over the left margin when the
                            // window is too wide.
                            if (left < waLeft + 12)
                            {
                                left = waLeft + 12;
                            }

                            if (left + width > waRight - 12)
                            {
                                left = waRight - width - 12;
                            }

                            // Top-aligned with the trigger; the bottom clamp runs last, so it wins
                            // over the top margin.
                            var top = triggerRect.Top;
                            if (top < waTop + 12)
                            {
                                top = waTop + 12;
                            }

                            if (top + height > waBottom - 12)
                            {
                                top = waBottom - height - 12;
                            }

                            WindowStartupLocation = WindowStartupLocation.Manual;
                            Left = left;
                            Top = top;
                            placed = true;
                        }
                    }
                    catch
                    {
                    }
                }

                // Studio fallback: horizontally centered with the bottom edge on the working
                // area's bottom and no margin.
                if (!placed && Fennedor.Reactiv.AppInfo.Instance.ProductSku == Fennedor.Reactiv.Enums.ProductSku.Studio && screen != null)
                {
                    try
                    {
                        var wa = screen.WorkingArea;
                        var waLeft = wa.Left / screen.DpiScale.X;
                        var waTop = wa.Top / screen.DpiScale.Y;

                        var left = waLeft + ((clientW - width) / 2.0);
                        var waBottom = waTop + (wa.Height / screen.DpiScale.Y);
                        var top = waBottom - height;

                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left = left;
                        Top = top;
                        placed = true;
                    }
                    catch
                    {
                    }
                }

                if (!placed)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }

                // Blocks until closed; then the callback runs, followed by Dispose.
                ShowDialog();

                callbackAfterClose?.Invoke();
                Dispose();
            }, DispatcherPriority.ContextIdle);

            ReactiveUI.MessageBus.Current.SendMessage(new Fennedor.Events.WindowDialogOpenStateEvent(false));
        }



        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
        }

        /// <summary>
        /// Hides the minimize button once the window handle exists.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            WindowHelper.HideMinimizeButton(this);
        }
        #endregion Other Methods

        private bool disposedValue = false;
        private EventHandler<CefSharp.JavascriptMessageReceivedEventArgs> JSHandler = null;
        public HelpBrowserDialog()
        {
            InitializeComponent();
            Loaded += HelpBrowserDialog_Loaded;

            Unloaded += HelpBrowserDialog_Unloaded;
        }

        private void HelpBrowserDialog_Loaded(object sender, RoutedEventArgs e)
        {
            this.IsBusySpinner.Visibility = Visibility.Visible;
        }

        private void HelpBrowserDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            // The field is cleared after disposal, so later code must check Browser for null.
            Browser.Dispose();
            Browser = null;
        }

        /// <summary>
        /// Only records that disposal happened; further calls change nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
