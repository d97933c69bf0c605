/*
 * Hosts a CefSharp Chromium browser inside a scatter item and connects it to a WebViewModel,
 * pointer input and the browser's callbacks. On first activation, OnActivated subscribes to
 * message-bus events, view-model properties and commands. It then installs the control as the
 * browser's menu, life-span and display handler, adds a header request handler that sends
 * certificate failures back here, and binds size and address one way from the view model. Pointer,
 * stylus and touch input pass a chain of gates (certificate overlay visible, item unpinned, pen or
 * annotation mode) before being forwarded to a WebService instance. Certificate failures share one
 * pending TaskCompletionSource guarded by a lock, and allow answers are cached per host until
 * refresh or cleanup.
 */
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CefSharp;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;
using Splat;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources.Dialogs;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Watcher;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Fennedor.Reactiv.Controls
{
    public partial class SimpleWebControl : UserControl, IDisposable,
        IViewFor<WebViewModel>, IEnableLogger, IContextMenuHandler, ILifeSpanHandler, IDisplayHandler, ICounterScalable
    {
        /// <summary>
        /// Assigned to ViewModel.VolumeIcon by the IsMuted subscription when it mutes or unmutes
        /// the browser host's audio.
        /// </summary>
        private const PackIconKind MuteIcon = PackIconKind.VolumeMute;
        private const PackIconKind UnmuteIcon = PackIconKind.VolumeHigh;
        /// <summary>
        /// Backing store for ViewModel, registered with no default, so ViewModel stays null until
        /// it is set by binding, through IViewFor, or by RefreshMedia falling back to DataContext.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", typeof(WebViewModel), typeof(SimpleWebControl));
        /// <summary>
        /// Filled from DataContext in OnApplyTemplate and cleared in CleanUp.
        /// </summary>
        private MediaItemViewModel mivm;
        /// <summary>
        /// Guards the one-time setup block in OnActivated; CleanUp sets it back to false, so a
        /// later activation after cleanup rebuilds every subscription and binding.
        /// </summary>
        private bool initComplete;
        /// <summary>
        /// Created near the end of first-activation setup and disposed in CleanUp; the pointer,
        /// wheel and mouse-move handlers forward browser input through it.
        /// </summary>
        public Fennedor.Reactiv.Controls.Services.WebService webService;
        /// <summary>
        /// Set by OtherButtons_TouchDown; while true, PARTSimpleWebTouchUp returns before releasing
        /// capture, so a release on a toolbar button is not forwarded to the page. The refresh,
        /// navigation and volume command subscriptions set it back to false after they run.
        /// </summary>
        private bool buttonClick;
        /// <summary>
        /// The five bindings are kept only so CleanUp can dispose them; the width and height pairs
        /// stay null when the view model's size was not positive at setup.
        /// </summary>
        private IReactiveBinding<SimpleWebControl, string> addressBinding;
        private IReactiveBinding<SimpleWebControl, double> webWidthBinding;
        private IReactiveBinding<SimpleWebControl, double> layoutWidthBinding;
        private IReactiveBinding<SimpleWebControl, double> webHeightBinding;
        private IReactiveBinding<SimpleWebControl, double> layoutHeightBinding;
        /// <summary>
        /// Captured in OpenedEventHandler; the ink-save flow closes it on success or swaps its
        /// content for an error message on failure.
        /// </summary>
        private DialogSession session;
        /// <summary>
        /// Guards the cache and the pending prompt fields below. HandleCertificateErrorAsync is
        /// written to be callable from any thread, which is why it both locks and marshals the
        /// overlay through the dispatcher.
        /// </summary>
        private readonly object certificatePromptLock = new object();
        /// <summary>
        /// Keyed by host, ignoring case. Only true is ever stored, because a block answer removes
        /// the key, so a present entry always means allow.
        /// </summary>
        private readonly Dictionary<string, bool> certificateDecisionCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The single open prompt; null when none is showing. Every caller for the same key awaits
        /// this one task.
        /// </summary>
        private TaskCompletionSource<bool> certificatePromptDecision;
        /// <summary>
        /// Key the pending prompt was raised for, compared against later requests to decide whether
        /// they share the prompt.
        /// </summary>
        private string certificatePromptDecisionKey;
        /// <summary>
        /// Example: with PART_SimpleWeb 500 wide, points with X from 420 to 500 fall in the right
        /// zone, and X from 0 to 80 in the left.
        /// </summary>
        public const double BORDER_ZONE_PIXELS = 80; // Width of border zone around edges in pixels
        /// <summary>
        /// Set once by Dispose(bool); after that HandleCertificateErrorAsync answers false without
        /// prompting.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Runs on every activation through WhenActivated. The setup block runs only while
        /// initComplete is false, while focus handling and the deactivation teardown are added to
        /// waDisposables each time. loadErrorHandler is declared here so the teardown closure can
        /// unhook it; on an activation that skips setup it stays null, and the removal does
        /// nothing.
        /// </summary>
        private void OnActivated(CompositeDisposable waDisposables)
        {
            EventHandler<LoadErrorEventArgs> loadErrorHandler = null;

            if (!initComplete)
            {
                initComplete = true;
                // CleanUp sets disposables to null, so it is recreated here before anything is
                // added to it.
                if (this.disposables == null)
                    this.disposables = new CompositeDisposable();

                // Leaving the workspace runs CleanUp and then Dispose on the UI thread. CleanUp
                // disposes this.disposables, which also ends this subscription.
                MessageBus.Current.Listen<LeavingWorkspaceEvent>().ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
                {
                    CleanUp();
                    Dispose();
                }).DisposeWith(this.disposables);

                // Control-level preview touch events feed the same pointer pipeline as stylus and
                // mouse input; both handlers return first while the certificate overlay is
                // visible.
                PreviewTouchMove += PART_SimpleWebTouchableBorder_PreviewTouchMove;
                PreviewTouchDown += PART_SimpleWebTouchableBorder_TouchDown;

                // All further setup needs both the view model and the browser. If either is null,
                // initComplete is already true, so setup is not retried until CleanUp resets the
                // flag.
                if (ViewModel != null && PART_SimpleWeb != null)
                {
                    this.ViewModel.WhenAnyValue(x => x.DisableControls)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(x =>
                        {
                            // IsYoutubeEmbed items keep their video controls enabled whatever
                            // DisableControls says.
                            if (!ViewModel.IsYoutubeEmbed)
                                PART_VideoControls.IsEnabled = !x;
                        })
                        .DisposeWith(this.disposables);

                    // When the browser finishes initializing for an embed, it is hidden behind the
                    // spinner for one second, zoomed to 1.5, and the clamped value is stored in
                    // ZoomSliderValue so a saved workspace keeps it. Example: with ZoomMax 1.25
                    // the slider shows 1.25 while the browser stays at 1.5.
                    this.PART_SimpleWeb.WhenAnyValue(x => x.IsBrowserInitialized)
                        .Subscribe(async x =>
                        {
                            if (x)
                            {
                                if (ViewModel.IsYoutubeEmbed)
                                {
                                    SetIsBusy(true);
                                    await Task.Delay(1000);
                                    SetBrowserZoomScale(1.5);
                                    // we need to update the viewmodel as well, 
                                    // when the workspace saves, the saveviewmodel will be updated correctly.
                                    if (ViewModel != null)
                                    {
                                        double adjusted = Math.Max(ViewModel.ZoomMin, Math.Min(ViewModel.ZoomMax, 1.5));
                                        ViewModel.ZoomSliderValue = adjusted;
                                    }
                                    SetIsBusy(false);
                                }
                            }
                        }).DisposeWith(this.disposables);

                    // For initialized embeds, the browser zoom follows the current app: Board and
                    // Default get 1.5 and every other app gets 1.0, each mirrored into
                    // ZoomSliderValue within ZoomMin and ZoomMax.
                    AppInfo.Instance.WhenAnyValue(x => x.CurrentApp)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(x =>
                        {
                            if (PART_SimpleWeb.IsBrowserInitialized && ViewModel != null && ViewModel.IsYoutubeEmbed)
                            {
                                if (x != AppID.Board && x != AppID.Default)
                                {
                                    SetBrowserZoomScale(1.0);
                                    // we need to update the viewmodel as well, 
                                    //when the workspace saves, the saveviewmodel will be updated correctly.
                                    double adjusted = Math.Max(ViewModel.ZoomMin, Math.Min(ViewModel.ZoomMax, 1.0));
                                    ViewModel.ZoomSliderValue = adjusted;

                                    return;
                                }

                                SetBrowserZoomScale(1.5);
                                // we need to update the viewmodel as well, 
                                //when the workspace saves, the saveviewmodel will be updated correctly.
                                double adjustedDefault = Math.Max(ViewModel.ZoomMin, Math.Min(ViewModel.ZoomMax, 1.5));
                                ViewModel.ZoomSliderValue = adjustedDefault;
                            }
                        }).DisposeWith(this.disposables);

                    // ScatterParent is found by walking up the visual tree and stays null if the
                    // control is not yet inside a ScatterViewItem.
                    if (this.ScatterParent == null)
                        this.ScatterParent = Fennedor.Helpers.Util.GetVisualAncestor<ScatterViewItem>(this);

                    var content = this.DataContext as MediaItemViewModel;
                    if (this.ScatterParent != null && content != null)
                    {
                        ScatterParent.PreviewTouchMove += PARTSimpleWebTouchMove;
                        // The browser and ink canvas take the scatter content matrix while
                        // PART_Layout takes its inverse, so the layout cancels out the content
                        // scaling applied to it.
                        this.ScatterParent.ContentTransformChanged.Subscribe(matrix =>
                        {
                            if (matrix != null)
                            {
                                if (this.PART_SimpleWeb != null)
                                {
                                    this.PART_SimpleWeb.RenderTransform = matrix;
                                }

                                if (this.PART_Layout != null)
                                {
                                    this.PART_Layout.RenderTransform = matrix.Inverse as Transform;
                                }

                                if (this.PART_InkCanvas != null)
                                {
                                    this.PART_InkCanvas.RenderTransform = matrix;
                                }
                            }
                        }).DisposeWith(this.disposables);
                    }

                    // Decides whether the browser takes direct input after a single touch on any
                    // scatter item. Touches over this item enable it, and in the Board app a touch
                    // over the item's InkSaveButton card also runs its InkSaveCommand. Otherwise
                    // the browser is enabled only when the touched item holds a WebViewModel and
                    // Ctrl or Shift was down.
                    MessageBus.Current.Listen<ScatterItemSingleTouchEvent>().ObserveOn(RxApp.MainThreadScheduler).Subscribe(async xze =>
                    {
                        if (this.ScatterParent == null)
                            this.ScatterParent = Fennedor.Helpers.Util.GetVisualAncestor<ScatterViewItem>(this);

                        if (ScatterParent != null && ScatterParent.AreAnyTouchesOver)
                        {
                            PART_SimpleWeb.IsEnabled = true;                            
                            if (AppInfo.Instance.CurrentApp != AppID.Default)
                            {
                                if (AppInfo.Instance.CurrentApp == AppID.Board)
                                {
                                    var element =
                                        VisualUtility.FindChild(this.ScatterParent, "InkSaveButton") as Card;
                                    if (
                                        element != null && element.AreAnyTouchesOver
                                    )
                                    {
                                        // Execute returns an observable, which is awaited here so
                                        // the save finishes inside the UI-thread call.
                                        await UIThreadHelper.RunAsync(async () => {
                                            await (this.ScatterParent.DataContext as MediaItemViewModel)
                                                ?.InkSaveCommand?.Execute();
                                        });
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (xze.scatterViewItem.MIVM is WebViewModel &&
                                HotKeyService.WasCTRLOrShiftKeyDown)
                            {
                                PART_SimpleWeb.IsEnabled = true; // turn on webview interaction                               
                            }
                            else
                            {
                                PART_SimpleWeb.IsEnabled = false; // turn off webview interaction
                            }                                                              
                        }
                    }).DisposeWith(this.disposables);

                    // Bubbled UpdateTouchUp events to handle mouse clicks being off-element
                    this.ScatterParent?.UpdateTouchUp?.Subscribe(e => 
                    {
                        // Releases that happen off this element reach the scatter parent's
                        // UpdateTouchUp stream, which sends them here so mouse capture is released
                        // and the page gets its up event.
                        PARTSimpleWebTouchUp(e);
                    }).DisposeWith(this.disposables);

                    // A watched rename or change of the source file re-points the view model's
                    // paths through WorkspaceFileUpdated.
                    AppInfo.Instance.WorkspaceFileUpdated += WorkspaceFileUpdated;
                    // May hook a one-shot FrameLoadEnd handler that captures a thumbnail once the
                    // first main frame loads.
                    RefreshMedia();

                    // The control answers context-menu, popup and display callbacks itself. The
                    // request handler gets PlayerSettings from the Splat locator and hands
                    // certificate failures to HandleCertificateErrorAsync.
                    PART_SimpleWeb.MenuHandler = this;
                    PART_SimpleWeb.LifeSpanHandler = this;
                    PART_SimpleWeb.DisplayHandler = this;
                    PART_SimpleWeb.RequestHandler = new CefHeaderRequestHandler(
                        Locator.Current.GetService<PlayerSettings>(),
                        HandleCertificateErrorAsync);

                    this.ViewModel.AnnotationViewModel.WhenAnyValue(x => x.EditMode)
                        .Subscribe(x => { })
                        .DisposeWith(this.disposables);

                    // Toggling annotation full screen while the item is zoomed first zooms the
                    // scatter content back out.
                    this.ViewModel.AnnotationViewModel.WhenAnyValue(x => x.FullScreenEnabled)
                        .Subscribe(x =>
                        {
                            if (ViewModel.IsBrowserInitialized && ViewModel.Zoomed)
                            {
                                this.ScatterParent.ContentZoomOut();
                            }
                        }).DisposeWith(this.disposables);

                    // Each command subscription runs after its command executes and clears
                    // buttonClick, so the next touch-up is forwarded normally again.
                    ViewModel.RefreshCommand.Subscribe(x =>
                    {
                        Refresh();
                        buttonClick = false;
                    }).DisposeWith(this.disposables);


                    // Skip(1) drops the value WhenAnyValue emits on subscription, so only real
                    // mute changes reach the browser. A change made before the browser has
                    // initialized returns early, leaving both the icon and the audio unchanged.
                    ViewModel.WhenAnyValue(x => x.IsMuted).Skip(1).Subscribe(muteBrowserAudio =>
                    {
                        if (!PART_SimpleWeb.IsBrowserInitialized)
                        {
                            return;
                        }

                        if (muteBrowserAudio)
                        {
                            ViewModel.VolumeIcon = MuteIcon;
                            PART_SimpleWeb.GetBrowserHost()?.SetAudioMuted(true);
                        }
                        else
                        {
                            ViewModel.VolumeIcon = UnmuteIcon;
                            PART_SimpleWeb.GetBrowserHost()?.SetAudioMuted(false);
                        }
                    }).DisposeWith(disposables);

                    ViewModel.GoForwardCommand.Subscribe(x =>
                    {
                        GoForward();
                        buttonClick = false;
                    }).DisposeWith(this.disposables);
                    ViewModel.GoBackCommand.Subscribe(x =>
                    {
                        GoBack();
                        buttonClick = false;
                    }).DisposeWith(this.disposables);

                    // Flipping IsMuted here drives the mute subscription above, which updates the
                    // icon and the browser's audio.
                    ViewModel.ToggleVolume.Subscribe(x =>
                    {
                        if (this.ViewModel != null)
                        {
                            this.ViewModel.IsMuted = !this.ViewModel.IsMuted;
                        }

                        buttonClick = false;
                    }).DisposeWith(this.disposables);

                    // The command yields a tuple whose Item2 is the target file name; a null tuple
                    // or an empty name just re-enables IO. Unless controls are disabled,
                    // ScatterParent.ShowControls is called with false first and there is a 500 ms
                    // pause, so the PNG is rendered after that change has had time to apply.
                    ViewModel.InkSaveCommand.Subscribe(async x =>
                    {
                        if (x == null)
                        {
                            UIThreadHelper.Run(() => { if (ViewModel != null) ViewModel.CanExecuteIO = true; });
                            return;
                        }

                        var name = x.Item2;

                        if (string.IsNullOrEmpty(name))
                        {
                            UIThreadHelper.Run(() => { if (ViewModel != null) ViewModel.CanExecuteIO = true; });
                            return;
                        }

                        try
                        {
                            if (!ViewModel.DisableControls)
                            {
                                this.ScatterParent.ShowControls(false, false, true, false, false);
                                await Task.Delay(500);
                            }

                            // Laser strokes are cleared so they are not part of the rendered
                            // image.
                            PART_InkCanvas.ClearLaserStrokes();

                            // The PNG is written while impersonating the active user.
                            await AppInfo.Instance.ActiveUser.Impersonate(async () =>
                            {
                                await ImageHelper.SaveAsPngAsync(this, name);
                            });
                            if (session != null)
                                session.Close();
                        }
                        catch
                        {
                            // The error text is shown only if a dialog session is open; with none
                            // open, the failure is silent.
                            var messageDialog = new MessageDialog()
                                {Message = LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving")};
                            if (session != null) session.UpdateContent(messageDialog);
                        }
                        finally
                        {
                            // CanExecuteIO is restored on every path, including failure, so the
                            // save command does not stay blocked.
                            UIThreadHelper.Run(() => { if (ViewModel != null) ViewModel.CanExecuteIO = true; });
                        }
                    }).DisposeWith(this.disposables);

                    // Runs on the UI thread. It ignores frames with a null URL, aborted loads and
                    // unknown-scheme errors for mailto links, waits for the browser to be ready,
                    // and then replaces the failed frame with a built-in error page.
                    loadErrorHandler = (sender, args) =>
                    {
                        Fennedor.Helpers.UIThreadHelper.RunAsync(async () =>
                        {
                            try
                            {
                                var frame = args.Frame;
                                if (frame != null && !frame.IsDisposed)
                                {
                                    string failedUrl = frame.Url; // Use full frame URL!
                                    if (frame == null || failedUrl == null || args.ErrorCode == CefErrorCode.Aborted)
                                    {
                                        //Skip failed-to-load empty pages whose URL is null
                                        return;
                                    }
                                    else if (args.ErrorCode == CefErrorCode.UnknownUrlScheme)
                                    {
                                        if (failedUrl.StartsWith("mailto"))
                                        {
                                            return; // ignore mailto errors...
                                        }
                                    }

                                    if (ViewModel != null)
                                    {
                                        // If the service reports the browser never became usable,
                                        // the error page is not loaded.
                                        var canExecute = await WebService.WaitForBrowserIniitialization(ViewModel);
                                        if (!canExecute)
                                            return;
                                    }

                                    const string html = @"<!DOCTYPE html><html><head></head><body bgcolor=""#444444""><img src= ""https://media.example/wp-content/uploads/Reactiv_logo_White-300x65.png""><h1  style=""color: White;"" >404 Error!</h1><p style=""color: White;"" >?</p></body></html>";
                                    // The frame is checked again because it may have been disposed
                                    // while the browser wait above was in progress.
                                    if (frame != null && !frame.IsDisposed)
                                        frame.LoadHtml(html, true);

                                }
                            }
                            catch (Exception e)
                            {
                                LogHost.Default.Error(e, e.Message, ".ctor");
                            }
                        });
                    };
                    PART_SimpleWeb.LoadError += loadErrorHandler;

                    // Size is bound only when positive, so a view model with width or height 0
                    // leaves the XAML layout size in place.
                    if (((MediaItemViewModel) ViewModel).Width > 0)
                    {
                        webWidthBinding = this.OneWayBind(ViewModel, vm => vm.Width,
                            v => v.PART_SimpleWeb.Width);
                        layoutWidthBinding = this.OneWayBind(ViewModel, vm => vm.Width,
                            v => v.PART_Layout.Width);
                    }

                    if (((MediaItemViewModel) ViewModel).Height > 0)
                    {
                        webHeightBinding = this.OneWayBind(ViewModel, vm => vm.Height,
                            v => v.PART_SimpleWeb.Height);
                        layoutHeightBinding = this.OneWayBind(ViewModel, vm => vm.Height,
                            v => v.PART_Layout.Height);
                    }

                    // Navigation flows from the view model into the browser; the reverse direction
                    // goes through OnAddressChanged and SetAddressWithoutTrigger.
                    addressBinding = this.OneWayBind(ViewModel, vm => vm.Address, v => v.PART_SimpleWeb.Address);

                    // SVG sources get a black background at alpha 5 of 255, so the layout is
                    // almost fully transparent.
                    if (ViewModel != null &&
                       (((MediaItemViewModel)ViewModel).AbsolutePath?.EndsWith(".svg") ?? false))
                    {
                        PART_Layout.Background =
                            new SolidColorBrush(
                                Color.FromArgb(
                                    (byte)(5),
                                    (byte)(0),
                                    (byte)(0),
                                    (byte)(0)));
                    }

                    // Built after the handlers and bindings are in place; the pointer handlers
                    // rely on it existing.
                    webService = new Fennedor.Reactiv.Controls.Services.WebService(this.PART_SimpleWeb, this.ViewModel);

                    // Setting false and then true raises a change notification even when
                    // IsMouseMode was already true, so its subscribers run at startup.
                    ViewModel.IsMouseMode = false;
                    ViewModel.IsMouseMode = true;

                    ((MediaItemViewModel)ViewModel).OriginalSize =
                        new System.Windows.Size(((MediaItemViewModel)ViewModel).Width,
                            ((MediaItemViewModel)ViewModel).Height);
                }
            }

            // Everything from here runs on every activation, whether or not setup ran.
            UpdateCounterScaleControls();

            // The focus subscription lives only for this activation.
            InitializeFocus().DisposeWith(waDisposables);

            // On deactivation, an item that was not removed while the shell is still in a
            // workspace keeps its browser and subscriptions. Otherwise the load-error handler is
            // unhooked and CleanUp tears everything down.
            var disposable = Disposable.Create(() =>
            {
                var shellViewModel = Locator.Current.GetService<IShellContentViewModel>();

                // I am saving this for later, and little mem, so stop this from deleting it..
                if (ViewModel != null && !((MediaItemViewModel)ViewModel).WasRemoved && shellViewModel.InWorkspace)
                {
                    return;
                }

                PART_SimpleWeb.LoadError -= loadErrorHandler;
                CleanUp();
            });
            
            disposable.DisposeWith(waDisposables);
        }

        /// <summary>
        /// Multiplied by ToolbarVertSizeThresholdValue in UpdateCounterScaleControls; for example
        /// 0.35 × 2 = 0.7 before any scribble-sheet division.
        /// </summary>
        public static double CONTROLBAR_DEFAULT_SCALE = 0.35;

        public WebViewModel ViewModel
        {
            get { return (WebViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// The explicit IViewFor setter casts, so assigning an object that is not a WebViewModel
        /// throws, while null passes through.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (WebViewModel)value; }
        }

        /// <summary>
        /// Starts non-null; CleanUp sets it to null and the next first-activation setup recreates
        /// it.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        public LibraryViewModel Library { get; private set; }

        public SimpleWebControl()
        {
            InitializeComponent();
            // Hit testing on the browser is off, so raw input never reaches it directly; it
            // arrives through this control's handlers and WebService.
            this.PART_SimpleWeb.IsHitTestVisible = false;
            this.WhenActivated(OnActivated);
        }

        /// <summary>
        /// When the logical parent is a ViewModelViewHost, each time it gains keyboard focus the
        /// focus is passed into the browser. Any other parent gets an empty disposable and no focus
        /// forwarding.
        /// </summary>
        private IDisposable InitializeFocus()
        {
            var viewHostParent = LogicalTreeHelper.GetParent(this) as Fennedor.Controls.ViewModelViewHost;
            if (viewHostParent == null)
                return Disposable.Empty;

            return viewHostParent.WhenAnyValue(x => x.IsKeyboardFocused)
                .Where(x => x)
                .Subscribe(x =>
                {
                    this.PART_SimpleWeb.Focus(); 
                });
        }

        public ScatterViewItem ScatterParent { get; private set; }

        /// <summary>
        /// Exposes the toolbar scale transform for ICounterScalable.
        /// </summary>
        public ScaleTransform BottomScaleTransform => ControlsTransform;

        /// <summary>
        /// Set on pointer down when the pointer is over the controls view box, and cleared by a
        /// touch-up that reaches the browser.
        /// </summary>
        public bool IsOverBottomBar { get; private set; }

        protected override void OnPreviewStylusDown(StylusDownEventArgs e)
        {
            // All three stylus overrides pass only real stylus devices into the shared pointer
            // pipeline, and skip input while the certificate overlay is up so its buttons receive
            // the input.
            if (IsCertificatePromptVisible())
                return;

            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                PARTSimpleWebPointerDown(new ReactivPointerArgs(e));
            }
        }

        protected override void OnPreviewStylusMove(StylusEventArgs e)
        {
            if (IsCertificatePromptVisible())
                return;

            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                HandleReactivPointerMove(new ReactivPointerArgs(e));
            }
        }

        protected override void OnPreviewStylusUp(StylusEventArgs e)
        {
            if (IsCertificatePromptVisible())
                return;

            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                PARTSimpleWebTouchUp(new ReactivPointerArgs(e));
            }
        }

        #region Touch and Pinning Actions

        private void PART_SimpleWebTouchableBorder_TouchDown(object sender, TouchEventArgs e)
        {
            // Returning early keeps touches meant for the certificate buttons out of the pointer
            // pipeline.
            if (IsCertificatePromptVisible())
                return;

            PARTSimpleWebPointerDown(new ReactivPointerArgs(e));
        }

        private void PART_SimpleWebTouchableBorder_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (IsCertificatePromptVisible())
                return;
            HandleReactivPointerMove(new ReactivPointerArgs(e));
        }

        private void ClosedSaveInkProgressDialogEventHandler(object sender,
            DialogClosingEventArgs eventArgs)
        {
            // Re-enables IO when the ink-save progress dialog closes, whatever its result.
            if (ViewModel != null) ViewModel.CanExecuteIO = true;
        }

        #endregion

        private void WorkspaceFileUpdated(object sender, ReactivWatcherChange args)
        {
            // Posted at ContextIdle so the update runs on the UI thread after more urgent work.
            // For a rename, the old path is matched against the view model; for any other change,
            // the current path is.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var oldpath = args.ChangeType == ReactivWatcherChangeType.Renamed ? args.OldFilePath : args.FilePath;

                if (ViewModel != null && oldpath == ViewModel.AbsolutePath)
                {
                    ViewModel.AbsolutePath = args.FilePath;
                    // RelativePath drops the length of the first root project path. Example: root
                    // "C:\P" (4 chars) and "C:\P\a.html" give "\a.html".
                    int i = AppInfo.Instance.CurrentPresentation.RootProjectPaths[0].Length;
                    ViewModel.RelativePath = ViewModel.AbsolutePath.Substring(i);
                    ViewModel.SourceFileMissing = !Fennedor.Helpers.IO.File.Exists(ViewModel.AbsolutePath);
                    RefreshMedia();
                }
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Falls back to DataContext when no view model is set yet and returns if that is not a
        /// WebViewModel either. A cached PNG next to the source marks the thumbnail as permanent.
        /// Without one, a handler is added that waits for the first main-frame load and then
        /// schedules CaptureThumbnailAfterLoad at Background priority.
        /// </summary>
        private void RefreshMedia()
        {
            if (ViewModel == null)
            {
                ViewModel = DataContext as WebViewModel;
                if (ViewModel == null)
                    return;
            }

            ViewModel.ResolveRelativePath();

            if (ViewModel.AbsolutePath != null)
            {
                var cacheFilePath = ReactivSuite.GetCacheFilePath(ViewModel.AbsolutePath, ".png");
                ViewModel.HasPermanentThumb = Fennedor.Helpers.IO.File.Exists(cacheFilePath);
            }

            if (!ViewModel.HasPermanentThumb)
            {
                EventHandler<FrameLoadEndEventArgs> handler = null;
                // Subframe loads leave the handler attached; only a main-frame load schedules the
                // capture and removes the handler.
                PART_SimpleWeb.FrameLoadEnd += handler = async (sender, args) =>
                {
                    if (args.Frame != null && !args.Frame.IsDisposed && args.Frame.IsMain)
                    {
                        await Fennedor.Helpers.UIThreadHelper.RunAsync(() =>
                        {
                            try
                            {
                                if (ViewModel != null)
                                {
                                    Application.Current.Dispatcher.BeginInvoke(
                                        DispatcherPriority.Background,
                                        new Action(CaptureThumbnailAfterLoad));
                                }
                            }
                            catch (Exception e)
                            {
                                LogHost.Default.Error(e, e.Message, "RefreshMedia");
                            }
                            finally
                            {
                                // Always remove the handler after the first navigation
                                PART_SimpleWeb.FrameLoadEnd -= handler;
                            }
                        });
                    }
                };
            }
        }


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            mivm = this.DataContext as MediaItemViewModel;

            // Subscribes only when ScatterParent is already known. The subscription is added to
            // disposables so CleanUp ends it; here ScalingContainer, not the browser, takes the
            // matrix.
            if (this.ScatterParent != null)
            {
                this.disposables.Add(this.ScatterParent.ContentTransformChanged.Subscribe(x =>
                {
                    if (x != null)
                    {
                        this.PART_Layout.RenderTransform = x.Inverse as Transform;
                        this.ScalingContainer.RenderTransform = x;
                    }
                }));
            }
        }

        private void OpenedEventHandler(object sender, DialogOpenedEventArgs eventargs)
        {
            // Kept so the ink-save flow can close or update this dialog later.
            session = eventargs.Session;
        }

        /// <summary>
        /// Returns a task that completes with the user's allow or block answer for a certificate
        /// failure. It answers false at once after Dispose or once the dispatcher is shutting down,
        /// and returns a cached allow without showing anything. While a prompt is open, further
        /// calls for the same host share that prompt's task, and calls for other hosts answer false.
        /// </summary>
        private Task<bool> HandleCertificateErrorAsync(CefErrorCode errorCode, string requestUrl)
        {
            // Answers false at once after Dispose or once the dispatcher is shutting down, since
            // no overlay could be shown then.
            if (disposedValue)
                return Task.FromResult(false);

            var dispatcher = Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return Task.FromResult(false);

            var decisionKey = GetCertificatePromptDecisionKey(requestUrl);
            Task<bool> decisionTask;
            var shouldPromptUser = false;

            // Under the lock, a cached allow returns immediately. With no pending prompt, this
            // call creates one. A call for the same key shares the pending task, and a call for a
            // different key gets false without anything being cached.
            lock (certificatePromptLock)
            {
                if (!string.IsNullOrWhiteSpace(decisionKey) &&
                    certificateDecisionCache.TryGetValue(decisionKey, out var cachedDecision))
                {
                    return Task.FromResult(cachedDecision);
                }

                if (certificatePromptDecision == null)
                {
                    // RunContinuationsAsynchronously keeps code awaiting the decision from running
                    // inline on the UI thread when a button handler sets the result.
                    certificatePromptDecision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    certificatePromptDecisionKey = decisionKey;
                    decisionTask = certificatePromptDecision.Task;
                    shouldPromptUser = true;
                }
                else if (string.Equals(certificatePromptDecisionKey, decisionKey, StringComparison.OrdinalIgnoreCase))
                {
                    decisionTask = certificatePromptDecision.Task;
                }
                else
                {
                    // Keep one outstanding yes/no request at a time.
                    decisionTask = Task.FromResult(false);
                }
            }

            // Only the call that created the pending task shows the overlay; the others for the
            // same host just wait on the same task.
            if (shouldPromptUser)
            {
                // Send priority puts the overlay ahead of other queued dispatcher work. If the
                // overlay part is missing, the request is answered as a block without caching.
                dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    if (PART_CertificatePromptOverlay == null)
                    {
                        ResolveCertificatePrompt(false, false);
                        return;
                    }

                    // Regular pointer event flow can capture the mouse on the border and
                    // reroute PreviewMouseUp before the local button handlers run.
                    // Release that capture while the prompt is visible.
                    Mouse.Capture(null);
                    PART_SimpleWebTouchableBorder?.ReleaseMouseCapture();
                    PART_CertificatePromptHostText.Text = GetDisplayHostFromUrl(requestUrl);
                    PART_CertificatePromptUrlText.Text = requestUrl ?? string.Empty;
                    PART_CertificatePromptErrorText.Text = errorCode.ToString();
                    PART_CertificatePromptOverlay.Visibility = Visibility.Visible;
                }));
            }

            // Callers for the same host all receive the same task, which completes when a button
            // resolves the prompt or cleanup clears it.
            return decisionTask;
        }

        private void CertificatePromptAllow_Click(object sender, RoutedEventArgs e)
        {
            // Click, mouse-up and touch-up can all fire for one press. The first resolves the
            // prompt; later calls find no pending key, so the cache is untouched and there is
            // nothing to complete.
            ResolveCertificatePrompt(true, true);
        }

        private void CertificatePromptAllow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Handled stops the mouse-up from travelling on into the pointer pipeline.
            e.Handled = true;
            ResolveCertificatePrompt(true, true);
        }

        private void CertificatePromptAllow_TouchUp(object sender, TouchEventArgs e)
        {
            e.Handled = true;
            ResolveCertificatePrompt(true, true);
        }

        private void CertificatePromptBlock_Click(object sender, RoutedEventArgs e)
        {
            // A cached block is never stored: the host's key is removed, so the next failure for
            // that host prompts again.
            ResolveCertificatePrompt(false, true);
        }

        private void CertificatePromptBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ResolveCertificatePrompt(false, true);
        }

        private void CertificatePromptBlock_TouchUp(object sender, TouchEventArgs e)
        {
            e.Handled = true;
            ResolveCertificatePrompt(false, true);
        }

        private bool IsCertificatePromptVisible()
        {
            // Every pointer handler checks this first, so the overlay takes all input while it is
            // showing.
            return PART_CertificatePromptOverlay?.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Takes and clears the pending prompt under the lock, updates the cache, hides the
        /// overlay, and only then completes the task outside the lock. With cacheDecision false,
        /// the call answers without changing the cache.
        /// </summary>
        private void ResolveCertificatePrompt(bool allow, bool cacheDecision)
        {
            TaskCompletionSource<bool> decisionToComplete;
            string decisionKey;

            lock (certificatePromptLock)
            {
                decisionToComplete = certificatePromptDecision;
                decisionKey = certificatePromptDecisionKey;
                certificatePromptDecision = null;
                certificatePromptDecisionKey = null;

                if (cacheDecision && !string.IsNullOrWhiteSpace(decisionKey))
                {
                    if (allow)
                        certificateDecisionCache[decisionKey] = true;
                    else
                        certificateDecisionCache.Remove(decisionKey);
                }
            }

            if (PART_CertificatePromptOverlay != null)
                PART_CertificatePromptOverlay.Visibility = Visibility.Collapsed;

            decisionToComplete?.TrySetResult(allow);
        }

        /// <summary>
        /// Used by CleanUp: empties the cache and answers any open prompt with false, so callers
        /// waiting on it do not hang.
        /// </summary>
        private void ClearCertificatePromptState()
        {
            TaskCompletionSource<bool> decisionToComplete;

            lock (certificatePromptLock)
            {
                decisionToComplete = certificatePromptDecision;
                certificatePromptDecision = null;
                certificatePromptDecisionKey = null;
                certificateDecisionCache.Clear();
            }

            if (PART_CertificatePromptOverlay != null)
                PART_CertificatePromptOverlay.Visibility = Visibility.Collapsed;

            decisionToComplete?.TrySetResult(false);
        }

        /// <summary>
        /// Relative or malformed URLs fall back to the trimmed text as the key.
        /// </summary>
        private static string GetCertificatePromptDecisionKey(string requestUrl)
        {
            if (string.IsNullOrWhiteSpace(requestUrl))
                return string.Empty;

            if (Uri.TryCreate(requestUrl, UriKind.Absolute, out var uri))
                return uri.Host;

            return requestUrl.Trim();
        }

        /// <summary>
        /// Falls back to the raw URL, or "Unknown host" when it is blank.
        /// </summary>
        private static string GetDisplayHostFromUrl(string requestUrl)
        {
            if (string.IsNullOrWhiteSpace(requestUrl))
                return "Unknown host";

            if (Uri.TryCreate(requestUrl, UriKind.Absolute, out var uri))
                return uri.Authority;

            return requestUrl;
        }

        private void PART_SimpleWeb_IsBrowserInitializedChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            // Mirrors the browser's initialized state into the view model, which this control's
            // FullScreenEnabled handler checks.
            if (ViewModel != null)
                ViewModel.IsBrowserInitialized = (bool) e.NewValue;
        }


        /// <summary>
        /// Renders the control to a PNG under the cache directory derived from the source's folder,
        /// using the source's file name, under the active user's impersonation. ReplaceThumbEvent
        /// then announces thumbFile with ".png" appended together with the source path. A blank
        /// AbsolutePath only logs an error.
        /// </summary>
        public async Task OverwriteThumbImage()
        {
            await AppInfo.Instance.ActiveUser.Impersonate(async () =>
            {
                if (string.IsNullOrWhiteSpace(ViewModel.AbsolutePath))
                {
                    this.Log()
                        .Error("OverwriteThumbImage() -> this.ViewModel.AbsolutePath was empty");
                    return;
                }

                var cacheDir = Fennedor.Helpers.IO.Util.CreateCacheName(Path.GetDirectoryName(ViewModel.AbsolutePath.ToString()));
                var fileName = Path.GetFileName(ViewModel.AbsolutePath.ToString());
                var thumbFile = Path.Combine(cacheDir, fileName);

                // Nothing is rendered if the cache directory cannot be ensured.
                if (await FileHelper.EnsureCacheDirectoryAsync(this, cacheDir))
                {
                    await UIThreadHelper.RunAsync(async () =>
                    {
                        await ImageHelper.SaveAsPngAsync(this, thumbFile);

                        MessageBus.Current.SendMessage(new ReplaceThumbEvent($"{thumbFile}.png", ViewModel.AbsolutePath));
                    });
                }
            });
        }

        #region Browser Navigation

        private void GoForward()
        {
            if (PART_SimpleWeb.CanGoForward)
            {
                PART_SimpleWeb.Forward();
                // The gesture flag is pulsed true and then false so view-model subscribers see a
                // change, even though it ends up false.
                ViewModel.RightGestureActive = true;
                ViewModel.RightGestureActive = false;
            }
        }

        private void GoBack()
        {
            if (PART_SimpleWeb.CanGoBack)
            {
                PART_SimpleWeb.Back();
                ViewModel.LeftGestureActive = true;
                ViewModel.LeftGestureActive = false;
            }
        }

        /// <summary>
        /// Clears only the cache; an open prompt keeps waiting for its answer.
        /// </summary>
        public void ClearCertificateDecisions()
        {
            lock (certificatePromptLock)
            {
                certificateDecisionCache.Clear();
            }
        }

        private void Refresh()
        {
            // Refresh does nothing while the browser has no address.
            if (this.PART_SimpleWeb.Address == null)
            {
                return;
            }

            // CEF only remembers allow/deny for the current message-loop lifetime.
            // When the user presses refresh here, clear the local app cache too so the
            // next certificate failure re-prompts for the same host.
            ClearCertificateDecisions();

            //If a file is accessed via file:///, it has encoded a file internally as html, so reloading will just show the html again.
            if (PART_SimpleWeb.Address.StartsWith("data:text/html"))
            {
                // Reassigning the view model's address reloads the original source instead of the
                // generated HTML.
                this.PART_SimpleWeb.Address = ViewModel.Address;
            }
            else
            {
                PART_SimpleWeb.Reload();
            }
        }

        /// <summary>
        /// Hides the browser behind the spinner; embed zoom changes use it around their one-second
        /// wait.
        /// </summary>
        private void SetIsBusy(bool isBusy)
        {
            if (isBusy)
            {
                PART_SimpleWeb.Visibility = Visibility.Hidden;
                this.BusySpinner.Visibility = Visibility.Visible;
            }
            else
            {
                PART_SimpleWeb.Visibility = Visibility.Visible;
                this.BusySpinner.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browserControl, IBrowser browser,
            IFrame frame, string targetUrl,
            string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture,
            IPopupFeatures popupFeatures,
            IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess,
            out IWebBrowser newBrowser)
        {
            // Invoke blocks the calling thread until the UI thread has set the address. The
            // one-way address binding then navigates this browser to the popup's URL.
            this.Dispatcher.Invoke(() =>
            {
                // Handle popup urls.  Some sites use POST instaead
                // of GET, flash will fail in that case  but html will
                // work.
                // so just load the popup in the main window.
                ViewModel.Address = targetUrl;
            });

            // Returning true with no new browser cancels the popup, so no second window opens.
            newBrowser = null; // no new windows
            return true; // cancel the popup
        }

        void ILifeSpanHandler.OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        bool ILifeSpanHandler.DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            // False lets the browser close normally.
            return false;
        }

        void ILifeSpanHandler.OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request,
            bool isRedirect)
        {
            return true;
        }

        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model)
        {
        }

        public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            // Context-menu callbacks claim every command and the menu run without doing anything,
            // so no context menu actions take place.
            return true; //tells cef to *not* do default action
        }

        public void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return true;
        }

        public void OnAddressChanged(IWebBrowser chromiumWebBrowser, AddressChangedEventArgs addressChangedArgs)
        {
            try
            {
                // Blank addresses are ignored.
                var newAddress = addressChangedArgs?.Address;
                if (string.IsNullOrWhiteSpace(newAddress))
                    return;

                // Invoke runs synchronously on the UI thread. SetAddressWithoutTrigger records the
                // new address without triggering navigation back through the binding.
                this.Dispatcher.Invoke(() =>
                {
                    if (ViewModel != null)
                    {
                        ViewModel.SetAddressWithoutTrigger(newAddress);
                    }
                });
            }
            catch (Exception e)
            {
                this.Log().Error(e, e.Message);
            }
        }

        public bool OnAutoResize(IWebBrowser chromiumWebBrowser, IBrowser browser, CefSharp.Structs.Size newSize)
        {
            // False leaves auto-resize and cursor changes to the browser's default handling.
            return false;
        }

        public bool OnCursorChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IntPtr cursor, CefSharp.Enums.CursorType type,
            CefSharp.Structs.CursorInfo customCursorInfo)
        {
            return false;
        }

        public void OnTitleChanged(IWebBrowser chromiumWebBrowser, TitleChangedEventArgs titleChangedArgs)
        {
        }

        public void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls)
        {
        }

        public void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen)
        {
        }

        public void OnLoadingProgressChange(IWebBrowser chromiumWebBrowser, IBrowser browser, double progress)
        {
        }

        public bool OnTooltipChanged(IWebBrowser chromiumWebBrowser, ref string text)
        {
            // Clearing the text and returning true suppresses browser tooltips.
            text = null;
            return true;
        }

        public void OnStatusMessage(IWebBrowser chromiumWebBrowser, StatusMessageEventArgs statusMessageArgs)
        {
        }

        public bool OnConsoleMessage(IWebBrowser chromiumWebBrowser, ConsoleMessageEventArgs consoleMessageArgs)
        {
            // Returning true keeps page console messages from being written to the console.
            return true;
        }

        private void OtherButtons_TouchDown(object sender, TouchEventArgs e)
        {
            // Marks the pointer as over the extra controls, stops pinning, and sets buttonClick so
            // the following touch-up is not sent to the page.
            if (ViewModel?.AnnotationViewModel != null) ViewModel.AnnotationViewModel.OverAdditionalControls = true;

            ViewModel.IsBeingPinned = false;
            buttonClick = true;
        }

        public void UpdateCounterScaleControls()
        {
            // Some events may be triggered before the template is applied, so protect those instances.
            if (this.PART_VideoControls == null || this.ScatterParent == null || this.PART_ControlsViewBox == null)
                return;

            // Example: with default scale 0.35, threshold 2 and scribble-sheet ScaleX 2, the
            // toolbar scales to 0.35 × 2 / 2 = 0.35. Both axes are divided by ScaleX.
            if (ViewModel != null)
                ControlsTransform.ScaleX = ControlsTransform.ScaleY = CONTROLBAR_DEFAULT_SCALE *
                                                                      ViewModel.ToolbarVertSizeThresholdValue;

            if (this.ScatterParent.ScribbleSheet != null)
            {
                this.ControlsTransform.ScaleX /= ScatterParent.ScribbleSheet.Scale.ScaleX;
                this.ControlsTransform.ScaleY /= ScatterParent.ScribbleSheet.Scale.ScaleX;
            }
        }

        // Check if a pointer event is within a certain pixel distance from the element borders using ReactivPointerArgs
        public bool IsPointerInBorderZone(ReactivPointerArgs e)
        {
            // Returns false with no pointer, no browser, or a browser with no laid-out size. A
            // point is in the zone when it is within 80 units of any edge, measured in browser
            // coordinates.
            if (e == null || PART_SimpleWeb == null)
                return false;

            var point = e.GetPosition(PART_SimpleWeb);
            var actualWidth = PART_SimpleWeb.ActualWidth;
            var actualHeight = PART_SimpleWeb.ActualHeight;

            if (actualWidth <= 0 || actualHeight <= 0)
                return false;

            // Check each of the four borders using the existing ActualWidth/ActualHeight properties
            var leftBorder = point.X <= BORDER_ZONE_PIXELS;
            var rightBorder = point.X >= actualWidth - BORDER_ZONE_PIXELS;
            var topBorder = point.Y <= BORDER_ZONE_PIXELS;
            var bottomBorder = point.Y >= actualHeight - BORDER_ZONE_PIXELS;

            return leftBorder || rightBorder || topBorder || bottomBorder;
        }


        private void PARTSimpleWebPointerDown(ReactivPointerArgs e)
        {
            // Order matters: overlay, then unpinned item, then pen or annotation mode, which hands
            // input to the ink canvas instead of the page.
            if (IsCertificatePromptVisible())
                return;

            if (CheckDisableBrowserEvents()) return;

            if (ViewModel.AnnotationViewModel != null && ((e.PointerType == ReactivPointerArgs.EventType.Pen && PART_InkCanvas != null) || ((ViewModel.AnnotationViewModel.FauxKeyboardEditMode != FauxKeyboardEditMode.None) || (ViewModel.AnnotationViewModel.EditMode))))
            {
                // Turning on ink canvas hit testing lets the pen or annotation tools take the
                // stroke.
                PART_InkCanvas.IsHitTestVisible = true;           
                return;
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Mouse)
            {
                webService.WebLeftMouseDown(e);
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Touch)
            {
                webService.WebTouchDown(e);
            }

            // Recorded before capture so later handlers can tell the press started on the toolbar.
            IsOverBottomBar = PART_ControlsViewBox.IsMouseOver || PART_ControlsViewBox.AreAnyTouchesOver;

            // Because && binds before ||, capture is taken for every mouse or pen press and for
            // touch only while the item is not pinned.
            if (e.PointerType != ReactivPointerArgs.EventType.Touch || ViewModel != null && !ViewModel.IsPinned)
            {
                Mouse.Capture(PART_SimpleWebTouchableBorder);
            }
        }

        private void PARTSimpleWebTouchUp(ReactivPointerArgs e)
        {
            if (IsCertificatePromptVisible())
                return;

            if (buttonClick)
            {
                return;
            }

            // Capture is released before the null and gate checks, so it is let go even when the
            // page gets nothing.
            PART_SimpleWebTouchableBorder.ReleaseMouseCapture();

            if (e == null)
            {
                // A null argument means there is no position, so the pending mouse press is
                // cancelled instead of completed.
                webService.WebCancelLeftMouseUp();
                return;
            }

            if (CheckDisableBrowserEvents())
            {
                // While browser events are disabled, both pending touch and mouse presses are
                // cancelled so the page does not keep a press that never ends.
                webService.WebCancelTouchUp(e);
                webService.WebCancelLeftMouseUp();
                return;
            }

            if ((e.PointerType == ReactivPointerArgs.EventType.Pen && PART_InkCanvas != null) || ((ViewModel.AnnotationViewModel.FauxKeyboardEditMode != FauxKeyboardEditMode.None) || (ViewModel.AnnotationViewModel.EditMode)))
            {
                // Pen and annotation releases belong to the ink canvas and are not forwarded.
                return;
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Mouse)
            {
                webService.WebLeftMouseUp(e);
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Touch)
            {
                webService.WebTouchUp(e);
            }

            IsOverBottomBar = false;
        }

        private void HandleReactivPointerMove(ReactivPointerArgs e)
        {
            if (IsCertificatePromptVisible())
                return;

            // Moves are ignored while pinning, while the item is unpinned, and in pen or
            // annotation mode; only touch moves are forwarded.
            if (ViewModel.IsBeingPinned)
            {
                return;
            }

            if (CheckDisableBrowserEvents())
            {
                return;
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Pen || (ViewModel.AnnotationViewModel.FauxKeyboardEditMode != FauxKeyboardEditMode.None) || (ViewModel.AnnotationViewModel.EditMode))
            {
                return;
            }

            if (e.PointerType == ReactivPointerArgs.EventType.Touch)
            {
                webService.WebTouchMove(e);
            }
        }

        private void PARTSimpleWebTouchMove(object sender, TouchEventArgs e)
        {
            // Touch moves bubbled to the scatter parent take the same path as the control's own
            // touch moves.
            HandleReactivPointerMove(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Browser input is ignored while the item is not pinned, unless annotation full screen is enabled.
        /// </summary>
        /// <returns>True if events should be disabled/ignored.</returns>
        private bool CheckDisableBrowserEvents()
        {
            // A missing view model or annotation view model means events are allowed.
            var wvm = ViewModel;
            var annviewmodel = (ViewModel as MediaItemViewModel)?.AnnotationViewModel;
            if (wvm == null || annviewmodel == null) return false;

            if (annviewmodel.FullScreenEnabled) return false;

            return !wvm.IsPinned;
        }

        private void MouseMoveWebEvent(object sender, MouseEventArgs e)
        {
            // Mouse moves are forwarded whatever the pointer type, after the same overlay, pinning
            // and unpinned checks.
            if (IsCertificatePromptVisible())
                return;

            if (ViewModel.IsBeingPinned)
            {
                return;
            }

            if (CheckDisableBrowserEvents())
            {
                return;
            }

            webService.WebMouseMove(new ReactivPointerArgs(e));
        }

        #region Event Handlers

        #region Mouse Input

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var vm = ViewModel;
            if (vm == null) return;
            // Ctrl plus wheel changes zoom by ZoomStep, or by 0.05 when ZoomStep is not positive,
            // clamped to ZoomMin and ZoomMax. Example: slider 1.0, step 0.05, wheel up gives 1.05.
            // Without Ctrl the wheel scrolls the page; both paths mark the event handled.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                e.Handled = true;
                vm.IsMouseMode = true;
                // Use WebViewModel ZoomStep when available
                double step = vm.ZoomStep > 0 ? vm.ZoomStep : 0.05;
                double target = vm.ZoomSliderValue + (e.Delta > 0 ? step : -step);
                double clamped = Math.Max(vm.ZoomMin, Math.Min(vm.ZoomMax, target));
                vm.ZoomSliderValue = clamped;
            }
            else
            {
                e.Handled = true;
                vm.IsMouseMode = true;
                webService.WebMouseWheelScroll(e);
            }
        }

        #endregion Mouse Input

        #region Keyboard Input

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // tab and shift+tab
            if (e.Key == Key.Tab)
            {
                // Moves focus forward on Tab and back on Shift+Tab from the focused element; other
                // modifier combinations fall through unhandled.
                if (this.IsKeyboardFocusWithin)
                {
                    UIElement focusedElement = Keyboard.FocusedElement as UIElement;
                    if (focusedElement != null)
                    {
                        if (Keyboard.Modifiers == ModifierKeys.None)
                        {
                            focusedElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                            e.Handled = true;
                        }
                        else if (Keyboard.Modifiers == ModifierKeys.Shift)
                        {
                            focusedElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        protected override async void OnKeyDown(KeyEventArgs e)
        {
            // Ctrl+M toggles mute, waits 250 ms for the IsMuted change to apply, and then copies
            // the result to VolumeWasMutedShowUI before showing the controls.
            if (e.Key == Key.M && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ViewModel?.ToggleVolume.Execute().Subscribe();
                await Task.Delay(250);
                ((MediaItemViewModel) ViewModel).VolumeWasMutedShowUI = ViewModel.IsMuted;
                ScatterParent?.ShowControls(true, true, false, false, false);

                e.Handled = true;
            }
        }

        #endregion Keyboard Input

        #endregion Event Handlers

        public void CleanUp()
        {
            // A null disposables means CleanUp already ran, so a second call returns at once.
            if (disposables == null)
                return;

            // Pending certificate waiters are answered false before the browser and its handler go
            // away.
            ClearCertificatePromptState();

            AppInfo.Instance.WorkspaceFileUpdated -= WorkspaceFileUpdated;

            mivm = null;
            Library = null;

            webService?.Dispose();

            webWidthBinding?.Dispose();
            webHeightBinding?.Dispose();
            layoutWidthBinding?.Dispose();
            layoutHeightBinding?.Dispose();
            addressBinding?.Dispose();

            // Ends every subscription made in setup and OnApplyTemplate; set to null so a repeat
            // call stops at the first check.
            disposables?.Dispose();
            disposables = null;

            if (ScatterParent != null)
            {
                ScatterParent.PreviewTouchMove -= PARTSimpleWebTouchMove;
            }

            ScatterParent = null;

            if (PART_SimpleWeb != null)
            {
                try
                {
                    // Loading stops, the address is cleared and the browser cleaned up, in that
                    // order; any exception is logged so teardown still completes.
                    PART_SimpleWeb.StopCommand.Execute(true);
                    PART_SimpleWeb.Address = null;
                    PART_SimpleWeb.CleanupCommand.Execute(true);
                }
                catch (Exception e)
                {
                    LogHost.Default.Error(e, e.Message, "CleanUp");
                }
            }

            // Allows the next activation to rebuild everything.
            initComplete = false;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the disposing path unhooks the workspace event; the finalizer path just
                // sets the flag.
                if (disposing)
                {
                    AppInfo.Instance.WorkspaceFileUpdated -= WorkspaceFileUpdated;
                }

                disposedValue = true;
            }
        }

        ~SimpleWebControl()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void SetBrowserZoomScale(double scale)
        {
            var browser = PART_SimpleWeb;
            if (browser == null || !browser.IsBrowserInitialized)
                return;

            // Scales of zero or less are ignored, since the logarithm below needs a positive
            // input.
            if (scale <= 0)
                return;

            // CEF zoom levels grow by a factor of 1.2 per step
            double zoomLevel = Math.Log(scale) / Math.Log(1.2);
            browser.SetZoomLevel(zoomLevel);
        }

        /// <summary>
        /// Runs from the dispatcher after the first main-frame load. SVG sources wait four seconds
        /// first, and embeds are zoomed to 1.5 behind the spinner. The thumbnail is written only
        /// when no permanent one exists, after which both thumbnail flags are set.
        /// </summary>
        private async void CaptureThumbnailAfterLoad()
        {
            if (((MediaItemViewModel) ViewModel).AbsolutePath != null)
            {
                // SVG files can have issues, make time for them.
                if (((MediaItemViewModel) ViewModel).AbsolutePath.EndsWith(".svg")) await Task.Delay(4000);

                await Task.Factory.StartNew(() =>
                {
                });

                if (ViewModel.IsYoutubeEmbed)
                {
                    SetIsBusy(true);
                    await Task.Delay(1000);
                    SetBrowserZoomScale(1.5);
                    double adjusted =
                        Math.Max(ViewModel.ZoomMin, Math.Min(ViewModel.ZoomMax, 1.5));
                    ViewModel.ZoomSliderValue = adjusted;
                    SetIsBusy(false);
                }

                if (ViewModel.HasPermanentThumb)
                {
                    return; // do not overwrite existing thumbs
                }

                await OverwriteThumbImage();
                ((MediaItemViewModel) ViewModel).HasThumbnail = true;
                ViewModel.HasPermanentThumb = true;
            }
        }
    }
}
