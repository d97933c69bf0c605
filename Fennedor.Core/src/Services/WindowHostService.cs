/*
 * Builds WPF host windows around view models and shows them either modeless or as modal dialogs.
 * Every path wraps the view model in a WindowHostViewModel and passes it to CreateHostWindow,
 * which builds a WindowHostView. CreateHostWindow picks the content host, applies the owner and
 * taskbar rules, can schedule placement near the element that triggered the window, and hands the
 * view model a session or a tracking object. ShowCore shows the window without waiting.
 * ShowDialogCore blocks until the dialog closes, announces its open state on the MessageBus and
 * converts DialogResultEx to TResult. The static HostedWindowClosed event and the ForceClose
 * stream connect windows to code outside this class.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using System.Reactive.Linq;
using Fennedor.Views;
using Fennedor.Helpers;
using ReactiveUI;
using Fennedor.Events;
using Fennedor.ViewModels;
using Splat;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Interfaces;
using Fennedor.Controls;
using System.Windows.Media;
using System.Linq;
using Forms=System.Windows.Forms;
using Application = System.Windows.Application;

namespace Fennedor.Services
{
    /// <summary>
    /// The public overloads only fill in defaults (a fresh WindowHostSettings, a null owner, a null
    /// contract) and forward to ShowCore, ShowDialogCore or the private GetSession. The Async forms
    /// run that work through UIThreadHelper.RunAsync.
    /// </summary>
    public class WindowHostService : IWindowHostService
    {
        /// <summary>
        /// Static, so one event serves every instance. It is raised only from the Closed handler
        /// built in CreateHostWindow. That handler exists only when the hosted view model
        /// implements IWindowHostSessionRequired and ForceClose was set when the window was
        /// created.
        /// </summary>
        public static event EventHandler HostedWindowClosed;

        public System.Windows.WindowStartupLocation StartupLocation { get; set; } = System.Windows.WindowStartupLocation.CenterScreen;

        /// <summary>
        /// Read once, while each window is being built. Setting or replacing it later does not
        /// affect windows that already exist. A value on it closes each subscribed window whose
        /// view model does not implement IDisallowAutoWindowClose.
        /// </summary>
        public IObservable<Unit> ForceClose { get; set; }

        /// <summary>
        /// Returns a session around a window that has been created but not shown. The caller
        /// decides when to call Show or ShowDialogAsync on it. No contract name is passed, so view
        /// lookup uses a null contract.
        /// </summary>
        public IWindowHostSession GetSession(
            WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel)
        {

            return GetSession(settings, ownerViewModel, viewModel, null);
        }

        public void Show(IReactiveObject viewModel)
        {
            ShowCore(new WindowHostSettings(), null, viewModel, null);
        }

        public void Show(IReactiveObject viewModel, string contractName)
        {
            ShowCore(new WindowHostSettings(), null, viewModel, contractName);
        }

        public void Show(WindowHostSettings settings, IReactiveObject viewModel)
        {
            ShowCore(settings, null, viewModel, null);
        }

        public void Show(WindowHostSettings settings, IReactiveObject viewModel, string contractName)
        {
            ShowCore(settings, null, viewModel, contractName);
        }

        public void Show(IReactiveObject ownerViewModel, IReactiveObject viewModel)
        {
            ShowCore(new WindowHostSettings(), ownerViewModel, viewModel, null);
        }

        public void Show(IReactiveObject ownerViewModel, IReactiveObject viewModel, string contractName)
        {
            ShowCore(new WindowHostSettings(), ownerViewModel, viewModel, contractName);
        }

        public void Show(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel)
        {
            ShowCore(settings, ownerViewModel, viewModel, null);
        }

        public void Show(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel, string contractName)
        {
            ShowCore(settings, ownerViewModel, viewModel, contractName);
        }

        /// <summary>
        /// The window is modeless, so the queued work ends once the window is shown, not when it
        /// closes.
        /// </summary>
        public Task ShowAsync(IReactiveObject viewModel)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ShowCore(new WindowHostSettings(), null, viewModel, null);
            });
        }

        public Task ShowAsync(IReactiveObject viewModel, string contractName)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ShowCore(new WindowHostSettings(), null, viewModel, contractName);
            });
        }

        public Task ShowAsync(WindowHostSettings settings, IReactiveObject viewModel)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ShowCore(settings, null, viewModel, null);
            });
        }

        public Task ShowAsync(WindowHostSettings settings, IReactiveObject viewModel, string contractName)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ShowCore(settings, null, viewModel, contractName);
            });
        }

        public Task ShowAsync(IReactiveObject ownerViewModel, IReactiveObject viewModel)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ShowCore(new WindowHostSettings(), ownerViewModel, viewModel, null);
            });
        }

        public Task ShowAsync(IReactiveObject ownerViewModel, IReactiveObject viewModel, string contractName)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ShowCore(new WindowHostSettings(), ownerViewModel, viewModel, contractName);
            });
        }

        public Task ShowAsync(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ShowCore(settings, ownerViewModel, viewModel, null);
            });
        }

        public Task ShowAsync(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel, string contractName)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ShowCore(settings, ownerViewModel, viewModel, contractName);
            });
        }

        /// <summary>
        /// Blocks until the dialog closes. For a value-type TResult with no result set, the caller
        /// gets default(TResult).
        /// </summary>
        public TResult ShowDialog<TResult>(IReactiveObject<TResult> viewModel)
        {
            return ShowDialogCore(new WindowHostSettings(), null, viewModel, null);
        }

        public TResult ShowDialog<TResult>(IReactiveObject<TResult> viewModel, string contractName)
        {
            return ShowDialogCore(new WindowHostSettings(), null, viewModel, contractName);
        }

        /// <summary>
        /// The ShowDialog overloads that take settings go through UIThreadHelper.Run. The overloads
        /// without settings call ShowDialogCore directly on the caller's thread.
        /// </summary>
        public TResult ShowDialog<TResult>(WindowHostSettings settings, IReactiveObject<TResult> viewModel)
        {
            return UIThreadHelper.Run(() =>
            {
                return ShowDialogCore(settings, null, viewModel, null);
            }); 
        }

        public TResult ShowDialog<TResult>(WindowHostSettings settings, IReactiveObject<TResult> viewModel, string contractName)
        {
            return UIThreadHelper.Run(() =>
            {
                return ShowDialogCore(settings, null, viewModel, contractName);
            });            
        }

        public TResult ShowDialog<TResult>(IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel)
        {
            return ShowDialogCore(new WindowHostSettings(), ownerViewModel, viewModel, null);
        }

        public TResult ShowDialog<TResult>(IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel, string contractName)
        {
            return ShowDialogCore(new WindowHostSettings(), ownerViewModel, viewModel, contractName);
        }

        public TResult ShowDialog<TResult>(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel)
        {
            return UIThreadHelper.Run(() =>
            {
                return ShowDialogCore(settings, ownerViewModel, viewModel, null);
            });
        }

        public TResult ShowDialog<TResult>(WindowHostSettings settings, IReactiveObject ownerViewModel,
            IReactiveObject<TResult> viewModel, string contractName)
        {
            return UIThreadHelper.Run(() =>
            {
                return ShowDialogCore(settings, ownerViewModel, viewModel, contractName);
            });
        }

        /// <summary>
        /// The task's result is the converted dialog result, which ShowDialogCore produces inside
        /// the delegate queued by UIThreadHelper.RunAsync.
        /// </summary>
        public Task<TResult> ShowDialogAsync<TResult>(IReactiveObject<TResult> viewModel)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                return ShowDialogCore(new WindowHostSettings(), null, viewModel, null);
            });
        }

        public Task<TResult> ShowDialogAsync<TResult>(IReactiveObject<TResult> viewModel, string contractName)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                return ShowDialogCore(new WindowHostSettings(), null, viewModel, contractName);
            });
        }

        public Task<TResult> ShowDialogAsync<TResult>(WindowHostSettings settings, IReactiveObject<TResult> viewModel)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                return ShowDialogCore(settings, null, viewModel, null);
            });
        }

        public Task<TResult> ShowDialogAsync<TResult>(WindowHostSettings settings, IReactiveObject<TResult> viewModel, string contractName)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                return ShowDialogCore(settings, null, viewModel, contractName);
            });            
        }

        public Task<TResult> ShowDialogAsync<TResult>(IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                return ShowDialogCore(new WindowHostSettings(), ownerViewModel, viewModel, null);
            });
        }

        public Task<TResult> ShowDialogAsync<TResult>(IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel, string contractName)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                return ShowDialogCore(new WindowHostSettings(), ownerViewModel, viewModel, contractName);
            });
        }

        public Task<TResult> ShowDialogAsync<TResult>(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                return ShowDialogCore(settings, ownerViewModel, viewModel, null);
            });
        }

        public Task<TResult> ShowDialogAsync<TResult>(WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject<TResult> viewModel, string contractName)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                return ShowDialogCore(settings, ownerViewModel, viewModel, contractName);
            });
        }

        /// <summary>
        /// Modeless path. The host view model is not disposed here; it stays as the window's
        /// DataContext for as long as the window lives.
        /// </summary>
        private void ShowCore(WindowHostSettings settings, IReactiveObject ownerViewModel,
            IReactiveObject viewModel, string contractName)
        {
            var wvm = new WindowHostViewModel(settings, viewModel, contractName);
            var view = CreateHostWindow(settings, ownerViewModel, wvm, false);
            view.Show();
        }

        /// <summary>
        /// Same construction as ShowCore, with Show left out. The WindowHostSession attaches its
        /// own Closed handler as soon as it is constructed.
        /// </summary>
        private IWindowHostSession GetSession(
            WindowHostSettings settings, IReactiveObject ownerViewModel, IReactiveObject viewModel, string contractName)
        {
            var wvm = new WindowHostViewModel(settings, viewModel, contractName);

            var view = CreateHostWindow(settings, ownerViewModel, wvm, false);

            return new WindowHostSession(view);
        }

        /// <summary>
        /// Modal path. Because wvm sits in a using block, it is disposed only after ShowDialog has
        /// returned and DialogResultEx has been read.
        /// </summary>
        private TResult ShowDialogCore<TResult>(WindowHostSettings settings, IReactiveObject ownerViewModel,
            IReactiveObject<TResult> viewModel, string contractName)
        {

            using (var wvm = new WindowHostViewModel(settings, viewModel, contractName))
            {
                var view = CreateHostWindow(settings, ownerViewModel, wvm, true);
                // Only dialogs centred on an owner get their size adjusted, and this happens
                // before ShowDialog, so the centring uses the adjusted size.
                if (view.Owner != null && view.WindowStartupLocation == WindowStartupLocation.CenterOwner)
                {
                    FixSizesToFitOwnerScreen(view);
                }

                // The two messages bracket the blocking ShowDialog call. MessageBus listeners
                // therefore see true while the dialog is up and false once it has closed.
                MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(true));

                view.ShowDialog();
                
                MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(false));

                    // Focus returns to the application's main window after the dialog closes, if
                    // both the application and its main window exist.
                    var app = Application.Current;
                    var appMainWindow = Application.Current?.MainWindow;
                    if (app != null && appMainWindow != null)
                    {
                        appMainWindow.Focus();
                    }

                    var result = view.DialogResultEx;

                // return value if this is a reference/pointer type or it's nullable
                if (typeof(TResult).IsClass || result != null)
                    return (TResult)result;

                // Reached only when TResult is a value type and the result is null. For int this
                // yields 0. Nullable<bool> is a struct, so with a null result it takes this path
                // and yields null.
                return default(TResult);
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null settings or host view model. ownerViewModel may
        /// be null; it is passed to GetOwnerWindow, and if no owner window comes back the window is
        /// treated as unowned.
        /// </summary>
        private WindowHostView CreateHostWindow(WindowHostSettings settings,
            IReactiveObject ownerViewModel, WindowHostViewModel viewModel, bool modal)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            if (viewModel == null)
                throw new ArgumentNullException("viewModel");
            ContentControl ctrl;
            // When the helper says so, ViewModelViewHost resolves a view for the view model under
            // the contract name. Otherwise the view model itself becomes the Content of a plain
            // ContentControl and is rendered by WPF content presentation.
            if (ViewModelHelper.NeedsViewModelViewHost(viewModel.ViewModel, viewModel.ContractName))
            {
                ctrl = new Fennedor.Controls.ViewModelViewHost
                {
                    Focusable = false,
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    ViewModel = viewModel.ViewModel,
                    ViewContract = viewModel.ContractName
                };
            }
            else
            {
                ctrl = new ContentControl
                {
                    Focusable = false,
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    Content = viewModel.ViewModel
                };
            }

            var view = new WindowHostView
            {
                DataContext = viewModel,
                Width = settings.Width,
                Height = settings.Height,
                ContentCtrl = ctrl,
                IsModal = modal,
                WindowState = WindowState.Normal
            };
            
            // Index 0 puts the content first among the grid's children, so elements already in the
            // view's grid draw above it.
            view.Grid.Children.Insert(0, ctrl);

            var ownerWindow = ViewModelHelper.GetOwnerWindow(ownerViewModel);

            // An owned, relatively positioned window takes its startup location from settings.
            // Left and Top from settings apply only for Manual.
            if (ownerWindow != null && !settings.UseAbsoluteScreenPositioning)
            {
                view.Owner = ownerWindow;

                view.WindowStartupLocation = settings.WindowStartupLocation;
                view.ShowInTaskbar = false;

                if (settings.WindowStartupLocation == WindowStartupLocation.Manual)
                {
                    view.Left = settings.Left;
                    view.Top = settings.Top;
                }
            }
            else
            {
                // If UseAbsoluteScreenPositioning = true, then we still need to set the owner,
                // but we still need to be able to position the window manually on the screen.
                if (settings.UseAbsoluteScreenPositioning && (ownerWindow != null))
                {
                    view.Owner = ownerWindow;
                    view.ShowInTaskbar = false;
                }
                else
                {
                    // Only a window without an owner shows in the taskbar; both branches hide
                    // owned windows from it.
                    view.ShowInTaskbar = true;
                }
                view.WindowStartupLocation = settings.WindowStartupLocation;

                if (settings.WindowStartupLocation == WindowStartupLocation.Manual)
                {
                    view.Left = settings.Left;
                    view.Top = settings.Top;
                }
            }
            
            // Trigger-relative placement runs only when the position is not saved, not absolute,
            // and the startup location is not Manual. It then overrides the startup location once
            // the content has rendered.
            if (!settings.SaveWindowPosition
                && !settings.UseAbsoluteScreenPositioning
                && settings.WindowStartupLocation != WindowStartupLocation.Manual) {

                UiPlacement.EnsureHooked();

                var triggerRectPx = System.Windows.Rect.Empty;

                // The trigger is looked up in this order: a recorded screen rectangle, then the
                // last trigger element measured with PointToScreen, then the mouse position. Each
                // of the first two must be at most 10 seconds old.
                UiPlacement.Capture();

                var freshness = TimeSpan.FromSeconds(10);

                if (UiPlacement.TryGetLastTriggerRectScreen(freshness, out var _, out var triggerRect))
                {
                    triggerRectPx = triggerRect;
                }
                else if (UiPlacement.TryGetLastTrigger(freshness, out var ce) && ce != null)
                {
                    try
                    {
                        var _ = Window.GetWindow(ce); // might be null for Popups
                        // Both corners are in screen coordinates, so triggerRectPx is in pixels,
                        // like the mouse fallback. Any exception leaves it Empty, which lets the
                        // mouse fallback run.
                        var tl = ce.PointToScreen(new System.Windows.Point(0, 0));
                        var br = ce.PointToScreen(new System.Windows.Point(ce.ActualWidth, ce.ActualHeight));
                        triggerRectPx = new Rect(tl, br);
                    }
                    catch
                    {
                    }
                }

                if (triggerRectPx == System.Windows.Rect.Empty)
                {
                    // Fallback to mouse if we still have nothing
                    try
                    {
                        var p = Forms.Control.MousePosition;
                        // A 1x1 rectangle, so the check below treats it as a point and can anchor
                        // to a recent dialog instead.
                        triggerRectPx = new Rect(p.X, p.Y, 1, 1);
                    }
                    catch
                    {
                        // last-ditch: leave placement default
                    }
                }
    
                bool anchoredToLastDialogRect = false;
                System.Windows.Rect lastDialogRectForAnchorPx = System.Windows.Rect.Empty;

                // A dialog rectangle recorded within the last 10 seconds can replace the trigger
                // as the anchor.
                if (UiPlacement.TryGetLastDialogRectScreen(TimeSpan.FromSeconds(10), out var lastDialogRectPx, out var lastDialogRectT)
                    && lastDialogRectPx != System.Windows.Rect.Empty)
                {
                    // Case A: triggerRect is *essentially a point* (popup open with no own rect)
                    bool triggerLooksLikePoint =
                        triggerRectPx.Width <= 1.1 && triggerRectPx.Height <= 1.1;

                    // Case B: triggerRect lies *inside* the last dialog’s rect (common for Unified Browse dropdown)
                    // Tested via its center point.
                    var triggerCenter = new System.Windows.Point(
                        triggerRectPx.Left + triggerRectPx.Width * 0.5,
                        triggerRectPx.Top + triggerRectPx.Height * 0.5);

                    // Example: the last dialog is at (800, 300, 600, 400) px and the trigger
                    // rectangle (880, 310, 40, 20) has its centre at (900, 320). That centre is
                    // inside the dialog, so the new window anchors to the dialog. A 1x1 mouse
                    // rectangle qualifies through the 1.1 limit even when it lies outside.
                    bool triggerInsideParent = lastDialogRectPx.Contains(triggerCenter);

                    if (triggerLooksLikePoint || triggerInsideParent)
                    {
                        // The anchor replaces triggerRectPx, so the monitor lookup and the
                        // vertical fallback below also use the dialog's rectangle.
                        triggerRectPx = lastDialogRectPx;
                        anchoredToLastDialogRect = true;
                        lastDialogRectForAnchorPx = lastDialogRectPx;
                    }
                }

                // Now set position after size is known
                if (triggerRectPx != System.Windows.Rect.Empty)
                {
                    // Placement waits for ContentRendered because ActualWidth and ActualHeight are
                    // needed. The handler removes itself first, so it runs at most once per
                    // window.
                    EventHandler contentRendered = null;
                    contentRendered = (s, e) =>
                    {
                        view.ContentRendered -= contentRendered;

                        // A zero-sized window keeps its default placement, as do the other early
                        // returns below.
                        if (view.ActualWidth <= 0 || view.ActualHeight <= 0) return;

                        // DPI scale for converting WorkingArea (px) -> WPF DIP
                        var dpi = VisualTreeHelper.GetDpi(view);
                        double sx = dpi.DpiScaleX, sy = dpi.DpiScaleY;

                        // pick the monitor owning the trigger; fall back to owner if needed
                        var screen = Helpers.Screen.FromRectangle(triggerRectPx)
                                     ?? (view.Owner != null ? Helpers.Screen.FromWindow(view.Owner) : null);
                        // The monitor is looked up from the trigger in pixels, or from the owner
                        // if that lookup fails. If there is no working area, nothing is moved.
                        var workPx = screen?.WorkingArea ?? System.Windows.Rect.Empty;
                        if (workPx == System.Windows.Rect.Empty) return;

                        // convert Work area to DIPs
                        var work = new System.Windows.Rect(
                            workPx.X / sx,
                            workPx.Y / sy,
                            workPx.Width / sx,
                            workPx.Height / sy
                        );

                        // sanity: if our window is somehow too large relative to the monitor,
                        // DON'T touch Top/Left (leave default placement).
                        if (view.ActualWidth > work.Width * 0.85 || view.ActualHeight > work.Height * 0.85) return;

                        // widths/heights in DIPs
                        double dlgW = view.ActualWidth;        // already DIP
                        // Past the 0.85 check the window fits with room to spare. For example, a
                        // work area of 1280x680 DIP allows at most about 1088x578.
                        double dlgH = view.ActualHeight;

                        
                        // Example at a DPI scale of 1.5 with a trigger at (1000, 500, 200, 30) px
                        // and a dialog 400 DIP wide. Anchoring the left edge gives 666.7. Centring
                        // over the trigger gives (1000 + 100) / 1.5 - 200 = 533.3.
                        double left;

                        if (anchoredToLastDialogRect && lastDialogRectForAnchorPx != System.Windows.Rect.Empty)
                        {
                            // Align with that dialog's left edge
                            left = (lastDialogRectForAnchorPx.Left / sx);
                        }
                        else if (settings.CenterOverTriggerHorizontally)
                        {
                            // center the new window over the trigger
                            left = (triggerRectPx.Left + triggerRectPx.Width / 2.0) / sx - dlgW / 2.0;
                        }
                        else
                        {
                            // anchor left edge to the trigger, then flip if off-screen
                            left = triggerRectPx.Left / sx;
                            // If the window would cross the right margin, its right edge is
                            // aligned to the trigger's right edge instead. For example, with a
                            // trigger right edge of 1200 px the left becomes 800 - 400 = 400 DIP.
                            if (left + dlgW > work.Right - 12)
                                left = triggerRectPx.Right / sx - dlgW;
                        }

                        // keep on-screen
                        if (left < work.Left + 12) left = work.Left + 12;
                        // These clamps keep a 12 DIP margin. The right clamp runs second, so it
                        // wins when the window is wider than the work area minus 24.
                        if (left + dlgW > work.Right - 12) left = work.Right - dlgW - 12;

                        // The window's top lines up with the top of the anchor dialog or trigger;
                        // it is not placed below the trigger.
                        double top = (anchoredToLastDialogRect && lastDialogRectForAnchorPx != System.Windows.Rect.Empty)
                            ? (lastDialogRectForAnchorPx.Top / sy)
                            : (triggerRectPx.Top / sy);

                        // if off bottom, pull up above the bottom edge
                        if (top + dlgH > work.Bottom - 12)
                            top = work.Bottom - dlgH - 12;

                        // This clamp runs after the bottom one, so the top margin wins for a
                        // window taller than the work area minus 24.
                        if (top < work.Top + 12) top = work.Top + 12;

                        // apply, DO NOT CenterOwner
                        view.WindowStartupLocation = WindowStartupLocation.Manual;
                        // Switching to Manual here is what makes Left and Top take effect instead
                        // of the earlier centring setting.
                        view.Left = left;
                        view.Top = top;
                        
                    };
                    view.ContentRendered += contentRendered;
                }
            }
            // The view model gets a session on this same window, so it can close the window or
            // change its state.
            if (viewModel.ViewModel is IWindowHostSessionRequired iSession)
            {
                iSession.Session = new WindowHostSession(view);

                if (this.ForceClose != null)
                {
                    IDisposable disposable = null;

                    EventHandler closed = null;
                    // Runs on any close, whether forced or not. It raises the static event, drops
                    // the ForceClose subscription if one is still live, and detaches itself.
                    closed = new EventHandler((sender, e) =>
                    {
                        HostedWindowClosed?.Invoke(this, EventArgs.Empty);
                        disposable?.Dispose();
                        disposable = null;
                        view.Closed -= closed;
                    });

                    // The first value disposes this subscription, so each window reacts to
                    // ForceClose at most once.
                    disposable = this.ForceClose
                        .Subscribe(x =>
                        {
                            disposable.Dispose();
                            disposable = null;

                            // A view model marked IDisallowAutoWindowClose keeps its window open.
                            // Its subscription is still gone, but the Closed handler will raise
                            // HostedWindowClosed when the window later closes.
                            if (!(viewModel.ViewModel is IDisallowAutoWindowClose))
                            {
                                iSession.Session.Close();
                            }
                        });

                    view.Closed += closed;
                }
            }

            if (viewModel.ViewModel is IWindowHostTrackingRequired iTracking)
            {
                // Tracking is independent of the session and is set for any view model that
                // implements the interface.
                iTracking.Tracking = new WindowHostTracking(view);
            }

            return view;
        }

        /// <summary>
        /// Changes only Width and Height, never the position, using
        /// WindowHelper.GetSuggestedDialogSize with the current and minimum sizes. A window without
        /// an owner is left unchanged.
        /// </summary>
        private static void FixSizesToFitOwnerScreen(WindowHostView window)
        {
            var owner = window.Owner;
            if (owner == null)
            {
                return;
            }

            var size = WindowHelper.GetSuggestedDialogSize(owner, window.Width, window.Height, window.MinWidth, window.MinHeight);
            window.Width = size.Width;
            window.Height = size.Height;
        }
    }
}
