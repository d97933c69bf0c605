/*
 * Runs a left navigation bar that, in workspace mode with clean UI on, slides fully off-screen and
 * shows a fading expand/collapse handle. The constructor links view-model and setting changes,
 * MessageBus events and a timer: entering that mode calls bbr to store the bar's scaled width,
 * then AnimateGrid slides navBarTrans by it. Interaction, pointer moves near the edge or handle,
 * and mode entry send fade-in events; their subscriber fades the handle in and restarts the timer
 * that later fades it out. Root_Loaded must create navBarTrans for slides to show.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.ViewModels.SideNav;
using Fennedor.Services;
using Fennedor.Views;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Navigation
{
    /// <summary>
    /// Interaction logic for LeftSideNav.xaml
    /// </summary>
    public partial class LeftSideNav : UserControl
    {
        /// <summary>
        /// Set while the exit-workspace popup is awaited; ToggleSideNavLabels then shows every
        /// label instead of toggling it.
        /// </summary>
        private bool exitWorkspaceDialogOpen = false;
        private Window _parentWindow;
        /// <summary>
        /// Seconds the handle stays up after the latest fade-in request before the timer sends a
        /// fade-out.
        /// </summary>
        private const double CLEANUI_HANDLE_FADE_TIMEOUT_SECONDS = 3.0;
        private const double CLEANUI_HANDLE_FADE_DURATION_SECONDS = 0.3;
        /// <summary>
        /// A pointer X within this many pixels of the parent window's left edge counts as reaching
        /// for the handle.
        /// </summary>
        private const double CLEANUI_HANDLE_EDGE_THRESHOLD_PIXELS = 50.0;
        /// <summary>
        /// Straight-line distance in pixels from the handle's centre that also triggers a fade-in.
        /// </summary>
        private const double CLEANUI_HANDLE_PROXIMITY_RADIUS_PIXELS = 100.0;
        private System.Windows.Threading.DispatcherTimer cleanUIHandleFadeTimer;
        /// <summary>
        /// Target state of the handle's opacity, used by FadeCleanUIHandle to skip repeat requests;
        /// it starts true, so fade-in requests are skipped until a fade-out has happened.
        /// </summary>
        private bool cleanUIHandleVisible = true;
        /// <summary>
        /// Created and attached by Root_Loaded and animated by AnimateGrid; while it is null,
        /// AnimateGrid starts no animation.
        /// </summary>
        private TranslateTransform navBarTrans = null;
        /// <summary>
        /// Scaled width of SideNav in pixels, refreshed by bbr; a collapse slides the bar left by
        /// exactly this amount.
        /// </summary>
        private double currentWidth = 0;
        public LeftSideNav()
        {
            {
                InitializeComponent();
                // The subscriptions below dereference vm without a null check, so the locator must
                // supply a LeftSideNavViewModel here.
                this.DataContext = (LeftSideNavViewModel)Splat.Locator.Current.GetService<LeftSideNavViewModel>();
                var vm = this.DataContext as LeftSideNavViewModel;

                this.Loaded += LeftSideNav_Loaded;
                
                // main window to left side nav animation
                var inWorkspaceChanged = vm.WhenAnyValue(x => x.InWorkspace);
                var useCleanUIChanged = vm.WhenAnyValue(x => x.Settings.UseCleanUI);

                // Emits once both values have been seen, then on every change of either, with the
                // latest pair. Entering the workspace with clean UI on toggles the labels,
                // measures the bar and collapses it; leaving the workspace forces the labels
                // closed, and this subscription does not slide the bar back.
                inWorkspaceChanged.CombineLatest(
                    useCleanUIChanged,
                    (inWorkspace, useCleanUI) => new { inWorkspace, useCleanUI
                        })
                    .Subscribe(x => {
                        if (x.inWorkspace)
                        {
                            // If we're in cleanUi and then navigated to workspace we need to collapse the nav bar
                            if (x.useCleanUI)
                            {
                                // Labels are toggled before bbr measures, so the stored width
                                // reflects the label state just set.
                                ToggleSideNavLabels();
                            }

                            bbr();

                            // CleanUI_Collapse follows the setting, so entering the workspace with
                            // clean UI off slides the bar back to X 0.
                            vm.CleanUI_Collapse = x.useCleanUI;
                            // Rebuild navbar transform based on current width
                            AnimateGrid(vm.CleanUI_Collapse);
                        }
                        else
                        {
                            ToggleSideNavLabels(true);
                        }
                    });

                // Expanded nav localised text needs resizing
                Fennedor.Helpers.LocalizationProviderHelper.Instance.CurrentCultureObservable.SubscribeOn(RxApp.MainThreadScheduler).Subscribe(x => { 

                    // Translated labels can change the bar's width, so in clean UI workspace mode
                    // the bar is re-measured and re-slid using the current collapse state.
                    if(vm.Settings.UseCleanUI && vm.InWorkspace)
                    {
                        bbr();
                        AnimateGrid(vm.CleanUI_Collapse);
                    }
                });

                MessageBus.Current.Listen<CleanUIOpenedEvent>().Subscribe(x =>
                {
                    // Collapses the bar when a clean UI panel opens from elsewhere; events with
                    // source NAVBAR, sent by ToggleButton_Unchecked, are ignored, as are events
                    // while the bar is already collapsed.
                    if (vm.Settings.UseCleanUI && x.Source != CleanUIOpenedSource.NAVBAR && !vm.CleanUI_Collapse && vm.InWorkspace)
                    {
                        vm.CleanUI_Collapse = true;
                        AnimateGrid(vm.CleanUI_Collapse);
                    }
                });

                // cleanui handle fading logic
                cleanUIHandleFadeTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(CLEANUI_HANDLE_FADE_TIMEOUT_SECONDS)
                };
                cleanUIHandleFadeTimer.Tick += (s, args) =>
                {
                    // Stopping first makes each start yield one fade-out; it is only sent if clean
                    // UI workspace mode is still active when the timer fires.
                    cleanUIHandleFadeTimer.Stop();
                    if (vm.Settings.UseCleanUI && vm.InWorkspace)
                    {
                        MessageBus.Current.SendMessage(new CleanUIHandleFadeEvent(false)); // fade out
                    }
                };

                // Any interaction reported by InteractionMonitor re-shows the handle through the
                // MessageBus subscriber below.
                InteractionMonitor.UserInteractedEvent += (s, args) =>
                {
                    if (vm.Settings.UseCleanUI && vm.InWorkspace)
                    {
                        MessageBus.Current.SendMessage(new CleanUIHandleFadeEvent(true)); // fade in
                    }
                };

                // Fade requests take effect only here, so requests from the timer, the mouse
                // handlers and InteractionMonitor are all ignored outside clean UI workspace mode.
                MessageBus.Current.Listen<CleanUIHandleFadeEvent>().Subscribe(x =>
                {
                    if (vm.Settings.UseCleanUI && vm.InWorkspace)
                    {
                        FadeCleanUIHandle(x.FadeIn);

                        // The timer restarts even when FadeCleanUIHandle skipped an
                        // already-visible handle, so each fade-in request moves the fade-out to 3
                        // seconds after it; fade-out requests leave the timer alone.
                        if (x.FadeIn)
                        {
                            // Reset/start protection: when user interacts while fading out, stop and restart the fade timer
                            cleanUIHandleFadeTimer?.Stop();
                            cleanUIHandleFadeTimer?.Start();
                        }
                    }
                });

                // Trigger CleanUI handle when entering workspace with CleanUI enabled
                inWorkspaceChanged.CombineLatest(useCleanUIChanged, (inWorkspace, useCleanUI) => new { inWorkspace, useCleanUI })
                    .Where(x => x.inWorkspace && x.useCleanUI)
                    .Subscribe(x =>
                    {
                        // Show the handle when entering CleanUI workspace - it fades out again after the timeout
                        MessageBus.Current.SendMessage(new CleanUIHandleFadeEvent(true));
                    });

                // Answers the view model's home confirmation: Input true asks the user in a popup
                // and outputs true only on OK, while Input false outputs true at once with no
                // dialog.
                vm.ConfirmHome.RegisterHandler(async interaction =>
                {
                    if (interaction.Input)
                    {
                        // Localised text for exit workspace dialog
                        string message = Fennedor.Helpers.LocalizationProviderHelper.GetLocalizedValue<string>("ExitWorkspace");

                        // Update message if we're coming from the whiteboard app
                        if (AppInfo.Instance.CurrentApp == AppID.Scribble)
                        {
                            message = Fennedor.Helpers.LocalizationProviderHelper.GetLocalizedValue<string>("ExitWhiteBoard");
                        }
                        else if(AppInfo.Instance.CurrentApp == AppID.Stage)
                        {
                            message = Fennedor.Helpers.LocalizationProviderHelper.GetLocalizedValue<string>("ExitPresentation");
                        }

                        // The popup opens to the right of HomeBtn with OK and Cancel; any result
                        // other than OK, including Cancel, outputs false.
                        var dialogBox = new PopupMessageBox();
                        dialogBox.Title = message;
                        dialogBox.UseButtonIcons = true;
                        dialogBox.MessageBoxButtons = StandardMessageBoxButton.OKCancel;
                        dialogBox.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
                        dialogBox.PlacementTarget = HomeBtn;

                        // Set before awaiting, so a ToggleSideNavLabels call made while the dialog
                        // is open shows the labels instead of hiding them; cleared after the
                        // output is set.
                        exitWorkspaceDialogOpen = true;

                        var result = await dialogBox.ShowAsync();
                        if (result == StandardMessageBoxResult.OK)
                        {
                            interaction.SetOutput(true);
                        }
                        else
                        {
                            interaction.SetOutput(false);
                        }

                        exitWorkspaceDialogOpen = false;
                    }
                    else
                    {
                        interaction.SetOutput(true);
                    }
                });
            }
        }

        /// <summary>
        /// Creates navBarTrans once and sets it as the sender's RenderTransform when the sender is
        /// a Grid; for any other sender the transform is still created but attached nowhere.
        /// </summary>
        private void Root_Loaded(object sender, RoutedEventArgs e)
        {
            // Get the root container where the animation will be applied
            var root = sender as Grid;

            // Initialize transform if necessary
            if (navBarTrans == null)
            {
                navBarTrans = new TranslateTransform();
            }

            // Assign transform
            if (root != null)
            {
                root.RenderTransform = navBarTrans;
            }
        }

        /// <summary>
        /// Slides the bar over 0.25 s, to -currentWidth when collapsing and to 0 when expanding.
        /// For example, SideNav ActualWidth 80 with ScaleX 1.5 gives currentWidth 120, so a
        /// collapse animates X to -120; before any bbr call currentWidth is 0 and a collapse does
        /// not move the bar.
        /// </summary>
        private void AnimateGrid(bool collapse)
        {
            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            // Offset that moves the nav bar fully to the left
            double navBarWidth = -currentWidth;

            // Slide animation: collapse pushes it fully off-screen
            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                Duration = TimeSpan.FromSeconds(0.25),
                To = collapse ? (double?)(navBarWidth) : (double?)0,
            };

            // With no From value, a new animation starts at the current animated X, so quick
            // toggles reverse from mid-slide.
            navBarTrans?.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        /// <summary>
        /// Animates the handle's opacity to 1 or 0 over 0.3 s with ease-in-out; only changes of
        /// cleanUIHandleVisible start an animation.
        /// </summary>
        private void FadeCleanUIHandle(bool fadeIn)
        {
            if (CleanUI_ExpandCollapseButton == null) return;

            // Avoid redundant animation starts if state is already matching
            if (fadeIn == cleanUIHandleVisible) return;

            // Updated before the animation starts, so an opposite request during a fade is
            // accepted and reverses it from the current opacity.
            cleanUIHandleVisible = fadeIn;

            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                Duration = TimeSpan.FromSeconds(CLEANUI_HANDLE_FADE_DURATION_SECONDS),
                To = fadeIn ? 1.0 : 0.0,
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                }
            };

            CleanUI_ExpandCollapseButton.BeginAnimation(System.Windows.UIElement.OpacityProperty, animation);
        }
        /// <summary>
        /// Both toggle handlers re-slide the bar from vm.CleanUI_Collapse rather than from the
        /// button's checked state; unchecking also broadcasts a NAVBAR-sourced CleanUIOpenedEvent,
        /// which the constructor's listener ignores.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as LeftSideNavViewModel;
            AnimateGrid(vm.CleanUI_Collapse);
        }
        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as LeftSideNavViewModel;
            MessageBus.Current.SendMessage(new CleanUIOpenedEvent(CleanUIOpenedSource.NAVBAR));
            AnimateGrid(vm.CleanUI_Collapse);
        }

        /// <summary>
        /// Hover expands the labels and leaving forces them closed, except in clean UI workspace
        /// mode, where both handlers return without changing them.
        /// </summary>
        private void SideNav_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var vm = this.DataContext as LeftSideNavViewModel;
            PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();

            if(vm.InWorkspace && settings.UseCleanUI)
            {
                return;
            }
            ToggleSideNavLabels();
        }

        private void SideNav_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var vm = this.DataContext as LeftSideNavViewModel;
            PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();

            if (vm.InWorkspace && settings.UseCleanUI)
            {
                return;
            }
            ToggleSideNavLabels(true);
        }

        /// <summary>
        /// For each Label tagged "LabelGrp" inside SideNav, a label that is not visible becomes
        /// visible unless forceClose is set, and every other label collapses. With forceClose every
        /// label collapses; while the exit dialog is open every label is shown instead.
        /// </summary>
        private void ToggleSideNavLabels(bool forceClose = false)
        {
            var textLabels = this.SideNav.FindVisualChildren<Label>().Where(x => x.Tag.ToString() == "LabelGrp");
            var buttons = this.SideNav.FindVisualChildren<Button>();

            foreach (var label in textLabels)
            {
                if (exitWorkspaceDialogOpen)
                {
                    label.Visibility = Visibility.Visible;
                    continue;
                }

                if (label.Visibility != Visibility.Visible && forceClose == false)
                {
                    label.Visibility = Visibility.Visible;
                }
                else
                {
                    label.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void SettingsBtn_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Hooks the window that hosts the control at load time and re-positions the app buttons
        /// when the window resizes, when the position percent or UI scale setting changes, or when
        /// the workspace state changes.
        /// </summary>
        private void LeftSideNav_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Subscribe to parent window events for cleanUI handle fading detection
            _parentWindow = Window.GetWindow(this);
            // Without a hosting window no window events are hooked, and UpdateAppButtonsPosition
            // returns early because _parentWindow is null.
            if (_parentWindow != null)
            {
                _parentWindow.SizeChanged += ParentWindow_SizeChanged;
                _parentWindow.PreviewMouseMove += ParentWindow_PreviewMouseMove;
                _parentWindow.MouseLeave += ParentWindow_MouseLeave;

                // Initial position update
                UpdateAppButtonsPosition();
            }

            // Subscribe to settings changes for UI scale and position
            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
            if (playerSettings != null)
            {
                playerSettings.WhenAnyValue(x => x.LeftSideNavVerticalPositionPercent)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => UpdateAppButtonsPosition());

                playerSettings.WhenAnyValue(x => x.UIScale)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => UpdateAppButtonsPosition());
            }

            // Subscribe to workspace state changes
            var vm = this.DataContext as LeftSideNavViewModel;
            if (vm != null)
            {
                vm.WhenAnyValue(x => x.InWorkspace)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => UpdateAppButtonsPosition());
            }
        }

        private void ParentWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAppButtonsPosition();
        }

        /// <summary>
        /// Runs on every pointer move over the window, but only in clean UI workspace mode; it
        /// requests a fade-in when the pointer is within 50 px of the left edge or within 100 px of
        /// the handle's centre. For example, X 30 fades the handle in by the edge rule alone.
        /// </summary>
        private void ParentWindow_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var vm = this.DataContext as LeftSideNavViewModel;
            PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();

            // Only handle cleanUI handle fading logic when in workspace with cleanUI enabled
            if (vm == null || !vm.InWorkspace || !settings.UseCleanUI)
            {
                return;
            }

            // Get mouse position relative to parent window
            Point mousePos = e.GetPosition(_parentWindow);

            // Check if mouse is at left edge
            if (mousePos.X <= CLEANUI_HANDLE_EDGE_THRESHOLD_PIXELS)
            {
                TriggerCleanUIHandleFadeIn();
                return;
            }

            // Check if mouse is near the cleanUI handle button
            if (CleanUI_ExpandCollapseButton != null && CleanUI_ExpandCollapseButton.IsVisible)
            {
                try
                {
                    // Get button position relative to window
                    Point buttonCenter = CleanUI_ExpandCollapseButton.TransformToAncestor(_parentWindow)
                        .Transform(new Point(CleanUI_ExpandCollapseButton.ActualWidth / 2,
                                           CleanUI_ExpandCollapseButton.ActualHeight / 2));

                    // Calculate distance from mouse to button center
                    double distance = (mousePos - buttonCenter).Length;

                    // For example, a handle centred at (20, 300) with the pointer at (80, 380)
                    // gives sqrt(60² + 80²) = 100, which is on the boundary and still fades in.
                    if (distance <= CLEANUI_HANDLE_PROXIMITY_RADIUS_PIXELS)
                    {
                        TriggerCleanUIHandleFadeIn();
                        return;
                    }
                }
                catch
                {
                    // Ignore transformation errors (button might not be in visual tree)
                }
            }

            // Neither edge nor handle proximity - do nothing, let InteractionMonitor timer handle fading
        }

        /// <summary>
        /// Leaving the window within 50 px of the left edge fades the handle in; a leave anywhere
        /// else sends nothing, so the fade timer decides.
        /// </summary>
        private void ParentWindow_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var vm = this.DataContext as LeftSideNavViewModel;
            PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();

            // Only trigger fade when leaving the window entirely while in cleanUI
            if (vm == null || !vm.InWorkspace || !settings.UseCleanUI)
            {
                return;
            }

            // Check if mouse left at edge (likely exited through edge)
            Point mousePos = e.GetPosition(_parentWindow);
            if (mousePos.X <= CLEANUI_HANDLE_EDGE_THRESHOLD_PIXELS)
            {
                TriggerCleanUIHandleFadeIn();
            }
        }

        /// <summary>
        /// Goes through the MessageBus rather than calling FadeCleanUIHandle directly, so the
        /// subscriber's mode check and timer restart apply.
        /// </summary>
        private void TriggerCleanUIHandleFadeIn()
        {
            MessageBus.Current.SendMessage(new CleanUIHandleFadeEvent(true));
        }

        /// <summary>
        /// In workspace mode, bottom-aligns AppButtonsGrid and sets a bottom margin that puts the
        /// grid's centre at the chosen fraction of SideNav's height, measured from the bottom. For
        /// example, SideNav 800 px high, percent 0.25 and a 200 px grid give 800 × 0.25 − 100 = 100
        /// px. A negative result clamps to 0, so the grid rests on the bottom; outside workspace
        /// mode it is centred with no margin.
        /// </summary>
        private void UpdateAppButtonsPosition()
        {
            if (_parentWindow == null || AppButtonsGrid == null) return;

            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
            var vm = this.DataContext as LeftSideNavViewModel;

            if (vm != null && vm.InWorkspace)
            {
                // Get position percent from settings
                var positionPercent = playerSettings?.LeftSideNavVerticalPositionPercent ?? 0.5;

                // Update vertical alignment
                AppButtonsGrid.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;

                // Make sure the actual sizes are current
                this.UpdateLayout();

                double appButtonsHeight = AppButtonsGrid.ActualHeight;

                // Offset from the bottom so the buttons are centered on the chosen position
                double marginBottom = SideNav.ActualHeight * positionPercent - appButtonsHeight / 2;

                // Simple clamp to ensure we don't go off screen entirely
                marginBottom = Math.Max(0, marginBottom);

                // Thickness(left, top, right, bottom)
                AppButtonsGrid.Margin = new System.Windows.Thickness(0, 0, 0, marginBottom);
            }
            else
            {
                // Return to center in non-workspace mode
                AppButtonsGrid.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                AppButtonsGrid.Margin = new System.Windows.Thickness(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Forces a layout pass, then stores SideNav's width times SideNavScaleTrans.ScaleX in
        /// currentWidth, because ActualWidth does not include transforms.
        /// </summary>
        private void bbr()
        {
            // Rebuild navbar transform based on current width
            this.UpdateLayout();

            currentWidth = this.SideNav.ActualWidth * SideNavScaleTrans.ScaleX;
        }
    }
}
