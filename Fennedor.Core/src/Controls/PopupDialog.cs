/*
 * Shows a templated content control as an awaitable modal message box over a window. ShowAsync
 * picks an owner window, lays a dark overlay over the window's root panel, and hosts the dialog
 * either inline in that panel or in a temporary popup. It returns the result once a button,
 * Enter/Escape, or the owner window closing completes the pending task. OnApplyTemplate finds the
 * named template parts and wires their events, and ShowAsync waits on a completion source if no
 * template has been applied yet. Button clicks and keys go through FireButton and Close, while
 * window handlers attached only during a showing keep focus, size and position in step.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fennedor.Helpers;
using Fennedor.Services;
using Splat;

namespace Fennedor.Controls
{
    /// <summary>
    /// Expects template parts named "Popup", "DialogViewbox", "DialogRoot", "PrimaryButton" and
    /// "CloseButton". Any part that is missing or of another type leaves its field null.
    /// </summary>
    public class PopupDialog : ContentControl
    {
        /// <summary>
        /// Template popup. In the rooted case its Child is lent to a temporary popup for one
        /// showing and handed back afterwards by RemovePopup.
        /// </summary>
        private Popup _Popup;
        private Viewbox _Viewbox;
        private Border _DialogRoot;
        private Button _CloseButton;
        private Button _PrimaryButton;
        /// <summary>
        /// The popup actually opened by ShowAsync. It is non-null only between its assignment in
        /// ShowAsync and the finally block, and every handler checks it to tell whether a dialog is
        /// open.
        /// </summary>
        private Popup _ActivePopup;
        /// <summary>
        /// Last element inside the dialog that held keyboard focus, held weakly so a removed
        /// element can still be collected; Window_Activated returns focus to it.
        /// </summary>
        private WeakReference<IInputElement> _DialogFocusElement;
        /// <summary>
        /// Completed by OnApplyTemplate and then replaced, so a ShowAsync waiting here resumes on
        /// the next template application.
        /// </summary>
        TaskCompletionSource<bool> templateTcs = new TaskCompletionSource<bool>();
        /// <summary>
        /// Cleared at the start of OnApplyTemplate and set only after the parts are wired, so
        /// ShowAsync awaits templateTcs only while no template has finished applying.
        /// </summary>
        private bool isTemplateApplied = false;

        /// <summary>
        /// Captured by ShowAsync for PositionPopupNearPoint when Placement is Custom and no
        /// callback was given; the popup's own offsets are then zeroed so the offset is applied
        /// only once, by the callback.
        /// </summary>
        private Point _CustomPlacementOffset;
        private UIElement _CustomPlacementTarget;

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(
                nameof(Title),
                typeof(object),
                typeof(PopupDialog),
                new PropertyMetadata(default));

        public static readonly DependencyProperty TitleTemplateProperty =
            DependencyProperty.Register(
                nameof(TitleTemplate),
                typeof(DataTemplate),
                typeof(PopupDialog),
                new PropertyMetadata(default));

        /// <summary>
        /// Changing the button set or the icon flag rebuilds both button contents through
        /// UpdateButtonContent, so the two properties stay consistent with each other.
        /// </summary>
        public static readonly DependencyProperty MessageBoxButtonsProperty =
            DependencyProperty.Register(
                nameof(MessageBoxButtons),
                typeof(StandardMessageBoxButton),
                typeof(PopupDialog),
                new PropertyMetadata(StandardMessageBoxButton.OK, (d, e) =>
                {
                    if (d is PopupDialog dialog)
                    {
                        dialog.UpdateButtonContent(dialog.MessageBoxButtons, dialog.UseButtonIcons);
                    }
                }));

        public static readonly DependencyProperty UseButtonIconsProperty =
            DependencyProperty.Register(
                nameof(UseButtonIcons),
                typeof(bool),
                typeof(PopupDialog),
                new PropertyMetadata(true, (d, e) =>
                {
                    if (d is PopupDialog dialog)
                    {
                        dialog.UpdateButtonContent(dialog.MessageBoxButtons, dialog.UseButtonIcons);
                    }
                }));

        /// <summary>
        /// With the default Center and no PlacementTarget, ShowAsync targets the window's root
        /// panel, which centers the dialog over the window.
        /// </summary>
        public static readonly DependencyProperty PlacementProperty =
            DependencyProperty.Register(
                nameof(Placement),
                typeof(PlacementMode),
                typeof(PopupDialog),
                new FrameworkPropertyMetadata(PlacementMode.Center));

        /// <summary>
        /// CreatePopup binds this and the placement, rectangle and offset properties onto the
        /// temporary popup, so changes made during a showing reach it. CustomPopupPlacementCallback
        /// is not bound and is assigned directly in ShowAsync.
        /// </summary>
        public static readonly DependencyProperty PlacementTargetProperty =
            DependencyProperty.Register(
                nameof(PlacementTarget),
                typeof(UIElement),
                typeof(PopupDialog),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty PlacementRectangleProperty =
            DependencyProperty.Register(
                nameof(PlacementRectangle),
                typeof(Rect),
                typeof(PopupDialog),
                new FrameworkPropertyMetadata(Rect.Empty));

        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.Register(
                nameof(HorizontalOffset),
                typeof(double),
                typeof(PopupDialog),
                new FrameworkPropertyMetadata(0.0));

        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register(
                nameof(VerticalOffset),
                typeof(double),
                typeof(PopupDialog),
                new FrameworkPropertyMetadata(0.0));

        public static readonly DependencyProperty CustomPopupPlacementCallbackProperty =
            DependencyProperty.Register(
                nameof(CustomPopupPlacementCallback),
                typeof(CustomPopupPlacementCallback),
                typeof(PopupDialog),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// When true, the viewbox's maximum size is capped to the owner's client size whenever the
        /// viewbox, the window size or the DPI changes.
        /// </summary>
        public static readonly DependencyProperty ConstrainToParentWindowProperty =
            DependencyProperty.Register(
                nameof(ConstrainToParentWindow),
                typeof(bool),
                typeof(PopupDialog),
                new PropertyMetadata(false));

        public static readonly DependencyProperty CloseButtonContentProperty =
            DependencyProperty.Register(
                nameof(CloseButtonContent),
                typeof(object),
                typeof(PopupDialog),
                new PropertyMetadata(default));

        public static readonly DependencyProperty CloseButtonCommandProperty =
            DependencyProperty.Register(
                nameof(CloseButtonCommand),
                typeof(ICommand),
                typeof(PopupDialog),
                new PropertyMetadata(default));

        public static readonly DependencyProperty CloseButtonCommandParameterProperty =
            DependencyProperty.Register(
                nameof(CloseButtonCommandParameter),
                typeof(object),
                typeof(PopupDialog),
                new PropertyMetadata(default));

        public static readonly DependencyProperty PrimaryButtonContentProperty =
            DependencyProperty.Register(
                nameof(PrimaryButtonContent),
                typeof(object),
                typeof(PopupDialog),
                new PropertyMetadata(default));

        /// <summary>
        /// Read by the Enter key handler: when the primary button has content but this is false,
        /// Enter is swallowed and nothing fires.
        /// </summary>
        public static readonly DependencyProperty IsPrimaryButtonEnabledProperty =
            DependencyProperty.Register(
                nameof(IsPrimaryButtonEnabled),
                typeof(bool),
                typeof(PopupDialog),
                new PropertyMetadata(true));

        public static readonly DependencyProperty PrimaryButtonCommandProperty =
            DependencyProperty.Register(
                nameof(PrimaryButtonCommand),
                typeof(ICommand),
                typeof(PopupDialog),
                new PropertyMetadata(default));

        public static readonly DependencyProperty PrimaryButtonCommandParameterProperty =
            DependencyProperty.Register(
                nameof(PrimaryButtonCommandParameter),
                typeof(object),
                typeof(PopupDialog),
                new PropertyMetadata(default));

        /// <summary>
        /// Replaced at each showing. Close uses TrySetResult, so only the first result of a showing
        /// counts.
        /// </summary>
        TaskCompletionSource<StandardMessageBoxResult> dialogTcs = new TaskCompletionSource<StandardMessageBoxResult>();

        /// <summary>
        /// Both events are raised before the dialog closes; a handler that sets Cancel on the
        /// arguments keeps the dialog open.
        /// </summary>
        public event EventHandler<PopupDialogClickEventArgs> CloseButtonClick;
        public event EventHandler<PopupDialogClickEventArgs> PrimaryButtonClick;

        /// <summary>
        /// Points the default style key at this type, so the control's template comes from a theme
        /// style keyed on PopupDialog.
        /// </summary>
        static PopupDialog()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupDialog), new FrameworkPropertyMetadata(typeof(PopupDialog)));
        }

        public PopupDialog()
        {
            // Fills the default contents: OK with icons gives a check icon on the close button and
            // null primary content.
            UpdateButtonContent(MessageBoxButtons, UseButtonIcons);
        }

        public override void OnApplyTemplate()
        {
            isTemplateApplied = false;

            // Detaches from the parts of any previous template, so handlers are neither doubled
            // nor left on replaced elements.
            if (_Viewbox != null)
            {
                _Viewbox.SizeChanged -= Viewbox_SizeChanged;
            }

            if (_DialogRoot != null)
            {
                _DialogRoot.GotKeyboardFocus -= DialogRoot_GotKeyboardFocus;
            }

            if (_CloseButton != null)
            {
                _CloseButton.Click -= Button_Click;
            }

            if (_PrimaryButton != null)
            {
                _PrimaryButton.Click -= Button_Click;
            }

            base.OnApplyTemplate();

            // Parts are looked up only after base.OnApplyTemplate, once the new template tree
            // exists.
            _Popup = GetTemplateChild("Popup") as Popup;
            _Viewbox = GetTemplateChild("DialogViewbox") as Viewbox;
            _DialogRoot = GetTemplateChild("DialogRoot") as Border;
            _PrimaryButton = GetTemplateChild("PrimaryButton") as Button;
            _CloseButton = GetTemplateChild("CloseButton") as Button;

            if (_Viewbox != null)
            {
                _Viewbox.SizeChanged += Viewbox_SizeChanged;
            }

            if (_DialogRoot != null)
            {
                _DialogRoot.GotKeyboardFocus += DialogRoot_GotKeyboardFocus;
            }

            if (_CloseButton != null)
            {
                _CloseButton.Click += Button_Click;
            }

            if (_PrimaryButton != null)
            {
                _PrimaryButton.Click += Button_Click;
            }

					// Completes any pending wait, then installs a fresh source, so a later
					// template change can release a later waiter.
					templateTcs.SetResult(true);
					isTemplateApplied = true;
					templateTcs = new TaskCompletionSource<bool>();
        }
        /// <summary>
        /// Records every element inside the dialog root that gains keyboard focus, so activation of
        /// the window can return focus to it.
        /// </summary>
        private void DialogRoot_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus != null)
            {
                _DialogFocusElement = new WeakReference<IInputElement>(e.NewFocus);
            }
        }

        public object Title
        {
            get { return GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public DataTemplate TitleTemplate
        {
            get { return (DataTemplate)GetValue(TitleTemplateProperty); }
            set { SetValue(TitleTemplateProperty, value); }
        }

        public StandardMessageBoxButton MessageBoxButtons
        {
            get { return (StandardMessageBoxButton)GetValue(MessageBoxButtonsProperty); }
            set { SetValue(MessageBoxButtonsProperty, value); }
        }

        public bool UseButtonIcons
        {
            get { return (bool)GetValue(UseButtonIconsProperty); }
            set { SetValue(UseButtonIconsProperty, value); }
        }

        public PlacementMode Placement
        {
            get { return (PlacementMode)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }

        public UIElement PlacementTarget
        {
            get { return (UIElement)GetValue(PlacementTargetProperty); }
            set { SetValue(PlacementTargetProperty, value); }
        }

        public Rect PlacementRectangle
        {
            get { return (Rect)GetValue(PlacementRectangleProperty); }
            set { SetValue(PlacementRectangleProperty, value); }
        }

        public double HorizontalOffset
        {
            get { return (double)GetValue(HorizontalOffsetProperty); }
            set { SetValue(HorizontalOffsetProperty, value); }
        }

        public double VerticalOffset
        {
            get { return (double)GetValue(VerticalOffsetProperty); }
            set { SetValue(VerticalOffsetProperty, value); }
        }

        [Bindable(false), Category("Layout")]
        public CustomPopupPlacementCallback CustomPopupPlacementCallback
        {
            get { return (CustomPopupPlacementCallback)GetValue(CustomPopupPlacementCallbackProperty); }
            set { SetValue(CustomPopupPlacementCallbackProperty, value); }
        }

        public bool ConstrainToParentWindow
        {
            get { return (bool)GetValue(ConstrainToParentWindowProperty); }
            set { SetValue(ConstrainToParentWindowProperty, value); }
        }

        public object CloseButtonContent
        {
            get { return GetValue(CloseButtonContentProperty); }
            set { SetValue(CloseButtonContentProperty, value); }
        }

        public ICommand CloseButtonCommand
        {
            get { return (ICommand)GetValue(CloseButtonCommandProperty); }
            set { SetValue(CloseButtonCommandProperty, value); }
        }

        public object CloseButtonCommandParameter
        {
            get { return GetValue(CloseButtonCommandParameterProperty); }
            set { SetValue(CloseButtonCommandParameterProperty, value); }
        }

        public object PrimaryButtonContent
        {
            get { return GetValue(PrimaryButtonContentProperty); }
            set { SetValue(PrimaryButtonContentProperty, value); }
        }

        public bool IsPrimaryButtonEnabled
        {
            get { return (bool)GetValue(IsPrimaryButtonEnabledProperty); }
            set { SetValue(IsPrimaryButtonEnabledProperty, value); }
        }

        public ICommand PrimaryButtonCommand
        {
            get { return (ICommand)GetValue(PrimaryButtonCommandProperty); }
            set { SetValue(PrimaryButtonCommandProperty, value); }
        }

        public object PrimaryButtonCommandParameter
        {
            get { return GetValue(PrimaryButtonCommandParameterProperty); }
            set { SetValue(PrimaryButtonCommandParameterProperty, value); }
        }

        /// <summary>
        /// Static and shared by every instance: set when any dialog opens and cleared in that
        /// dialog's finally block.
        /// </summary>
        public static bool BlockAppClosing { get; private set; }

        /// <summary>
        /// Opens the dialog and resolves with the result once Close runs. Throws
        /// InvalidOperationException when no owner window is found, when the window content is not
        /// a Panel, or when the template has no DialogRoot. It must run on the UI thread, since it
        /// changes the window content and subscribes to window events.
        /// </summary>
        public async Task<StandardMessageBoxResult> ShowAsync()
        {
            // The snapshot taken here is handed back to UiPlacement.Restore in the finally block.
            UiPlacement.EnsureHooked();
            var uiPlacementSnapshot = UiPlacement.Capture();
            // Placement settings changed below for this showing are put back in finally, so a
            // later showing of the same instance starts from the caller's values.
            var placementTargetBefore = PlacementTarget;
            var placementBefore = Placement;
            var constrainToParentWindowBefore = ConstrainToParentWindow;
            var customPlacementCallbackBefore = CustomPopupPlacementCallback;
            // Find dialog owner window
            var window = GetDialogOwner() ?? throw new InvalidOperationException("Cannot find window for the dialog");

            // Anchor to the element that triggered the last mouse click, if enabled in settings (default: false).
            bool anchorToLastClick = false;
            // Any exception from the service locator or the settings object leaves anchoring
            // turned off.
            try
            {
                var winIface = Locator.Current.GetService<IWindowHostInteractionSettings>();
                if (winIface != null)
                    anchorToLastClick = winIface.AnchorMessageBoxesToLastClick;
            }
            catch { anchorToLastClick = false; }
            // Anchoring applies only when the caller chose neither a target nor a non-center
            // placement, so explicit settings always win.
            if (anchorToLastClick && PlacementTarget == null && Placement == PlacementMode.Center)
            {
                FrameworkElement trigger;
                // The last trigger is used only if it was recorded within the last 3 seconds and
                // lives in the owner window. The dialog then sits at its top and stays within the
                // window.
                if (UiPlacement.TryGetLastTrigger(TimeSpan.FromSeconds(3), out trigger)
                    && ReferenceEquals(Window.GetWindow(trigger as DependencyObject), window))
                {
                    PlacementTarget = trigger;
                    Placement = PlacementMode.Top;
                    ConstrainToParentWindow = true;
                }
                else
                {
                    // Fall back to the last trigger's screen rectangle; if it belongs to another
                    // window, normal window-center placement stays.
                    Window triggerWindow;
                    Rect triggerRect;
                    if (UiPlacement.TryGetLastTriggerRectScreen(TimeSpan.FromSeconds(3), out triggerWindow, out triggerRect))
                    {
                        // A trigger rectangle with no known window is treated as belonging to the
                        // owner.
                        if (triggerWindow == null || ReferenceEquals(triggerWindow, window))
                        {
                            try
                            {
                                // Converts the trigger's screen rectangle into owner-relative
                                // coordinates. For example, owner at screen (100,50) and trigger
                                // at (300,250) sized 80x30 gives buttonTopLeft (200,200).
                                Point ownerTopLeftScreen = window.PointToScreen(new Point(0, 0));
                                Point buttonTopLeft = new Point(triggerRect.Left - ownerTopLeftScreen.X, triggerRect.Top - ownerTopLeftScreen.Y);
                                Size buttonSize = new Size(triggerRect.Width, triggerRect.Height);

                                // These assignments follow the conversion, so if PointToScreen
                                // throws (as WPF does for a window without a presentation source),
                                // the catch leaves placement untouched.
                                PlacementTarget = window;
                                Placement = PlacementMode.Custom;
                                ConstrainToParentWindow = true;

                                // Centers the popup horizontally on the trigger, 10 units below it
                                // if it fits, otherwise 10 above, then clamps to a 10-unit margin.
                                // For a 200x100 popup, an 800x600 target and the trigger above:
                                // left is 200+(80-200)/2=140, and top below is 240. Since 340 is
                                // at most 590, the result is (140,240).
                                CustomPopupPlacementCallback = (popupSize, targetSize, point) =>
                                {
                                    const double margin = 10.0;
                                    double popupLeft = buttonTopLeft.X + (buttonSize.Width - popupSize.Width) / 2;
                                    double popupTopBelow = buttonTopLeft.Y + buttonSize.Height + margin;
                                    double popupTopAbove = buttonTopLeft.Y - popupSize.Height - margin;

                                    bool fitsBelow = popupTopBelow + popupSize.Height <= targetSize.Height - margin;
                                    double popupTop = fitsBelow ? popupTopBelow : popupTopAbove;

                                    popupLeft = System.Math.Max(margin, popupLeft);
                                    // Min is applied after Max, so a popup wider than the target
                                    // minus both margins ends up left of the margin. For example,
                                    // a target width of 300 and a popup width of 300 gives -10.
                                    popupLeft = System.Math.Min(targetSize.Width - popupSize.Width - margin, popupLeft);
                                    popupTop = System.Math.Max(margin, popupTop);
                                    popupTop = System.Math.Min(targetSize.Height - popupSize.Height - margin, popupTop);

                                    return new[] { new CustomPopupPlacement(new Point(popupLeft, popupTop), PopupPrimaryAxis.None) };
                                };
                            }
                            catch { }
                        }
                    }

                    // All fallbacks failed -> window-center placement (remains default)
                }
            }

            // Prepare modal dialog overlay
            var originalWindowContent = window.Content as FrameworkElement;
            // Set only when the window content has a margin, and used in finally to unwrap it
            // again.
            Grid windowContentWrapper = null;
            var panel = originalWindowContent as Panel;
            // Content that is not a Panel, including content that is not a FrameworkElement, ends
            // the call here.
            if (panel == null)
            {
                throw new InvalidOperationException("Cannot find panel for the dialog");
            }
            // A nonzero margin is wrapped in a transparent Grid that becomes the host panel, so
            // the overlay covers the margin area too.
            if (originalWindowContent.Margin != default(Thickness))
            {
                // Window content has a margin.
                // If we overlay with a border that has a single color, there will be a gap around window content.
                // Wrap window content with transparent grid so that margin consists of window wrapper transparent color.
                windowContentWrapper = new Grid
                {
                    Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };
                // The content is cleared from the window first, because an element can have only
                // one logical parent at a time.
                window.Content = null;
                windowContentWrapper.Children.Add(originalWindowContent);
                panel = windowContentWrapper;
                window.Content = windowContentWrapper;
            }
            // A centered dialog with no target is placed relative to the host panel.
            if (PlacementTarget == null && Placement == PlacementMode.Center)
            {
                PlacementTarget = panel;
            }

            // Decide host for the dialog: rooted window/popup or inline overlay
            Border overlay = new Border
            {
                Name = "ModalBorder",
                Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // Z-index 99 puts the overlay above ordinary children, and in a Grid the spans of 99
            // let it cover up to 99 rows and columns.
            Panel.SetZIndex(overlay, 99);
            if (panel is Grid)
            {
                Grid.SetColumnSpan(overlay, 99);
                Grid.SetRowSpan(overlay, 99);
            }
            panel.Children.Add(overlay);

            // Tells whether this control already sits in a window's tree. That choice decides
            // between a temporary popup and inline hosting, and which element finally removes.
            bool isRooted = Window.GetWindow(this) != null;
            FrameworkElement root = null;
            Popup tempPopup = null;

            if (!isRooted)
            {
                // Inline dialog: render into the main panel
                root = FindLogicalRoot(this) as FrameworkElement;
                Panel.SetZIndex(root, 99);
                if (panel is Grid)
                {
                    Grid.SetColumnSpan(root, 99);
                    Grid.SetRowSpan(root, 99);
                }
                panel.Children.Add(root);
                // Waiting for Loaded ensures the root is in the visual tree, so its template can
                // apply and the parts exist before they are used.
                await WaitUntilLoadedAsync(root);
            }
            else
            {
                // Rooted dialog: render into a temporary popup attached to the same window
                tempPopup = CreatePopup();
                panel.Children.Add(tempPopup);
                await WaitUntilLoadedAsync(tempPopup);
            }

            // Wait till dialog template is ready
            if (!isTemplateApplied)
            {
                // Resumes when OnApplyTemplate completes templateTcs.
                await templateTcs.Task;
            }

            var dialogRoot = _DialogRoot ?? throw new InvalidOperationException("Cannot find dialog root");

            // Rooted dialogs use the temporary popup, while inline ones open the template popup
            // that came in with the logical root.
            _ActivePopup = tempPopup ?? _Popup;

            if (Placement == PlacementMode.Custom)
            {
                // With no callback, the offsets and target are stored and the popup is pointed at
                // the window with zero offsets. PositionPopupNearPoint then computes a
                // window-relative point itself.
                if (CustomPopupPlacementCallback == null)
                {
                    _CustomPlacementOffset = new Point(HorizontalOffset, VerticalOffset);
                    _CustomPlacementTarget = PlacementTarget;

                    _ActivePopup.HorizontalOffset = 0.0;
                    _ActivePopup.VerticalOffset = 0.0;
                    _ActivePopup.PlacementTarget = window;
                }
                _ActivePopup.CustomPopupPlacementCallback = CustomPopupPlacementCallback
                    ?? PositionPopupNearPoint;
            }
            else if (Placement == PlacementMode.Top)
            {
				// Top and Right are passed on through SetCustomPlacementMode; other modes keep the
				// popup's own placement.
				_ActivePopup.SetCustomPlacementMode(CustomPlacementMode.TopLeft);
            }
            else if (Placement == PlacementMode.Right)
            {
                _ActivePopup.SetCustomPlacementMode(CustomPlacementMode.RightTop);
            }

            // Focus management
            WeakReference<IInputElement> wrPreviousFocus = null;
            // The element focused before opening is held weakly and refocused in finally if it
            // still exists.
            if (Keyboard.FocusedElement != null)
            {
                wrPreviousFocus = new WeakReference<IInputElement>(Keyboard.FocusedElement);
            }
            // A fresh source per showing keeps an earlier result from completing this one.
            dialogTcs = new TaskCompletionSource<StandardMessageBoxResult>();

            _ActivePopup.IsOpen = true;
            PopupHelper.SetTopmost(_ActivePopup, false);

            // Keys are handled on the dialog root, and the owner window's events are subscribed
            // only for this showing. The same set is removed in finally.
            BlockAppClosing = true;
            dialogRoot.Focus();
            dialogRoot.KeyDown += DialogRoot_KeyDown;
										window.Closing += Window_Closing;
										window.Closed += Window_Closed;
										window.Deactivated += Window_Deactivated;
										window.Activated += Window_Activated;
										window.LocationChanged += Window_LocationChanged;
										window.SizeChanged += Window_SizeChanged;
										window.DpiChanged += Window_DpiChanged;

            StandardMessageBoxResult result = StandardMessageBoxResult.Abort;
            try
            {
	            result = await dialogTcs.Task;
            }
            finally
            {
	            // Runs whether the await completed or threw, so the popup closes and every handler
	            // is removed in both cases.
	            _ActivePopup.IsOpen = false;

	            BlockAppClosing = false;

	            window.Closing -= Window_Closing;
	            window.Closed -= Window_Closed;
	            window.Deactivated -= Window_Deactivated;
	            window.Activated -= Window_Activated;
	            window.LocationChanged -= Window_LocationChanged;
	            window.SizeChanged -= Window_SizeChanged;
	            window.DpiChanged -= Window_DpiChanged;
	            dialogRoot.KeyDown -= DialogRoot_KeyDown;

	            // Hide the overlay
	            overlay.Visibility = Visibility.Collapsed;

	            // Remove either the temporary popup host or the inline root
	            if (isRooted)
	            {
		            panel.Children.Remove(_ActivePopup);
		            RemovePopup(_ActivePopup);
	            }
	            else
	            {
		            panel.Children.Remove(root);
	            }
	            panel.Children.Remove(overlay);

	            _ActivePopup = null;
	            _DialogFocusElement = null;
	            // Puts the original content back as the window content; any failure while
	            // unwrapping is ignored.
	            if (windowContentWrapper != null)
	            {
		            try
		            {
			            windowContentWrapper.Children.Remove(originalWindowContent);
			            window.Content = originalWindowContent;
		            }
		            catch { }
	            }

	            if (wrPreviousFocus != null && wrPreviousFocus.TryGetTarget(out var previousFocus))
	            {
		            previousFocus.Focus();
	            }

	            // Placement values changed for anchoring are restored only where they differ, so
	            // unchanged properties are not set again.
	            if (PlacementTarget != placementTargetBefore)
		            PlacementTarget = placementTargetBefore;
	            if (Placement != placementBefore)
		            Placement = placementBefore;
	            if (ConstrainToParentWindow != constrainToParentWindowBefore)
		            ConstrainToParentWindow = constrainToParentWindowBefore;
	            if (CustomPopupPlacementCallback != customPlacementCallbackBefore)
		            CustomPopupPlacementCallback = customPlacementCallbackBefore;

	            UiPlacement.Restore(uiPlacementSnapshot);
            }

            return result;
        }

        /// <summary>
        /// Picks the element to refocus (the one recorded in the dialog, or else the dialog root),
        /// clears the record, then at Input priority toggles the topmost state and refocuses, but
        /// only if a dialog is still open.
        /// </summary>
        void Window_Activated(object sender, EventArgs e)
        {
            IInputElement dlgPreviousFocus = null;
            if (_DialogFocusElement == null || !_DialogFocusElement.TryGetTarget(out dlgPreviousFocus))
            {
                dlgPreviousFocus = _DialogRoot;
            }
            _DialogFocusElement = null;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                var popup = _ActivePopup;
                if (popup != null)
                {
                    // Deactivated sometimes occurs right after activation, so we re-enable TOPMOST to be safe
                    PopupHelper.SetTopmost(popup, true);
                    PopupHelper.SetTopmost(popup, false);
                    dlgPreviousFocus?.Focus();
                }
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Records the focused element when focus is inside the dialog, for Window_Activated to
        /// restore. It is subscribed only after dialogRoot has been checked, so _DialogRoot is set
        /// here.
        /// </summary>
        void Window_Deactivated(object sender, EventArgs e)
        {
            if (_DialogRoot.IsKeyboardFocusWithin)
            {
                _DialogFocusElement = new WeakReference<IInputElement>(Keyboard.FocusedElement);
            }
        }

        /// <summary>
        /// Changing HorizontalOffset and then setting it back makes the open popup recompute its
        /// position after the owner window moves.
        /// </summary>
        void Window_LocationChanged(object sender, EventArgs e)
        {
            var popup = _ActivePopup;
            if (popup != null && popup.IsOpen)
            {
                var horizontalOffset = popup.HorizontalOffset;
                popup.HorizontalOffset += 1;
                popup.HorizontalOffset = horizontalOffset;
            }
        }

        void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // this is a parent window
            UpdatePopupSizeAndPosition();
        }

        void Window_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            // this is a parent window
            UpdatePopupSizeAndPosition();
        }

        /// <summary>
        /// Walks LogicalTreeHelper.GetParent upward until it returns null. It returns the topmost
        /// logical ancestor, or the element itself when it has no parent.
        /// </summary>
        public static DependencyObject FindLogicalRoot(DependencyObject child)
        {
            var parent = child;
            while (true)
            {
                var temp = LogicalTreeHelper.GetParent(parent);
                if (temp != null)
                {
                    parent = temp;
                }
                else
                {
                    break;
                }
            }
            return parent;
        }

        /// <summary>
        /// Detaches the template popup's child before reparenting it, since a visual can have only
        /// one parent. DataContext is copied so bindings inside the child keep resolving.
        /// </summary>
        private Popup CreatePopup()
        {
            var child = _Popup.Child;
            var datacontext = DataContext;
            _Popup.Child = null;
            var popup = new Popup()
            {
                Child = child,
                DataContext = datacontext,
            };
            popup.SetBinding(Popup.HorizontalOffsetProperty, new Binding("HorizontalOffset") { Source = this });
            popup.SetBinding(Popup.PlacementProperty, new Binding("Placement") { Source = this });
            popup.SetBinding(Popup.PlacementRectangleProperty, new Binding("PlacementRectangle") { Source = this });
            popup.SetBinding(Popup.PlacementTargetProperty, new Binding("PlacementTarget") { Source = this });
            popup.SetBinding(Popup.VerticalOffsetProperty, new Binding("VerticalOffset") { Source = this });
            return popup;
        }

        /// <summary>
        /// Reverses CreatePopup by moving the child back into the template popup for the next
        /// showing.
        /// </summary>
        private void RemovePopup(Popup popup)
        {
            var child = popup.Child;
            popup.Child = null;
            _Popup.Child = child;
        }

        /// <summary>
        /// Completes at once for an element that is already loaded. Otherwise the handler removes
        /// itself on the first Loaded event, so it completes only once.
        /// </summary>
        public static Task WaitUntilLoadedAsync(FrameworkElement element)
        {
            if (element.IsLoaded)
            {
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource<bool>();
            RoutedEventHandler handler = null;
            handler = (sender, e) =>
            {
                element.Loaded -= handler;
                tcs.SetResult(true);
            };
            element.Loaded += handler;

            return tcs.Task;
        }

        /// <summary>
        /// Get parent size, i.e. client size of window, scaled by the popup's transform to the window.
        /// </summary>
        static Size? GetParentSize(Popup popup)
        {
            // Parent is window
            if (popup == null)
            {
                return null;
            }
            var window = Window.GetWindow(popup);
            if (window == null || !window.GetClientSize(out Size clientSize))
            {
                return null;
            }

            // Transformed clientSize by layout transform
            try
            {
                var transform = popup.TransformToAncestor(window);
                if (transform == null)
                {
                    return null;
                }
                if (!(transform is MatrixTransform matrixTransform))
                {
                    return null;
                }
                var matrix = matrixTransform.Value;
                double hScale = matrix.M11;
                double vScale = matrix.M22;

                return new Size(clientSize.Width / hScale, clientSize.Height / vScale);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// When constrained, the limits are cleared before they are recomputed, so the viewbox can
        /// grow again when the window gets larger. The offset nudge then makes the popup recompute
        /// its position.
        /// </summary>
        private void UpdatePopupSizeAndPosition()
        {
            var popup = _ActivePopup;
            if (popup != null && popup.IsOpen)
            {
                if (ConstrainToParentWindow)
                {
                    _Viewbox.MaxHeight = double.PositiveInfinity;
                    _Viewbox.MaxWidth = double.PositiveInfinity;
                    UpdateViewboxMaxSize();
                }

                // Hack to update HorizontalOffset
                var horizontalOffset = popup.HorizontalOffset;
                popup.HorizontalOffset += 1;
                popup.HorizontalOffset = horizontalOffset;
            }
        }


        /// <summary>
        /// Update Viewbox.MaxWidth and MaxHeight such that the whole popup is visible in the main window.
        /// </summary>
        private void UpdateViewboxMaxSize()
        {
            // Runs only after layout has given the viewbox a nonzero size. Both limits are set
            // together as soon as either dimension exceeds the window's client size.
            if (_Viewbox.ActualHeight > 0 && _Viewbox.ActualWidth > 0)
            {
                var parentSize = GetParentSize(_ActivePopup);
                if (parentSize == null)
                {
                    return;
                }
                var popupClientSize = (Size)parentSize;
                if (_Viewbox.ActualWidth > popupClientSize.Width || _Viewbox.ActualHeight > popupClientSize.Height)
                {
                    _Viewbox.MaxWidth = popupClientSize.Width;
                    _Viewbox.MaxHeight = popupClientSize.Height;
                }
            }
        }

        private void Viewbox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skipped while the viewbox is not visible, since its actual size is not meaningful
            // then.
            if (_Viewbox.IsVisible && ConstrainToParentWindow)
            {
                UpdateViewboxMaxSize();
            }
        }

        /// <summary>
        /// If the owner closes with the dialog open, the showing resolves with Abort.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Cancel dialog if window was closed
            if (_ActivePopup?.IsOpen ?? false)
            {
                Close(StandardMessageBoxResult.Abort);
            }
        }

        /// <summary>
        /// While a dialog is open, closing is cancelled and the user is told why by a beep and a
        /// 100 ms white flash of the dialog border. The original brush is restored afterwards.
        /// </summary>
        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_ActivePopup?.IsOpen ?? false)
            {
                e.Cancel = true;
                System.Media.SystemSounds.Beep.Play();
                Brush color = _DialogRoot.BorderBrush;
                _DialogRoot.BorderBrush = Brushes.White;
                await Task.Delay(100);
                _DialogRoot.BorderBrush = color;
            }
        }

        /// <summary>
        /// Does nothing unless a dialog is open, and because it uses TrySetResult, repeated calls
        /// after the first have no effect.
        /// </summary>
        public void Close(StandardMessageBoxResult result)
        {
            if (_ActivePopup?.IsOpen ?? false)
            {
                dialogTcs.TrySetResult(result);
            }
        }

        /// <summary>
        /// Runs from the constructor and the property-changed callbacks. Assigning null to
        /// PrimaryButtonContent for OK leaves only one button, and the Enter key logic relies on
        /// that null.
        /// </summary>
        private void UpdateButtonContent(StandardMessageBoxButton button, bool useIcons)
        {
            // Maps the button set to contents. For example, OKCancel without icons gives "Cancel"
            // on the close button and "OK" on the primary one. Any unlisted value throws,
            // including when it is set through the property.
            var okIcon = ReactivIconKind.Check;
            var cancelIcon = ReactivIconKind.Close;

            object closeButtonContent = null;
            object primaryButtonContent = null;
            if (useIcons)
            {
                switch (button)
                {
                    case StandardMessageBoxButton.OK:
                        closeButtonContent = new ReactivIcon { Kind = okIcon };
                        break;
                    case StandardMessageBoxButton.OKCancel:
                        closeButtonContent = new ReactivIcon { Kind = cancelIcon };
                        primaryButtonContent = new ReactivIcon { Kind = okIcon };
                        break;
                    case StandardMessageBoxButton.YesNo:
                    case StandardMessageBoxButton.YesNoCheckMarkAndX:
                        closeButtonContent = new ReactivIcon { Kind = cancelIcon };
                        primaryButtonContent = new ReactivIcon { Kind = okIcon };
                        break;
                    default:
                        throw new InvalidOperationException(); // Shouldn't happen
                }
            }
            else
            {
                switch (button)
                {
                    case StandardMessageBoxButton.OK:
                        closeButtonContent = LocalLocalizationHelper.GetText("OK");
                        break;
                    case StandardMessageBoxButton.OKCancel:
                        closeButtonContent = LocalLocalizationHelper.GetText("Cancel");
                        primaryButtonContent = LocalLocalizationHelper.GetText("OK");
                        break;
                    case StandardMessageBoxButton.YesNo:
                    case StandardMessageBoxButton.YesNoCheckMarkAndX:
                        closeButtonContent = LocalLocalizationHelper.GetText("No");
                        primaryButtonContent = LocalLocalizationHelper.GetText("Yes");
                        break;
                    default:
                        throw new InvalidOperationException(); // Shouldn't happen
                }
            }
            PrimaryButtonContent = primaryButtonContent;
            CloseButtonContent = closeButtonContent;
        }

        /// <summary>
        /// Identifies the button by reference against the template parts. The matching click event
        /// is raised first, and the result is derived from MessageBoxButtons only if no handler
        /// cancelled.
        /// </summary>
        private void FireButton(Button button)
        {
            if (button == _PrimaryButton)
            {
                var args = new PopupDialogClickEventArgs();
                PrimaryButtonClick?.Invoke(this, args);
                if (args.Cancel)
                {
                    return;
                }
                Close(GetResultFromPrimaryButton(MessageBoxButtons));
            }
            else if (button == _CloseButton)
            {
                var args = new PopupDialogClickEventArgs();
                CloseButtonClick?.Invoke(this, args);
                if (args.Cancel)
                {
                    return;
                }
                Close(GetResultFromCloseButton(MessageBoxButtons));
            }
        }

        /// <summary>
        /// Click is the only trigger: touch and stylus are promoted to mouse input, and Click fires
        /// only for a press that began on the button.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            FireButton(button);
        }

        /// <summary>
        /// Ignored unless a dialog is open. Enter and Escape are marked handled so they do not
        /// bubble further.
        /// </summary>
        private void DialogRoot_KeyDown(object sender, KeyEventArgs e)
        {
            var popup = _ActivePopup;
            if (popup == null || !popup.IsOpen)
            {
                return;
            }
            switch (e.Key)
            {
                case Key.Return:
                    // Primary command
                    e.Handled = true;
                    // Null primary content means a single-button dialog, so Enter fires the close
                    // button instead.
                    if (PrimaryButtonContent != null)
                    {
                        if (IsPrimaryButtonEnabled)
                        {
                            FireButton(_PrimaryButton);
                        }
                    }
                    else
                    {
                        FireButton(_CloseButton);
                    }
                    break;
                case Key.Escape:
                    // Secondary command
                    e.Handled = true;
                    FireButton(_CloseButton);
                    break;
            }
        }

        /// <summary>
        /// The primary button yields OK for the OK sets and Yes for both yes/no sets; other values
        /// throw.
        /// </summary>
        private static StandardMessageBoxResult GetResultFromPrimaryButton(StandardMessageBoxButton button)
        {
            switch (button)
            {
                case StandardMessageBoxButton.OK:
                case StandardMessageBoxButton.OKCancel:
                    return StandardMessageBoxResult.OK;
                case StandardMessageBoxButton.YesNo:
                    return StandardMessageBoxResult.Yes;
                case StandardMessageBoxButton.YesNoCheckMarkAndX:
                    return StandardMessageBoxResult.Yes;
                default:
                    throw new ArgumentOutOfRangeException(nameof(button));
            }
        }

        /// <summary>
        /// In the OK-only set, the close button also returns OK; otherwise it returns Cancel or No.
        /// </summary>
        private static StandardMessageBoxResult GetResultFromCloseButton(StandardMessageBoxButton button)
        {
            switch (button)
            {
                case StandardMessageBoxButton.OK:
                    return StandardMessageBoxResult.OK;
                case StandardMessageBoxButton.OKCancel:
                    return StandardMessageBoxResult.Cancel;
                case StandardMessageBoxButton.YesNo:
                    return StandardMessageBoxResult.No;
                case StandardMessageBoxButton.YesNoCheckMarkAndX:
                    return StandardMessageBoxResult.No;
                default:
                    throw new ArgumentOutOfRangeException(nameof(button));
            }
        }

        /// <summary>
        /// Looks for the owner in order: this control's window, the PlacementTarget (or its
        /// window), the active application window, and finally Application.Current.MainWindow,
        /// which may be null.
        /// </summary>
        private Window GetDialogOwner()
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                return window;
            }

            if (PlacementTarget != null)
            {
                if (PlacementTarget is Window w)
                {
                    return w;
                }
                if ((window = Window.GetWindow(PlacementTarget)) != null)
                {
                    return window;
                }
            }

            if ((window = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)) != null)
            {
                return window;
            }

            return Application.Current.MainWindow;
        }



        /// <summary>
        /// Max is applied before Min, so when min exceeds max the result is max. For example,
        /// Clamp(5, 10, 8) gives 8.
        /// </summary>
        static double Clamp(double x, double min, double max)
        {
            return Math.Min(Math.Max(x, min), max);
        }

        /// <summary>
        /// Places a corner of the popup at the stored offset inside the target, choosing the side
        /// by which half of the target the point falls in, then converts to window-relative
        /// coordinates. For example, a 400x300 target at screen (100,100) in a window at (50,50),
        /// offset (300,50) and a 100x80 popup: 300&gt;200 gives left 200 and 50&lt;150 gives top
        /// 50. After clamping and shifting by 50 each way, the result is (250,100).
        /// </summary>
        private CustomPopupPlacement[] PositionPopupNearPoint(Size popupSize, Size targetSize_, Point offset_)
        {
            if (!(_CustomPlacementTarget is FrameworkElement target))
            {
                // Without a FrameworkElement target, the popup is placed at the window's origin.
                return new[] { new CustomPopupPlacement { Point = new Point(0, 0) } };
            }

            var window = Window.GetWindow(target);

            var windowPos = window.PointToScreen(new Point(0, 0));
            var targetScreen = Fennedor.Helpers.Screen.FromWindow(window);

            Point targetPosition = target.PointToScreen(new Point(0, 0));
            Point targetActualPosition = target.PointToScreen(new Point(target.ActualWidth, target.ActualHeight));
            Point targetPoint = target.PointToScreen(_CustomPlacementOffset);
            Rect rect = new Rect(targetPosition, targetActualPosition);
            Size targetMaxSize = rect.Size;
            Point targetMidPoint = new Point(rect.Width / 2, rect.Height / 2);

            Vector bottomRight = targetPoint - rect.TopLeft;
            double left = bottomRight.X > targetMidPoint.X ? bottomRight.X - popupSize.Width : bottomRight.X;
            double top = bottomRight.Y > targetMidPoint.Y ? bottomRight.Y - popupSize.Height : bottomRight.Y;

            // At this point "left" and "top" can be negative numbers
            // This also constrains popup to be within target element
            double popupLeft =
                    popupSize.Width > targetMaxSize.Width
                    ? (targetMaxSize.Width - popupSize.Width) / 2
                    : Math.Max(Math.Min(left, targetMaxSize.Width - popupSize.Width), 0);
            double popupTop =
                    popupSize.Height > targetMaxSize.Height
                    ? (targetMaxSize.Height - popupSize.Height) / 2
                    : Math.Max(Math.Min(top, targetMaxSize.Height - popupSize.Height), 0);

            // Shifts the target-relative point by the target's offset from the window origin,
            // because the popup is targeted at the window.
            popupLeft += rect.Left - windowPos.X;
            popupTop += rect.Top - windowPos.Y;

            return new[] { new CustomPopupPlacement { Point = new Point(popupLeft, popupTop) } };
        }
    }
}
