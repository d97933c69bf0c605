/*
 * A WPF view for a LibraryViewModel that shows and hides the library panel in two modes chosen by
 * PlayerSettings.UseCleanUI. In classic mode, hovering or touching expands an unpinned library and
 * a 2.5 s inactivity timer collapses it again. In clean UI mode, the panel slides down by a
 * computed Y offset on a TranslateTransform, and an expand/collapse handle fades in when the
 * pointer nears the window bottom or the handle, using fade messages on the message bus. The
 * template grid's Loaded handler must attach that shared transform before any slide has an effect,
 * and the handle is looked up lazily and shared between the fade and mouse handlers. The view also
 * answers the view model's confirmation interactions with popups, scales icons by UIScaleFactor,
 * blocks focus-navigation keys, limits popup heights to the window and saves a screenshot as PNG.
 */
namespace Fennedor.Reactiv.Views
{
    using ReactiveUI;
    using Splat;
    using System;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Fennedor.Controls;
    using Fennedor.Helpers;
    using Fennedor.Input.Utility;
    using Fennedor.Reactiv.Controls;
    using Fennedor.Reactiv.Controls.Views;
    using Fennedor.Reactiv.Controls.Views.Dialogs;
    using Fennedor.Reactiv.Events;
    using Fennedor.Reactiv.Helpers;
    using Fennedor.Reactiv.Services;
    using Fennedor.Reactiv.Services.Licensing;
    using Fennedor.Reactiv.ViewModels;
    using Fennedor.Reactiv.ViewModels.Dialogs;
    using Fennedor.Services;
    using Fennedor.Views;
    using WpfKb.Controls;
    using TabControlEx = Fennedor.Controls.TabControlEx;
    using UserControl = System.Windows.Controls.UserControl;

    /// <summary>
    /// Interaction logic for LibraryView3.xaml
    /// </summary>
    public partial class LibraryView3 : UserControl, IViewFor<LibraryViewModel>, IDisposable, IEnableLogger
    {
        /// <summary>
        /// Backing store for ViewModel; the constructor mirrors every value set here into
        /// DataContext.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ViewModelProperty = System.Windows.DependencyProperty.Register(nameof(ViewModel), typeof(LibraryViewModel), typeof(LibraryView3));
        /// <summary>
        /// Static reference to the most recently constructed view; each construction overwrites it.
        /// </summary>
        public static LibraryView3 Instance;
        /// <summary>
        /// Holds the ViewModel-to-DataContext binding and the activation registration for the
        /// control's whole life; Dispose(true) disposes it.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Classic-mode delayed collapse: started on template mouse leave, stopped on mouse enter,
        /// ticking into InctivityTimerElapsed.
        /// </summary>
        private DispatcherTimer inactivityTimer = new DispatcherTimer();
        /// <summary>
        /// Collects the PITCHWebCamVM subscriptions made each time the mute button loads; Clear
        /// runs when an activation scope ends.
        /// </summary>
        private CompositeDisposable webCamMuteToggleDisposal = new CompositeDisposable();
        /// <summary>
        /// Makes Dispose run its teardown only once.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Found by name under MainLayout on each activation; templateRoot_MouseEnter reads its
        /// mouse and touch state, so that handler relies on activation having run.
        /// </summary>
        private StackPanel ButtonStackPanel;
        /// <summary>
        /// Captured by ZoomBtnLoaded and TeamsBtnLoaded and used as PlacementTarget for the two
        /// camera-switch popups; null until the buttons load.
        /// </summary>
        private Button ZoomBtn;
        private Button TeamsBtn;
        /// <summary>
        /// Assigned only the first time PITCHWebCamVM is non-null after the mute button loads; the
        /// null check keeps a second Click handler from being attached.
        /// </summary>
        private Button MuteBtn;

        // CleanUI handle fade settings
        private const double CLEANUI_HANDLE_FADE_DURATION_SECONDS = 0.3;
        /// <summary>
        /// Both window mouse handlers test "window height minus cursor Y &lt;= 50" against this.
        /// </summary>
        private const double CLEANUI_HANDLE_EDGE_THRESHOLD_PIXELS = 50.0; // Pixels from bottom of window to trigger fade-in
        /// <summary>
        /// Compared with the straight-line distance from the cursor to the handle's center in
        /// window coordinates.
        /// </summary>
        private const double CLEANUI_HANDLE_PROXIMITY_RADIUS_PIXELS = 100.0; // Pixels around handle center to trigger fade-in
        /// <summary>
        /// Resolved lazily, by FindName and then a visual-tree search, either by the first fade
        /// message or by a mouse move; both paths fill this same field.
        /// </summary>
        private System.Windows.Controls.Primitives.ToggleButton cleanUIExpandCollapseButton;
        /// <summary>
        /// Starts true to match the handle's initial opacity of 1; FadeCleanUIHandle compares
        /// requests against it to skip animations that would not change anything.
        /// </summary>
        private bool cleanUIHandleVisible = true; // Tracks if handle is currently visible (or animating to visible)
        /// <summary>
        /// Set on each activation; the window mouse handlers measure positions against it and do
        /// nothing while it is null.
        /// </summary>
        private System.Windows.Window _parentWindow;
        /// <summary>
        /// One transform shared by templateRoot_Loaded, which attaches it to the template grid, and
        /// AnimateGrid, which animates its Y; AnimateGrid does nothing while it is still null.
        /// </summary>
        private System.Windows.Media.TranslateTransform myTrans;

        /// <summary>
        /// Wires the binding and timer at once and defers everything that needs the window or view
        /// model to WhenActivated, whose subscriptions are tied to the activation scope d.
        /// </summary>
        public LibraryView3()
        {
            // Published before InitializeComponent, so the static reference is already set while
            // the XAML loads.
            Instance = this;
            // Attached before InitializeComponent; ChangeSize returns early while ViewModel is
            // still null.
            this.SizeChanged += LibraryViewSizeChanged;
            this.InitializeComponent();

            // Keeps DataContext equal to ViewModel so XAML bindings resolve against the same
            // LibraryViewModel; this lives for the control's lifetime, not per activation.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(this.disposables);

            // With 2500 ms, a pointer leaving an unpinned library at t=0 collapses it at about
            // t=2.5 s, unless a mouse enter stops the timer first or the pointer is over the
            // control when the tick arrives.
            this.inactivityTimer.Interval = TimeSpan.FromMilliseconds(2500);
            this.inactivityTimer.Tick += InctivityTimerElapsed;

            // Each activation re-reads the window, settings and view model and rebuilds every
            // subscription into d; the view model is captured once as libraryVM, so a later
            // ViewModel change reaches these lambdas only at the next activation.
            this.WhenActivated(d =>
            {
                // GetWindow returns null when the control is not hosted in a Window; then the
                // pointer-driven handle fade is never triggered from here.
                this._parentWindow = System.Windows.Window.GetWindow(this);
                if (this._parentWindow != null)
                {
                    // Window-level events see pointer movement anywhere in the window, so the
                    // handle can be revealed while the pointer is outside the library's own
                    // bounds.
                    this._parentWindow.PreviewMouseMove += ParentWindow_PreviewMouseMove;
                    this._parentWindow.MouseLeave += ParentWindow_MouseLeave;
                }
                
                this.ButtonStackPanel = VisualUtility.FindChild(this.MainLayout, "LibraryButtonStackPanel") as StackPanel;
                // Resolved once per activation; the lambdas below and SetInitialCollapseState all
                // close over this instance.
                var playerSettings = Locator.Current.GetService<PlayerSettings>();
                var libraryVM = this.ViewModel;

                // Without a view model at activation, none of the subscriptions below are made;
                // only the webcam cleanup is registered.
                if (libraryVM != null)
                {
                    // WhenAnyValue emits the current value at once, so this runs on activation and
                    // again on every change of UseCleanUI.
                    playerSettings.WhenAnyValue(x => x.UseCleanUI)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(useCleanUI =>
                        {
                            if(useCleanUI)
                            {
                                if(libraryVM.Collapsed)
                                {
                                    // Only the Suite and UNKNOWN brandings first expand a
                                    // classically collapsed library and re-collapse it 300 ms
                                    // later; other brandings apply the clean UI offset directly.
                                    if (AppInfo.Instance.CurrentAppBranding == AppID.Suite || AppInfo.Instance.CurrentAppBranding == AppID.UNKNOWN)
                                    {                        
                                        libraryVM.SetLibraryCollapsedState(false, true);

                                        // Wait for library animation to complete before collapsing again
                                        Observable.Timer(TimeSpan.FromMilliseconds(300), RxApp.MainThreadScheduler)
                                            .Take(1)
                                            .Subscribe(_ =>
                                            {
                                                // UseCleanUI may have been switched off during the
                                                // 300 ms wait; then the delayed collapse is skipped.
                                                if (!playerSettings.UseCleanUI)
                                                    return;

                                                SetInitialCollapseState();
                                            })
                                            .DisposeWith(d);
                                    }
                                    else
                                    {
                                        SetInitialCollapseState();
                                    }
                                }
                                else
                                {
                                    SetInitialCollapseState();
                                }                                
                            }
                            else
                            {
                                // Leaving clean UI clears its collapse flag and slides the
                                // transform back to Y = 0, since AnimateGrid ignores the offset
                                // when not collapsed.
                                libraryVM.CleanUI_Collapse = false;
                                this.AnimateGrid(false, libraryVM.CleanUI_LibraryYOffset);
                            }
                        })
                        .DisposeWith(d);


                    // Resolved once; the subscriptions below read InWorkspace from it each time an
                    // event arrives.
                    var svm = Locator.Current.GetService<IShellContentViewModel>();

                    // The banner changes the fallback offset (for example 205 versus 170 outside
                    // OpsBook) and the measured MainLayout height, so the clean UI offset is
                    // recomputed whenever it toggles; outside clean UI the call does nothing.
                    libraryVM.WhenAnyValue(x => x.IsFreemiumBannerVisible)
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(x =>
                        {
                            SetInitialCollapseState();
                        })
                        .DisposeWith(d);

                    // When another source announces it opened while inside the workspace, the
                    // library is forced to its clean UI collapsed position; messages this view
                    // sends from ToggleButton_Unchecked carry Source Library and are ignored here.
                    MessageBus.Current.Listen<CleanUIOpenedEvent>()
                        .Subscribe(x =>
                        {
                            if (playerSettings.UseCleanUI)
                            {
                                if (svm.InWorkspace && x.Source != CleanUIOpenedSource.Library)
                                {
                                    // Already collapsed: returning avoids restarting the slide
                                    // animation toward the same offset.
                                    if (libraryVM.CleanUI_Collapse)
                                    {
                                        return;
                                    }

                                    this.ViewModel.CleanUI_Collapse = true;
                                    this.AnimateGrid(this.ViewModel.CleanUI_Collapse, this.ViewModel.CleanUI_LibraryYOffset);
                                }
                            }
                        })
                        .DisposeWith(d);

                    // Fade requests, including those from this view's own window mouse handlers,
                    // are applied only in clean UI mode and inside the workspace.
                    MessageBus.Current.Listen<CleanUIHandleFadeEvent>()
                        .Subscribe(x =>
                        {
                            if (playerSettings.UseCleanUI && svm.InWorkspace)
                            {
                                // Find the button if it hasn't been found yet
                                if (this.cleanUIExpandCollapseButton == null)
                                {
                                    this.cleanUIExpandCollapseButton = this.MainLayout.FindName("CleanUI_ExpandCollapseButton") as ToggleButton
                                        ?? VisualUtility.FindChild(this.MainLayout, "CleanUI_ExpandCollapseButton") as ToggleButton;
                                    
                                    // Ensure opacity and state are initialized correctly when handle is first found
                                    if (this.cleanUIExpandCollapseButton != null)
                                    {
                                        // Sets a known starting opacity that matches
                                        // cleanUIHandleVisible = true, so the first fade-out
                                        // animates from fully visible.
                                        this.cleanUIExpandCollapseButton.Opacity = 1.0;
                                        this.cleanUIHandleVisible = true;
                                    }
                                }
                                
                                this.FadeCleanUIHandle(x.FadeIn);
                            }
                        })
                        .DisposeWith(d);

                    // Runs on every entry into the workspace, and immediately on activation if
                    // already inside; a change to false is ignored.
                    svm.WhenAnyValue(x => x.InWorkspace)
                        .Subscribe(inWorkspace =>
                        {
                            if (!inWorkspace)
                            {
                                return;
                            }

                            // Computes the offset before the banner flag below may change; if it
                            // does change, the IsFreemiumBannerVisible subscription recomputes it.
                            SetInitialCollapseState();

                            // Without a registered licensing service the banner flag keeps its
                            // current value.
                            var licensingService = Locator.Current.GetService<LicensingService>();
                            if (licensingService != null)
                            {
                                // A cancelled plan always shows the banner; otherwise it shows
                                // exactly when CanRunSuite is false.
                                if (AppInfo.Instance.ZohoPlanCancelled)
                                {
                                    libraryVM.IsFreemiumBannerVisible = true;
                                }
                                else
                                {
                                    libraryVM.IsFreemiumBannerVisible = !licensingService.CanRunSuite;
                                }
                            }

                            // In clean UI the offset logic above owns the collapse, so the
                            // pinned/unpinned state below is applied only in classic mode.
                            if (playerSettings.UseCleanUI)
                            {
                                return;
                            }

                            // Unpinned libraries start collapsed and pinned ones expanded; the
                            // second argument is true when collapsing and false when expanding,
                            // and its meaning is defined by the view model.
                            if (!libraryVM.Pinned)
                            {
                                libraryVM.SetLibraryCollapsedState(true, true);
                            }
                            else
                            {
                                libraryVM.SetLibraryCollapsedState(false, false);
                            }
                        })
                        .DisposeWith(d);


                    // Hidden rather than Collapsed keeps MainLayout in the layout with its
                    // ActualHeight, which SetInitialCollapseState and ChangeSize read.
                    libraryVM.WhenAnyValue(x => x.LibraryVis)
                        .Subscribe(x =>
                        {
                            if (x)
                            {
                                this.MainLayout.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                this.MainLayout.Visibility = Visibility.Hidden;
                            }
                        })
                        .DisposeWith(d);

                    // Anchors the confirmation dialog above the button named ScreenRecord, or
                    // centers it when no such button is in the visual tree, and returns the
                    // dialog's bool as the interaction's output.
                    libraryVM.ConfirmStartScreenRecord.RegisterHandler(async interaction =>
                    {
                        Button button = VisualTreeLinq.VisualTreeDescendants(this.MainLayout).OfType<Button>().FirstOrDefault(x => x.Name == "ScreenRecord");

                        PlacementMode placement = button != null ? PlacementMode.Top : PlacementMode.Center;

                        StartScreenRecDialogViewModel dialogVM = new StartScreenRecDialogViewModel(interaction.Input);
                        StartScreenRecDialog dialog = new StartScreenRecDialog
                        {
                            Placement = placement,
                            PlacementTarget = button,
                            ViewModel = dialogVM
                        };

                        // The interaction stays pending until the dialog closes, so the view
                        // model's awaiting code resumes only after the user's answer.
                        bool result = await dialog.ShowAsync();

                        interaction.SetOutput(result);
                    }).DisposeWith(d);

                    // Any popup result other than OK, including a dismissal, answers false.
                    libraryVM.ConfirmCamToZoomSwitch.RegisterHandler(async interaction =>
                    {
                        var message = await new PopupMessageBox()
                            {
                                Title = LocalizationProviderHelper.GetLocalizedValue<string>("ToolTip_BackToZoomSwitch"),
                                UseButtonIcons = true,
                                MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                                Placement = PlacementMode.Top,
                                PlacementTarget = this.ZoomBtn
                            }.ShowAsync();

                        if (message == StandardMessageBoxResult.OK)
                        {
                            interaction.SetOutput(true);
                        }
                        else
                        {
                            interaction.SetOutput(false);
                        }
                    }).DisposeWith(d);

                    // Same pattern as the previous handler, with its own localized title and
                    // anchored to the button captured by TeamsBtnLoaded.
                    libraryVM.ConfirmCamToTeamsSwitch.RegisterHandler(async interaction =>
                    {
                        var message = await new PopupMessageBox()
                        {
                            Title = LocalizationProviderHelper.GetLocalizedValue<string>("ToolTip_BackToTeamsSwitch"),
                            UseButtonIcons = true,
                            MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                            Placement = PlacementMode.Top,
                            PlacementTarget = this.TeamsBtn
                        }.ShowAsync();

                        if (message == StandardMessageBoxResult.OK)
                        {
                            interaction.SetOutput(true);
                        }
                        else
                        {
                            interaction.SetOutput(false);
                        }
                    }).DisposeWith(d);
                }

                // Registered even without a view model; Clear disposes the mute button's
                // PITCHWebCamVM subscriptions at each deactivation and leaves the container usable
                // for the next load.
                Disposable.Create(() =>
                {
                    webCamMuteToggleDisposal?.Clear();
                }).DisposeWith(d);

                // Local function so it can share playerSettings and libraryVM with the
                // subscriptions; it forces clean UI collapse and slides by the measured MainLayout
                // height minus 35, or by fixed fallbacks before layout has a height.
                void SetInitialCollapseState()
                {
                    if (!playerSettings.UseCleanUI)
                        return;

                    libraryVM.CleanUI_Collapse = true;
                    // Forces a layout pass so ActualHeight reflects the current content, for
                    // example a banner just shown, before it is read.
                    this.UpdateLayout();

                    // default values in case of issues here
                    var mainLayoutHeight = this.MainLayout.ActualHeight;
                    var bottomMargin = 35;

                    // ActualHeight is 0 before the first layout; then OpsBook branding uses 80
                    // with the banner or 50 without, and every other branding 205 or 170.
                    if (mainLayoutHeight <= 0)
                    {
                        if (AppInfo.Instance.CurrentAppBranding == AppID.OpsBook)
                        {
                            libraryVM.CleanUI_LibraryYOffset = libraryVM.IsFreemiumBannerVisible ? 80 : 50;                    
                        }
                        else
                        {
                            libraryVM.CleanUI_LibraryYOffset = libraryVM.IsFreemiumBannerVisible ? 205 : 170;
                        }
                    }
                    else
                    {
                        // A MainLayout measured at 205 gives an offset of 170, so the panel slides
                        // 170 down and keeps its top 35 px above its original bottom edge.
                        libraryVM.CleanUI_LibraryYOffset = mainLayoutHeight - bottomMargin;
                    }

                    this.AnimateGrid(libraryVM.CleanUI_Collapse, libraryVM.CleanUI_LibraryYOffset);
                }

            }).DisposeWith(this.disposables);
        }


        /// <summary>
        /// CLR wrapper over ViewModelProperty; because the constructor observes this property,
        /// assigning it also updates DataContext.
        /// </summary>
        public LibraryViewModel ViewModel
        {
            get { return (LibraryViewModel)this.GetValue(ViewModelProperty); }
            set { this.SetValue(ViewModelProperty, value); }
        }



        /// <summary>
        /// The setter's cast throws InvalidCastException for any non-null value that is not a
        /// LibraryViewModel.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return this.ViewModel; }
            set { this.ViewModel = (LibraryViewModel)value; }
        }


        /// <summary>
        /// Creates the transform once and reuses it, so a reloaded template grid receives the same
        /// transform with its current animated Y; a sender that is not a Grid gets nothing
        /// attached.
        /// </summary>
        private void templateRoot_Loaded(object sender, RoutedEventArgs e)
        {
            var grid = sender as Grid;

            if (myTrans == null)
            {
                myTrans = new System.Windows.Media.TranslateTransform();
            }

            if (grid != null)
            {
                grid.RenderTransform = myTrans;
            }
        }

        /// <summary>
        /// Slides over 0.25 s to yOffset when collapsed, or to 0 otherwise. SnapshotAndReplace
        /// starts from the current animated value, so collapsing to 170 and expanding after 0.1 s
        /// begins near 68 and eases back to 0 over a fresh 0.25 s without a jump.
        /// </summary>
        private void AnimateGrid(bool isCollapsed, double yOffset)
        {
            DoubleAnimation myDoubleAnimation = new DoubleAnimation
            {                
                Duration = TimeSpan.FromSeconds(0.25),
                To = isCollapsed ? yOffset : 0               
            };
            myTrans?.BeginAnimation(TranslateTransform.YProperty, myDoubleAnimation, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Animates opacity to 1 or 0 over 0.3 s with a quadratic ease; it returns early when the
        /// handle is not yet found or already heading to the requested state, so the stream of
        /// fade-in messages from mouse moves does not restart the animation.
        /// </summary>
        private void FadeCleanUIHandle(bool fadeIn)
        {
            if (this.cleanUIExpandCollapseButton == null)
            {
                return;
            }

            if (fadeIn == this.cleanUIHandleVisible)
            {
                return;
            }

            // Set when the animation starts, so the flag tracks the target state rather than the
            // current opacity.
            this.cleanUIHandleVisible = fadeIn;

            // Cancel any existing animation and start a new one
            var fadeAnimation = new DoubleAnimation
            {
                Duration = TimeSpan.FromSeconds(CLEANUI_HANDLE_FADE_DURATION_SECONDS),
                To = fadeIn ? 1.0 : 0.0,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            this.cleanUIExpandCollapseButton.BeginAnimation(
                UIElement.OpacityProperty,
                fadeAnimation,
                HandoffBehavior.SnapshotAndReplace  // This cancels any existing animation
            );
        }

        /// <summary>
        /// Runs on every pointer move in the window and only ever requests fade-in, never fade-out.
        /// With a window 800 tall, a cursor at Y 760 is 40 from the bottom, within 50, so fade-in
        /// is sent and the proximity check is skipped.
        /// </summary>
        private void ParentWindow_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            var svm = Locator.Current.GetService<IShellContentViewModel>();

            if (this.ViewModel == null || svm == null || !svm.InWorkspace || !playerSettings.UseCleanUI)
            {
                return;
            }

            if (this._parentWindow == null)
            {
                return;
            }

            // Taken relative to the window, the same coordinate space the handle center is
            // transformed into below.
            Point mousePos = e.GetPosition(this._parentWindow);
            double distanceFromBottom = this._parentWindow.ActualHeight - mousePos.Y;
            
            // Check if mouse is within threshold pixels from bottom of Main window (between LibraryView and the bottom of Main)
            if (distanceFromBottom <= CLEANUI_HANDLE_EDGE_THRESHOLD_PIXELS)
            {
                // Send message to fade in handle
                MessageBus.Current.SendMessage(new CleanUIHandleFadeEvent(fadeIn: true));
                return;
            }            

            // Also check proximity to handle itself
            if (this.cleanUIExpandCollapseButton == null)
            {
                // Same lazy lookup as the fade subscription, but this path leaves the handle's
                // opacity as it is.
                this.cleanUIExpandCollapseButton = this.MainLayout.FindName("CleanUI_ExpandCollapseButton") as ToggleButton
                    ?? VisualUtility.FindChild(this.MainLayout, "CleanUI_ExpandCollapseButton") as ToggleButton;
            }
            
            // A handle faded to opacity 0 still reports IsVisible, so proximity can bring it back;
            // a hidden or collapsed handle is skipped.
            if (this.cleanUIExpandCollapseButton != null && this.cleanUIExpandCollapseButton.IsVisible)
            {
                try
                {
                    // TransformToAncestor throws InvalidOperationException when the handle is not
                    // a descendant of the window; the catch below swallows that and any other
                    // failure.
                    var transform = this.cleanUIExpandCollapseButton.TransformToAncestor(this._parentWindow);
                    Point handleCenter = transform.Transform(new Point(
                        this.cleanUIExpandCollapseButton.ActualWidth / 2.0,
                        this.cleanUIExpandCollapseButton.ActualHeight / 2.0
                    ));

                    // Euclidean distance: a cursor at (400,700) and a center at (460,780) are
                    // exactly 100 apart, which still counts as within the radius.
                    double distance = (mousePos - handleCenter).Length;

                    if (distance <= CLEANUI_HANDLE_PROXIMITY_RADIUS_PIXELS)
                    {
                        // Send message to fade in handle
                        MessageBus.Current.SendMessage(new CleanUIHandleFadeEvent(fadeIn: true));
                    }
                }
                catch
                {
                    // Ignore transform errors if control is not properly initialized
                }
            }
        }

        /// <summary>
        /// Leaving the window within 50 px of its bottom sends a fade-in; leaving elsewhere sends
        /// nothing.
        /// </summary>
        private void ParentWindow_MouseLeave(object sender, MouseEventArgs e)
        {
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            var svm = Locator.Current.GetService<IShellContentViewModel>();

            if (this.ViewModel == null || svm == null || !svm.InWorkspace || !playerSettings.UseCleanUI)
            {
                return;
            }

            if (this._parentWindow == null)
            {
                return;
            }

            Point mousePos = e.GetPosition(this._parentWindow);
            double distanceFromBottom = this._parentWindow.ActualHeight - mousePos.Y;

            if (distanceFromBottom <= CLEANUI_HANDLE_EDGE_THRESHOLD_PIXELS)
            {
                // Mouse left near bottom - keep handle visible
                MessageBus.Current.SendMessage(new CleanUIHandleFadeEvent(fadeIn: true));
            }
        }

        private void LibraryViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ChangeSize();
        }

        /// <summary>
        /// Pushes the view's Width, the main window root panel's height and a bottom-aligned
        /// position into the view model through its MediaItemViewModel base; with a main height of
        /// 1080 and MainLayout at 171, Position becomes (0, 909). The main window's Content must be
        /// a Panel for the cast.
        /// </summary>
        private void ChangeSize()
        {
            var libraryVM = this.ViewModel;

            if (this.ViewModel != null)
            {
                double mainHeight = ((Panel)Application.Current.MainWindow.Content).ActualHeight;
                ((MediaItemViewModel)libraryVM).Width = this.Width;
                libraryVM.TotalHeight = mainHeight;
                ((MediaItemViewModel)libraryVM).Position = new Point(0, mainHeight - this.MainLayout.ActualHeight);
            }

            if (this.ViewModel == null)
            {
                return;
            }

            // Fixed heights, 67 collapsed and 171 expanded, are recorded rather than measured
            // values.
            if (this.ViewModel.Collapsed)
            {
                AppInfo.Instance.LibraryControlHeight = 67;
            }
            else
            {
                AppInfo.Instance.LibraryControlHeight = 171;
            }
        }

        /// <summary>
        /// Only the clean UI handle drives the slide, using CleanUI_Collapse as it stands when the
        /// event fires; every toggle also releases any held media item.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null)
            {
                if ((sender as System.Windows.Controls.Primitives.ToggleButton).Name == "CleanUI_ExpandCollapseButton")
                {
                    this.AnimateGrid(this.ViewModel.CleanUI_Collapse, this.ViewModel.CleanUI_LibraryYOffset);
                }

                CancelHeldItem();
            }
        }

        /// <summary>
        /// When the flag shows expanded, it announces CleanUIOpenedEvent with source Library, which
        /// this view's own subscription ignores, before sliding.
        /// </summary>
        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null)
            {
                if ((sender as System.Windows.Controls.Primitives.ToggleButton).Name == "CleanUI_ExpandCollapseButton")
                {
                    if(!this.ViewModel.CleanUI_Collapse)
                    {
                        MessageBus.Current.SendMessage(new CleanUIOpenedEvent(CleanUIOpenedSource.Library));
                    }                    
                    this.AnimateGrid(this.ViewModel.CleanUI_Collapse, this.ViewModel.CleanUI_LibraryYOffset);
                }

                CancelHeldItem();
            }
        }

        /// <summary>
        /// Classic hover expand for unpinned libraries; skipped for the OpsBook app, in clean UI,
        /// and while the pointer or a touch is over the button stack panel.
        /// </summary>
        private void templateRoot_MouseEnter(object sender, MouseEventArgs e)
        {
            if (AppInfo.Instance.CurrentApp == AppID.OpsBook)
            {
                return;
            }

            if(Locator.Current.GetService<PlayerSettings>()?.UseCleanUI == true)
            {
                return;
            }

            if (this.ButtonStackPanel.AreAnyTouchesOver || this.ButtonStackPanel.IsMouseOver)
            {
                return;
            }

            if(this.ViewModel != null && !this.ViewModel.Pinned)
            {
                this.ViewModel.SetLibraryCollapsedState(false, true);
                //Need to stop the timer so that close animation doesn't happen if pointer is over the library
                this.inactivityTimer.Stop();
            }
        }

        /// <summary>
        /// Stop then Start resets the countdown, so the collapse happens a full 2.5 s after the
        /// latest mouse leave.
        /// </summary>
        private void templateRoot_MouseLeave(object sender, MouseEventArgs e)
        {
            if (AppInfo.Instance.CurrentApp == AppID.OpsBook)
            {
                return;
            }

            if (Locator.Current.GetService<PlayerSettings>()?.UseCleanUI == true)
            {
                return;
            }

            if (this.ViewModel != null && !this.ViewModel.Pinned)
            {
                this.inactivityTimer.Stop();
                this.inactivityTimer.Start();
            }
        }

        /// <summary>
        /// While the pointer is still over the control, the timer keeps running and checks again
        /// 2.5 s later; otherwise it stops and collapses the library. In clean UI it returns
        /// without stopping.
        /// </summary>
        private void InctivityTimerElapsed(object sender, EventArgs e)
        {
            if (this.IsMouseOver) { return; }

            if (Locator.Current.GetService<PlayerSettings>()?.UseCleanUI == true)
            {
                return;
            }

            this.inactivityTimer.Stop();
            this.ViewModel.SetLibraryCollapsedState(true, false);
        }

        /// <summary>
        /// Clears the item's held flag before dropping the view model's reference to it.
        /// </summary>
        internal void CancelHeldItem()
        {
            if (this.ViewModel?.CurrentHeldMediaItem != null)
            {
                this.ViewModel.CurrentHeldMediaItem.IsHeld = false;
                this.ViewModel.CurrentHeldMediaItem = null;
            }
        }

        private void tabBarGrid_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #region Size Scaling
        /// <summary>
        /// Each Loaded handler below scales a fixed base size by UIScaleFactor; with a factor of
        /// 1.5 this chevron becomes 60×60.
        /// </summary>
        private void chevron_Loaded(object sender, RoutedEventArgs e)
        {
            var icn = (FrameworkElement)(sender as MaterialDesignThemes.Wpf.PackIcon);
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            icn.Width = 40 * playerSettings.UIScaleFactor;
            icn.Height = 40 * playerSettings.UIScaleFactor;
        }

        /// <summary>
        /// At a factor of 1.25 the 56×40 base becomes 70×50.
        /// </summary>
        private void LibraryButton_Loaded(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            btn.Width = 56 * playerSettings.UIScaleFactor;
            btn.Height = 40 * playerSettings.UIScaleFactor;
        }

        /// <summary>
        /// Same 25×25 base as PackIcon_Loaded, applied to ReactivIcon elements.
        /// </summary>
        private void Reactiv_Loaded(object sender, RoutedEventArgs e)
        {
            var icn = (FrameworkElement)(sender as Fennedor.Controls.ReactivIcon);
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            icn.Width = 25 * playerSettings.UIScaleFactor;
            icn.Height = 25 * playerSettings.UIScaleFactor;
        }

        private void PackIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var icn = (FrameworkElement)(sender as MaterialDesignThemes.Wpf.PackIcon);
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            icn.Width = 25 * playerSettings.UIScaleFactor;
            icn.Height = 25 * playerSettings.UIScaleFactor;
        }

        /// <summary>
        /// Scales the icon's measured size rather than a constant; a zero width or height falls
        /// back to 25×25, so a measured 20×20 icon at factor 2 becomes 40×40.
        /// </summary>
        private void ReactivIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var icn = sender as Fennedor.Controls.ReactivIcon;

            // Get the visual actual size
            var actualSize = new Size(icn.ActualWidth, icn.ActualHeight);

            // If ActualWidth/ActualHeight are 0, fall back to the default icon size
            if (actualSize.Width == 0 || actualSize.Height == 0)
            {
                actualSize = new Size(25, 25);
            }

            if (actualSize.Width > 0 && actualSize.Height > 0)
            {
                var playerSettings = Locator.Current.GetService<PlayerSettings>();
                icn.Width = actualSize.Width * playerSettings.UIScaleFactor;
                icn.Height = actualSize.Height * playerSettings.UIScaleFactor;
            }
        }

        /// <summary>
        /// 30×30 base for the refresh icon.
        /// </summary>
        private void RefreshButtonIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var icn = (FrameworkElement)(sender as Fennedor.Controls.ReactivIcon);
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            icn.Width = 30 * playerSettings.UIScaleFactor;
            icn.Height = 30 * playerSettings.UIScaleFactor;
        }

        private void CustomIcon_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 26×26 base for the pin icon.
        /// </summary>
        private void pin_Loaded(object sender, RoutedEventArgs e)
        {
            var icn = (FrameworkElement)(sender as MaterialDesignThemes.Wpf.PackIcon);
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            icn.Width = 26 * playerSettings.UIScaleFactor;
            icn.Height = 26 * playerSettings.UIScaleFactor;
        }


        #endregion

        #region MainLayout_PreviewKeyDown
        /// <summary>
        /// PreviewKeyDown tunnels before the children see the key, so marking it handled stops Tab,
        /// arrows, Page Up/Down and Space from reaching controls in the library; text boxes tagged
        /// BypassKeyHandling and an open dialog are exempt, and all other keys pass through.
        /// </summary>
        private void MainLayout_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.OriginalSource is TextBox textBox)
            {
                string tag = textBox.Tag?.ToString();

                if (tag == "BypassKeyHandling")
                {
                    return;
                }
            }


            var dialogHostService = Locator.Current.GetService<IDialogHostService>();
            if (dialogHostService.DialogOpen)
            {
                return; // Let the dialog handle the keys
            }


            // Check all potential focus navigation keys
            if (e.Key == Key.Tab ||
                e.Key == Key.Left ||
                e.Key == Key.Right ||
                e.Key == Key.Up ||
                e.Key == Key.Down ||
                e.Key == Key.PageDown ||
                e.Key == Key.PageUp ||
                e.Key == Key.Space)

            {
                e.Handled = true;
            }                     
        }
        #endregion

        #region Combobox
        /// <summary>
        /// Opens the sort popup above the box and offsets it by the scaled growth: width 100 at
        /// factor 1.5 gives HorizontalOffset -50, while factor 1 gives 0. The template must already
        /// be applied for PART_Popup to be found.
        /// </summary>
        private void SortingComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            Popup popup = comboBox.Template.FindName("PART_Popup", comboBox) as Popup;
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            popup.HorizontalOffset = comboBox.ActualWidth - (comboBox.ActualWidth * playerSettings.UIScaleFactor);
            popup.VerticalOffset = comboBox.ActualHeight - (comboBox.ActualHeight * playerSettings.UIScaleFactor);
        }
        #endregion

        #region Tab Selection Helper
        /// <summary>
        /// Fails to select a tab on touch up - this catches when the tab is touched when library is collapsed
        /// </summary>
        private void HeaderPanel_TouchUp(object sender, TouchEventArgs e)
        {
            // Expands only a collapsed library in classic mode and outside OpsBook, running the
            // change through UIThreadHelper.Run.
            if (AppInfo.Instance.CurrentApp == AppID.OpsBook)
            {
                return;
            }

            if (Locator.Current.GetService<PlayerSettings>()?.UseCleanUI == true)
            {
                return;
            }

            var vm = this.ViewModel;
            if (vm != null && vm.Collapsed)
            {
                UIThreadHelper.Run(() =>
                {
                    vm.SetLibraryCollapsedState(false, true);
                });
            }
        }

        /// <summary>
        /// With disposing true it stops and detaches the timer, removes SizeChanged and the
        /// drag-drop handlers, and disposes the composite, which ends the activation registration
        /// and the DataContext binding; with false it only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Dispose inactivity timer to prevent memory leaks
                    if (this.inactivityTimer != null)
                    {
                        this.inactivityTimer.Stop();
                        this.inactivityTimer.Tick -= InctivityTimerElapsed;
                        this.inactivityTimer = null;
                    }

                    // Unsubscribe from event handlers
                    this.SizeChanged -= LibraryViewSizeChanged;

                    // Cleanup LibraryDragDrop event handlers
                    Fennedor.Reactiv.Controls.LibraryDragDrop.RemoveEventHandlers();

                    // Dispose composite disposables
                    if (this.disposables != null && !this.disposables.IsDisposed)
                    {
                        this.disposables.Dispose();
                    }
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// The finalizer path touches no managed objects.
        /// </summary>
        ~LibraryView3()
        {
            Dispose(false);
        }

        /// <summary>
        /// Finalization is suppressed because the full teardown has already run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        private void ZoomBtnLoaded(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Button stores null here.
            this.ZoomBtn = sender as Button;
        }

        private void TeamsBtnLoaded(object sender, RoutedEventArgs e)
        {
            this.TeamsBtn = sender as Button;
        }


        /// <summary>
        /// Caps the Viewbox at 800 before scaling, or lower if the popup's window is smaller, and
        /// forces a layout pass so the cap applies at once.
        /// </summary>
        private void TogglePopupViewbox_Loaded(object sender, RoutedEventArgs e)
        {
            var viewBox = sender as Viewbox;
            if (viewBox != null)
            {
                var popup = LogicalTreeHelper.GetParent(viewBox) as Popup;
                viewBox.MaxHeight = GetViewboxMaxHeight(popup, 800);
                this.UpdateLayout();
            }
        }

        /// <summary>
        /// Uses the control's own current height as the upper limit, so this can only keep or
        /// shrink its height.
        /// </summary>
        private void TogglePopup_Loaded(object sender, RoutedEventArgs e)
        {
            var toggle = sender as UserControl;
            if (toggle != null)
            {
                double toggleHeight = toggle.ActualHeight;

                var popup = LogicalTreeHelper.GetParent(toggle) as Popup;
                toggle.MaxHeight = GetViewboxMaxHeight(popup, toggleHeight);
                this.UpdateLayout();
            }
        }

        /// <summary>
        /// Calculate maximum height that keeps popup within the client area of its window
        /// </summary>
        /// <param name="popup">Popup instance</param>
        /// <param name="maxHeight">upper height limit before DPI scaling</param>
        /// <returns></returns>
        private double GetViewboxMaxHeight(Popup popup, double maxHeight)
        {
            // Each failure path returns PositiveInfinity, which as a MaxHeight means no limit.
            if (popup == null)
                return double.PositiveInfinity;

            var window = System.Windows.Window.GetWindow(popup);
            if (window == null)
                return double.PositiveInfinity;

            if (!window.GetClientSize(out Size windowSize))
                return double.PositiveInfinity;

            double dpiScaleY;

            try
            {
                // The M22 entry of the popup-to-window transform is used as the vertical scale.
                var matrix = popup.TransformToAncestor(window);
                if (matrix == null)
                    return double.PositiveInfinity;

                var transform = matrix as MatrixTransform;
                if (transform == null)
                    return double.PositiveInfinity;

                var matrix2 = transform.Value;
                dpiScaleY = matrix2.M22;
            }
            catch (Exception)
            {
                return double.PositiveInfinity;
            }

            // With a client height of 900 and scale 1.5, maxPopupHeight is 600 and the limit
            // 800/1.5 ≈ 533.3, so 533.3 wins; at scale 0.8 the divisor is clamped to 1, giving
            // min(1125, 800) = 800.
            var maxPopupHeight = windowSize.Height / dpiScaleY;

            var maximumHeight = Math.Min(maxPopupHeight, maxHeight / Math.Max(dpiScaleY, 1));

            return maximumHeight;
        }

        /// <summary>
        /// Waits for PITCHWebCamVM to appear and wires the Click handler once; after each toggle,
        /// the icon shows Mic1Off when VideoMuted is true and Mic1 otherwise.
        /// </summary>
        private void VideoMuteButn_Loaded(object sender, RoutedEventArgs e)
        {                      
            if (sender is Button muteBtn)
            {
                this.ViewModel.WhenAnyValue(x => x.PITCHWebCamVM).Subscribe(x =>
                {
                    if(x != null && MuteBtn == null)
                    {
                        MuteBtn = muteBtn;
                        this.MuteBtn.Click += (o, a) =>
                        {
                            ViewModel.PITCHWebCamVM.ToggleVideoMute();

                            if (muteBtn.Content is ReactivIcon icon)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    icon.Kind = ViewModel.PITCHWebCamVM.VideoMuted ? ReactivIconKind.Mic1Off : ReactivIconKind.Mic1;
                                });
                            }
                        };
                    }                 

                }).DisposeWith(this.webCamMuteToggleDisposal);
            }
        }

        /// <summary>
        /// Being async void, it keeps all work inside try so failures are logged; the ISnapshotable
        /// ancestor is rendered to a PNG named from the localized "ScreenShot" text and a
        /// timestamp, then an overlay message is shown at the camera position.
        /// </summary>
        private async void ScreenShot_Click(object sender, RoutedEventArgs e)
        {
            string folderPath = LibraryViewModel.GetCurrentFolder();
            FrameworkElement element;
            try
            {
                // we need to get the size of what we are saving - the cameras container using Panel.
                element = Util.GetVisualAncestor<ISnapshotable>(this) as FrameworkElement;

                // InvokeAsync on an async lambda yields a DispatcherOperation wrapping a Task; the
                // first await gets that Task and the second waits for its completion, so
                // exceptions inside reach the catch.
                await await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    var screenshotWidth = element.ActualWidth;
                    var screenshotHeight = element.ActualHeight;
                    // At 96 DPI one device-independent unit equals one pixel, so an element of
                    // 1279.6×720.2 renders to a 1280×720 bitmap.
                    var bmpCopied = new RenderTargetBitmap((int)Math.Round(screenshotWidth), (int)Math.Round(screenshotHeight), 96, 96, PixelFormats.Default);
                    DrawingVisual dv = new DrawingVisual();
                    using (DrawingContext dc = dv.RenderOpen())
                    {
                        // The VisualBrush paints the element into the DrawingVisual, capturing its
                        // appearance without reparenting it.
                        VisualBrush vb = new VisualBrush(element);
                        dc.DrawRectangle(vb, null, new Rect(new Point(), new Size(screenshotWidth, screenshotHeight)));
                    }

                    // do a GC to clean up and make sure we are in a configured state

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();

                    await AppInfo.Instance.ActiveUser.Impersonate(async () =>
                    {
                        // Rendering, folder creation and saving all run inside the impersonated
                        // call; the folder is created only when missing.
                        bmpCopied.Render(dv);
                        if (!Fennedor.Helpers.IO.Directory.Exists(folderPath)) await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(folderPath);
                        var screenshotName = $"{LocalizationProviderHelper.GetLocalizedValue<string>("ScreenShot")}_{Fennedor.Helpers.IO.Util.GetReactivDateTime()}";
                        var fileName = System.IO.Path.Combine(folderPath, screenshotName);
                        await ImageHelper.SaveAsPngAsync(bmpCopied, fileName);

                        // The overlay is shown only when a ShellCV ancestor and a
                        // HelpOverlayViewModel both exist; otherwise the method returns with the
                        // file already saved.
                        var target = Util.GetVisualAncestor<UserControl>(this, "ShellCV");
                        if (target == null)
                        {
                            return;
                        }

                        var cameraPos = Fennedor.Reactiv.Controls.ScatterViewHelper.
                            AdjustCameraPosition(VisualUtility.FindChild(target, "PART_ScatterView") as ScatterView, target.ActualWidth, target.ActualHeight, target.RenderSize.Width, target.RenderSize.Height);

                        var modernShellVm = Locator.Current.GetService<HelpOverlayViewModel>();

                        if (modernShellVm == null)
                        {
                            return;
                        }

                        modernShellVm.StageScreenShotText = $"{LocalizationProviderHelper.GetLocalizedValue<string>("ScreenShot")} - {screenshotName}";

                        modernShellVm.ShowMessage(HelpOverlayVisEnum.StageScreenshot, false, cameraPos.X, cameraPos.Y);
                    });
                });
            }
            catch (Exception exception)
            {
                // Errors are logged through Splat and not rethrown.
                this.Log().Error(exception);
            }

            finally
            {
                // MainLayout is made visible on every outcome, success or failure.
                MainLayout.Visibility = Visibility.Visible;
            }
        }
    }
}
