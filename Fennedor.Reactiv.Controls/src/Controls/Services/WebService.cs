/*
 * Forwards WPF mouse, touch and manipulation input to a CefSharp ChromiumWebBrowser by converting
 * positions into browser-local coordinates and sending CEF mouse, touch and wheel events through
 * the browser host. Each input method first checks that the browser exists and is initialized, and
 * otherwise returns without sending anything. After a release, CheckForInputFieldsInWebPageFocused
 * asks the page which element has focus and shows or closes the on-screen keyboard, recording the
 * field's screen rectangle for placement. A completed manipulation starts a decaying scroll driven
 * by CompositionTarget.Rendering and can navigate back or forward on horizontal swipes; Dispose
 * detaches that render hook and drops both references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

using CefSharp;
using CefSharp.Wpf;
using CefSharp.Enums;
using CefSharp.Structs;

using Fennedor.Reactiv.ViewModels;

using Fennedor.Input;
using Splat;
using System.Runtime.InteropServices.WindowsRuntime;

using ReactiveUI;

using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Fennedor.Reactiv.Controls.Services
{
    public class WebService : ReactiveObject, IDisposable
    {
        ChromiumWebBrowser browser; 
        /// <summary>
        /// Keyed by touch device id; WebTouchGestureUp removes the entry for the released touch.
        /// </summary>
        Dictionary<int, TouchInfo> touchDictionary = new Dictionary<int, TouchInfo>();
        IWebViewModel ViewModel;
        Point startingPoint = new Point(0, 0);
        public const int CLICKCANCELDISTANCE = 50;
        public const int NAVIGATIONCANCELDISTANCE = 100;

        /// <summary>
        /// Set by the caller; WebMouseMove reads it to decide whether moves carry the left-button
        /// flag.
        /// </summary>
        public ReactivPointerArgs.EventType lastInputDeviceType { get; set; }

        /// <summary>
        /// Only stores the two references; it subscribes to nothing, so input reaches the browser
        /// only when a caller invokes the Web* methods.
        /// </summary>
        public WebService( 
            ChromiumWebBrowser simpleBrowser, 
        IWebViewModel browserViewModel)
        {
            browser = simpleBrowser;
            ViewModel = browserViewModel;
            return;
        }
        
        /// <summary>
        /// Remembers where a touch started and whether it is currently down.
        /// </summary>
        public class TouchInfo
        {
            public TouchInfo(Point p)
            {
                startPoint = p;
            }
            public Point startPoint { get; set; }
            public bool TouchDown { get; set; }
        }

        /// <summary>
        /// Runs as async void, so callers continue immediately and the keyboard opens or closes
        /// later, once the page has answered. When the clicked WPF element hosts an annotation, the
        /// keyboard is closed instead, so that no keyboard appears for text annotations. For any
        /// other non-null element, the page's focused node name decides the outcome: INPUT or
        /// TEXTAREA shows the keyboard, and anything else closes it.
        /// </summary>
        public static async void CheckForInputFieldsInWebPageFocused(object clickedWPFElement, 
            ChromiumWebBrowser browser
        )
        {
            if (Locator.Current.GetService<PlayerSettings>().EnableOnScreenKeyboard)
            { // open on screen keybords if an html file containes a form input with keyboard open handling enabled
                ContentControl elem = clickedWPFElement as ContentControl;
                //ignore the event signal if new element is already an annotation => may cause trouble to show a edit keyboard for text annotations
                if (elem != null && elem.Content is AnnotationViewModel)
                    Locator.Current.GetService<OnScreenKeyboardService>().CloseKeyboard();
                else if (clickedWPFElement != null)
                { 
                    // Script failures and missing services land in the catch and are logged under
                    // this method's name instead of escaping the async void method.
                    try
                    {
                        //show not wehn text field loses focussed but if another field or button is clicked
                        var result = (await browser.EvaluateScriptAsync("(() => { var element = document.activeElement; return element.nodeName; })();")).Result as string;
                        // nodeName is upper case for HTML elements, and the result is null when
                        // the script does not return a string, which leads to the close branch.
                        if (result == "INPUT" || result == "TEXTAREA")
                        {
                            OnScreenKeyboardService keyboardService = Locator.Current.GetService<OnScreenKeyboardService>();

                            // Try to get the active element's bounding rect in device pixels and map to screen
                            try
                            {
                                // The page returns left|top|right|bottom|devicePixelRatio as one
                                // string, or null when there is no focused element or the script
                                // throws.
                                var rectResponse = (await browser.EvaluateScriptAsync("(() => {   try {     var el = document.activeElement;     if (!el || !el.getBoundingClientRect) return null;     var r = el.getBoundingClientRect();     var dpr = window.devicePixelRatio || 1;     return `${r.left}|${r.top}|${r.right}|${r.bottom}|${dpr}`;   } catch (e) { return null; } })();"))?.Result as string;
                                if (!string.IsNullOrWhiteSpace(rectResponse))
                                {
                                    var parts = rectResponse.Split('|');
                                    // Fewer than five parts or any failed parse skips storing the
                                    // rectangle, but the keyboard is still shown below.
                                    if (parts.Length >= 5)
                                    {
                                        double l, t, r, b, dpr;
                                        // Parsed with the invariant culture because JavaScript
                                        // formats numbers with a dot, which a comma-decimal
                                        // culture would reject.
                                        if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out l) &&
                                            double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out t) &&
                                            double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r) &&
                                            double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b) &&
                                            double.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dpr))
                                        {
                                            // Guards against a zero or negative ratio that would
                                            // collapse the rectangle.
                                            if (dpr <= 0) dpr = 1.0;

                                            // map DIP relative to WebView origin to device pixels, then to screen pixels via PointToScreen
                                            var screenOrigin = browser.PointToScreen(new Point(0,0));
                                            // Example: screen origin (100,200), rect 10,20,110,40
                                            // and dpr 1.5 give screen corners (115,230) and
                                            // (265,260).
                                            var rect = new Rect(
                                                new Point(screenOrigin.X + l * dpr, screenOrigin.Y + t * dpr),
                                                new Point(screenOrigin.X + r * dpr, screenOrigin.Y + b * dpr)
                                            );

                                            // Store on helper so UiPlacement can use it when the keyboard appears
                                            var win = Window.GetWindow(browser);
                                            Fennedor.Helpers.UiPlacement.SetLastTriggerRectScreen(rect, win);
                                        }
                                    }
                                }
                            }
                            catch { }

                            // Reached whether or not the rectangle lookup succeeded, because the
                            // inner catch swallows its errors.
                            keyboardService.ShowKeyboard();

                            keyboardService = null;
                        }
                        else
                        {
                            Locator.Current.GetService<OnScreenKeyboardService>().CloseKeyboard();
                        }
                    }
                    catch(Exception e)
                    {
                        LogHost.Default.Error(e.Message, "CheckForInputFieldsInWebPageFocused");
                    }
                }
            }
        }

        /// <summary>
        /// Treats a WPF touch move as a plain mouse move with no button flag, so the page sees
        /// hovering rather than dragging.
        /// </summary>
        public void InjectTouchMove(TouchEventArgs e)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            TouchPoint p = e.GetTouchPoint(wb);
            if (p == null)
                return;

            Point point = p.Position;
            var browserObj = wb.GetBrowser();
            if (browserObj == null)
                return;
            var browserHost = browserObj.GetHost();
            if (browserHost == null)
                return;
            // Coordinates are truncated to whole pixels, as CEF mouse events take integers.
            browserHost.SendMouseMoveEvent((int)point.X, (int)point.Y, false, CefEventFlags.None);
            return;
        }

        /// <summary>
        /// Starts a CEF touch sequence for this pointer id. It focuses the browser first so that
        /// the page can receive keyboard input that follows.
        /// </summary>
        public void WebTouchDown(ReactivPointerArgs e)
        {

            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;

            if (wb == null || !wb.IsBrowserInitialized)
                return;

            if (!wb.IsFocused)
                wb.Focus();

            Point p = e.GetPosition(wb);

            var cefFocus = new TouchEvent();
            cefFocus.Id = e.Id;
            cefFocus.X = (float)p.X;
            cefFocus.Y = (float)p.Y;
            cefFocus.Type = CefSharp.Enums.TouchEventType.Pressed;

            wb.GetBrowser()?.GetHost()?.SendTouchEvent(cefFocus);
        }

        /// <summary>
        /// Continues the touch sequence for the same id; the angle and radii are fixed, so the page
        /// sees the same small contact size on every move.
        /// </summary>
        public void WebTouchMove(ReactivPointerArgs e)
        {

            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            Point p = e.GetPosition(wb);

            TouchEvent cefFocus = new TouchEvent();
            cefFocus.Id = e.Id;
            cefFocus.X = (float)p.X;
            cefFocus.Y = (float)p.Y;
            cefFocus.RotationAngle = 0.0f;
            cefFocus.RadiusX = 2.0f;
            cefFocus.RadiusY = 1.0f;
            cefFocus.Type = TouchEventType.Moved;

            wb.GetBrowser()?.GetHost()?.SendTouchEvent(cefFocus);

        }

        /// <summary>
        /// Ends the touch sequence at the release position and then runs the focused-field check,
        /// so tapping a text field can open the on-screen keyboard.
        /// </summary>
        public void WebTouchUp(ReactivPointerArgs e)
        {

            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            //the guest 2020 setup the cefsharp ignores the mouse focus if mouse event is triggered after touch event, need to be manually focused again
            //so this hack makes it possible to focus with touch up, this is done to fix a keyboard problem in webpages, if app is not the guest 2020 don't execute
            if (AppInfo.Instance.CurrentApp == AppID.Guest2020)
                wb.Focus();

            Point p = e.GetPosition(wb);

            TouchEvent cefFocus = new TouchEvent();
            cefFocus.Id = e.Id;
            cefFocus.X = (float)p.X;
            cefFocus.Y = (float)p.Y;
            cefFocus.Type = CefSharp.Enums.TouchEventType.Released;

            wb.GetBrowser()?.GetHost()?.SendTouchEvent(cefFocus);
            CheckForInputFieldsInWebPageFocused(e.Device.Target, wb);
            return;
        }

        /// <summary>
        /// Releases the pointer's id at the fixed point (1,1) instead of its real position, closing
        /// that touch sequence in CEF without a meaningful location.
        /// </summary>
        public void WebCancelTouchUp(ReactivPointerArgs e)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;
            TouchEvent cefFocus = new TouchEvent();
            cefFocus.Id = e.Id;
            cefFocus.X = (float)1;
            cefFocus.Y = (float)1;
            cefFocus.Type = CefSharp.Enums.TouchEventType.Released;


            wb.GetBrowser()?.GetHost()?.SendTouchEvent(cefFocus);
        }

        /// <summary>
        /// Same as the pointer overload but needs only the id and releases at (0,0), for callers
        /// that no longer have the event arguments.
        /// </summary>
        public void WebCancelTouchUp(int TouchID)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;
            TouchEvent cefFocus = new TouchEvent();
            cefFocus.Id = TouchID;
            cefFocus.X = (float)0;
            cefFocus.Y = (float)0;
            cefFocus.Type = CefSharp.Enums.TouchEventType.Released;


            wb.GetBrowser()?.GetHost()?.SendTouchEvent(cefFocus);
        }

        /// <summary>
        /// Sends a left press (mouseUp false) with a click count of 1 after always focusing the
        /// browser; pair it with WebLeftMouseUp or WebCancelLeftMouseUp so that CEF does not keep
        /// the button down.
        /// </summary>
        public void WebLeftMouseDown(ReactivPointerArgs e)
        {

            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            wb.Focus();

            Point p = e.GetPosition(wb);
            var browserObj = wb.GetBrowser();
            if (browserObj == null)
                return;
            var browserHost = browserObj.GetHost();
            if (browserHost == null)
                return;
            browserHost.SendMouseClickEvent((int)p.X, (int)p.Y, MouseButtonType.Left,
               false, 1, CefEventFlags.LeftMouseButton);
            return;
        }

        public void WebMouseMove(Fennedor.Input.ReactivPointerArgs e)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            Point p = e.GetPosition(wb);
            var browserObj = wb.GetBrowser();
            if (browserObj == null)
                return;
            var browserHost = browserObj.GetHost();
            if (browserHost == null)
                return;
            // After touch input the move is sent without the left-button flag, so CEF does not
            // treat finger-driven mouse moves as a drag.
            var flags = CefEventFlags.LeftMouseButton;
            if (lastInputDeviceType == ReactivPointerArgs.EventType.Touch)
            {
                flags = CefEventFlags.None;
            }
            browserHost.SendMouseMoveEvent((int)p.X, (int)p.Y, false/*mouseLeave*/, flags);

            return;
        }

        /// <summary>
        /// Sends the left release at the pointer position; the focused-field check runs even when
        /// the host is unavailable and the release could not be sent.
        /// </summary>
        public void WebLeftMouseUp(ReactivPointerArgs e)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            Point p = e.GetPosition(wb);
            var browserObj = wb.GetBrowser();
            var browserHost = browserObj?.GetHost();
            if (browserHost != null)
                browserHost.SendMouseClickEvent((int)p.X, (int)p.Y, MouseButtonType.Left,
                    true, 1, CefEventFlags.LeftMouseButton);

            CheckForInputFieldsInWebPageFocused(e.Device.Target, wb);
            return;
        }

        /// <summary>
        /// Releases the left button at (0,0) to end a press without a meaningful position.
        /// </summary>
        public void WebCancelLeftMouseUp()
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;
            var browserObj = wb.GetBrowser();
            if (browserObj == null)
                return;
            var browserHost = browserObj.GetHost();
            if (browserHost == null)
                return;
            browserHost.SendMouseClickEvent(0, 0, MouseButtonType.Left,
                true, 1, CefEventFlags.LeftMouseButton);
        }

        public void WebMouseWheelScroll(System.Windows.Input.MouseWheelEventArgs e)
        {

            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;

            if (wb == null || !wb.IsBrowserInitialized)
                return;

            Point p = e.GetPosition(wb);

            IBrowserHost browserHost = wb.GetBrowserHost();
            if (browserHost == null)
                return;
            // Passes the WPF wheel delta unchanged as the vertical delta and 0 horizontally, so
            // one standard notch of 120 scrolls one CEF step.
            browserHost.SendMouseWheelEvent((int)p.X,
                (int)p.Y, 0, e.Delta, CefEventFlags.MiddleMouseButton);
            return;
        }

        /// <summary>
        /// Touch counterpart of the pointer press: the touch point becomes a left mouse press, and
        /// the method stops early when no touch point is available.
        /// </summary>
        public void WebLeftMouseDown(TouchEventArgs e)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            wb.Focus();

            TouchPoint p = e.GetTouchPoint(wb);
            if (p == null)
                return;
            Point point = p.Position;
            var browserObj = wb.GetBrowser();
            if (browserObj == null)
                return;
            var browserHost = browserObj.GetHost();
            if (browserHost == null)
                return;

            browserHost.SendMouseClickEvent((int)point.X, (int)point.Y, MouseButtonType.Left,
                false, 1, CefEventFlags.LeftMouseButton);
            return;
        }

        /// <summary>
        /// Mouse move without button flags, for moves that come from touch.
        /// </summary>
        public void WebTouchMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            Point p = e.GetPosition(wb);
            var browserObj = wb.GetBrowser();
            if (browserObj == null)
                return;
            var browserHost = browserObj.GetHost();
            if (browserHost == null)
                return;
            browserHost.SendMouseMoveEvent((int)p.X, (int)p.Y, false, CefEventFlags.None);

            return;
        }

        /// <summary>
        /// Touch counterpart of WebLeftMouseUp; it passes e.Source to the focused-field check
        /// instead of a pointer target.
        /// </summary>
        public void WebLeftMouseUp(TouchEventArgs e)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            //the guest 2020 setup the cefsharp ignores the mouse focus if mouse event is triggered after touch event, need to be manually focused again
            //so this hack makes it possible to focus with touch up, this is done to fix a keyboard problem in webpages, if app is not the guest 2020 don't execute
            if (AppInfo.Instance.CurrentApp == AppID.Guest2020)
                wb.Focus();

            TouchPoint p = e.GetTouchPoint(wb);
            if (p == null)
                return;
            Point point = p.Position;
            var browserObj = wb.GetBrowser();
            var browserHost = browserObj?.GetHost();
            if (browserHost != null)
                browserHost.SendMouseClickEvent((int)point.X, (int)point.Y, MouseButtonType.Left,
                    true, 1, CefEventFlags.LeftMouseButton);

            CheckForInputFieldsInWebPageFocused(e.Source, wb);
            return;
        }

        /// <summary>
        /// Its signature matches a System.Timers Elapsed handler. It sends a mouse move to
        /// startingPoint, which stays at (0,0) because nothing in this class changes it.
        /// </summary>
        void GenerateMouseMove(Object source, System.Timers.ElapsedEventArgs e)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;
            IBrowserHost browserHost = wb.GetBrowserHost();
            if (browserHost == null)
                return;
            browserHost.SendMouseMoveEvent((int)startingPoint.X, (int)startingPoint.Y, false, CefEventFlags.None);
            return;
        }


        /// <summary>
        /// Releases the touch at the current mouse position rather than at the touch point. It then
        /// forgets the touch in touchDictionary, where Remove on an absent id does nothing.
        /// </summary>
        public void WebTouchGestureUp(TouchEventArgs e)
        {

            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (wb == null || !wb.IsBrowserInitialized)
                return;

            Point p = System.Windows.Input.Mouse.GetPosition(wb);

            TouchEvent cefFocus = new TouchEvent();
            cefFocus.Id = e.TouchDevice.Id;
            cefFocus.X = (float)p.X;
            cefFocus.Y = (float)p.Y;
            cefFocus.Type = CefSharp.Enums.TouchEventType.Released;

            // Tries up to five sends; after each exception it blocks the calling thread for
            // NAVIGATIONCANCELDISTANCE milliseconds (100) before retrying, and it stops at the
            // first send that does not throw.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    wb.GetBrowserHost()?.SendTouchEvent(cefFocus);
                }
                catch
                {
                    System.Threading.Thread.Sleep(NAVIGATIONCANCELDISTANCE);
                    continue;
                }

                break;
            }
            touchDictionary.Remove(e.TouchDevice.Id);
        }


        /// <summary>
        /// Scroll speed in pixels per frame, set by WebManipCompleted and reduced by drag on every
        /// rendered frame.
        /// </summary>
        double velocity;
        double drag = 0.98;

        /// <summary>
        /// Called once per rendered frame while subscribed. It returns before decaying while the
        /// browser is not initialized, so the velocity is kept until then. Example: a final Y
        /// velocity of -2 gives 10; frame one scrolls by 9 (9.8 truncated), and on about frame 35
        /// the value drops below 5. That frame unsubscribes but still scrolls once more by 4.
        /// </summary>
        void UpdateVelocity(object sender, EventArgs e)
        {
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
           
            if (wb == null || !wb.IsBrowserInitialized)
                return;
            velocity *= drag;

            if (Math.Abs(velocity) < 5)
            {
                CompositionTarget.Rendering -= UpdateVelocity;
            }

            if (wb.CanExecuteJavascriptInMainFrame)
            {
                // A positive velocity scrolls the page down and a negative one scrolls it up;
                // truncation to int sends 0 once the magnitude is below 1.
                string script = "window.scrollBy(" + 0.ToString() + "," + ((int)velocity).ToString() + ");";
                wb.ExecuteScriptAsync(script);
            }


        }

        /// <summary>
        /// Turns the end of a manipulation into inertial scrolling and horizontal swipe navigation.
        /// The Y velocity is multiplied by -5, so moving the finger upward scrolls the page down.
        /// </summary>
        public void WebManipCompleted(ManipulationCompletedEventArgs e)
        {
            if (ViewModel == null)
                return;
            IWebViewModel webView = ViewModel;
            ChromiumWebBrowser wb = (ChromiumWebBrowser)browser;
            if (webView == null || wb == null || !wb.IsBrowserInitialized)
                return;

            IBrowser ibrowser = wb.GetBrowser();
            if (ibrowser == null)
                return;

            var dragX = e.TotalManipulation.Translation.X;
            var dragY = e.TotalManipulation.Translation.Y;
            velocity = e.FinalVelocities.LinearVelocity.Y * -5;

            // Removing before adding keeps exactly one subscription even when manipulations finish
            // back to back.
            CompositionTarget.Rendering -= UpdateVelocity;
            CompositionTarget.Rendering += UpdateVelocity;

            // A vertical drag of more than 100 in either direction counts as a scroll, not a
            // swipe, so navigation is skipped while the inertial scroll still runs.
            if (dragY > NAVIGATIONCANCELDISTANCE || dragY < -NAVIGATIONCANCELDISTANCE)
            {
                return;
            }
            // The gesture flags are set only around the navigation call and are cleared right
            // after it, even when navigation was not possible.
            if (SimpleGestureHelper.SwipeRight(dragX, e.FinalVelocities.LinearVelocity.X)) //Swipe from left to right
            {
                if (ibrowser.CanGoForward)
                {
                    ViewModel.RightGestureActive = true;
                    ibrowser.GoForward();
                }
                webView.RightGestureActive = false;
                return;
            }
            else if (SimpleGestureHelper.SwipeLeft(dragX, e.FinalVelocities.LinearVelocity.X))//Swipe Right to Left
            {
                if (ibrowser.CanGoBack)
                {
                    webView.LeftGestureActive = true;
                    wb.Back();
                }
                webView.LeftGestureActive = false;
                return;
            }
        }

        /// <summary>
        /// Polls the view model flag up to 20 times, 100 ms apart, so it gives up after roughly two
        /// seconds and returns whatever the flag is at that point; a null view model returns false
        /// at once.
        /// </summary>
        static public async Task<bool> WaitForBrowserIniitialization(IWebViewModel webViewModel)
        {
            if (webViewModel == null)
                return false;

            if (webViewModel.IsBrowserInitialized == false)
            {
                for (int i = 0; i < 20; i++)
                {
                    if (webViewModel.IsBrowserInitialized == true)
                        break;
                    await Task.Delay(NAVIGATIONCANCELDISTANCE);
                }
               
            }


            return webViewModel.IsBrowserInitialized;
        }

        /// <summary>
        /// CompositionTarget.Rendering is a static event, so an attached UpdateVelocity would keep
        /// this instance alive and scrolling. After the references are nulled, every input method
        /// returns early.
        /// </summary>
        public void Dispose()
        {
            CompositionTarget.Rendering -= UpdateVelocity;
            ViewModel = null;
            browser = null;
        }
    }

}
