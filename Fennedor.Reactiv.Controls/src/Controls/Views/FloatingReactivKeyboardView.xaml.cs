/*
 * Hosts a draggable popup that shows either an on-screen web keyboard or remote-keyboard and
 * file-upload info, driven by a FloatingKeyboardViewModel taken from DataContext.
 * InitFloataingKeyboard binds view-model properties to named XAML elements through ReactiveUI
 * subscriptions collected in one CompositeDisposable. It runs on DataContextChanged and again on
 * Loaded, and a null check on the cached view model makes it bind only once. Unloaded disposes
 * that set and clears the view model, and Loaded creates a new set. Dragging keeps its state in
 * private fields shared by the drag handle's mouse-down handler and the PlacementTarget's move and
 * up handlers, and it moves the popup by rewriting HorizontalOffset and VerticalOffset.
 */
using MahApps.Metro.Controls;
using ReactiveUI;
using Splat;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Fennedor.Helpers;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services.WindowsServices;
using WpfKb.Controls;

namespace Fennedor.Reactiv.Controls.Views
{
    public partial class FloatingReactivKeyboardView : Popup
    {
        /// <summary>
        /// Defaults: animations on, a drag dead zone of 5 pixels, fading allowed, opacity between
        /// 0.2 and 0.9, a 5 second hide delay and 0.5 second show and hide animations. In the shown
        /// code, IsDragging and IsKeyboardShown have private setters and are changed only by this
        /// class.
        /// </summary>
        public static readonly DependencyProperty AreAnimationsEnabledProperty = DependencyProperty.Register("AreAnimationsEnabled", typeof(bool), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(true));
        public static readonly DependencyProperty DeadZoneProperty = DependencyProperty.Register("DeadZone", typeof(double), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(5.0));
        public static readonly DependencyProperty IsAllowedToFadeProperty = DependencyProperty.Register("IsAllowedToFade", typeof(bool), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(true));
        public static readonly DependencyProperty IsDraggingProperty = DependencyProperty.Register("IsDragging", typeof(bool), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(false));
        public static readonly DependencyProperty IsDragHelperAllowedToHideProperty = DependencyProperty.Register("IsDragHelperAllowedToHide", typeof(bool), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(false));
        public static readonly DependencyProperty IsKeyboardShownProperty = DependencyProperty.Register("IsKeyboardShown", typeof(bool), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(true));
        public static readonly DependencyProperty KeyboardHideAnimationDurationProperty = DependencyProperty.Register("KeyboardHideAnimationDuration", typeof(double), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(0.5));
        public static readonly DependencyProperty KeyboardHideDelayProperty = DependencyProperty.Register("KeyboardHideDelay", typeof(double), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(5.0));
        public static readonly DependencyProperty KeyboardShowAnimationDurationProperty = DependencyProperty.Register("KeyboardShowAnimationDuration", typeof(double), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(0.5));
        public static readonly DependencyProperty MaximumKeyboardOpacityProperty = DependencyProperty.Register("MaximumKeyboardOpacity", typeof(double), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(0.9));
        public static readonly DependencyProperty MinimumKeyboardOpacityProperty = DependencyProperty.Register("MinimumKeyboardOpacity", typeof(double), typeof(FloatingReactivKeyboardView), new UIPropertyMetadata(0.2));

        /// <summary>
        /// Clamp bounds for the popup offsets while dragging. They are public so a host can narrow
        /// them; the ±99999 defaults leave movement effectively unbounded.
        /// </summary>
        public double maxRight = 99999d;
        public double maxLeft = -99999d;
        public double maxTop = -99999d;
        public double maxBottom = 99999d;

        /// <summary>
        /// Holds every subscription made here. It is disposed on Unloaded and replaced on Loaded,
        /// so re-initialization after a reload starts with an empty set.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();

        System.Windows.Media.SolidColorBrush bgUnselected = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 255, 255, 255));
        System.Windows.Media.SolidColorBrush bgSelected = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(100, 0, 0, 0));

        /// <summary>
        /// Pointer position relative to PlacementTarget when the drag handle was pressed; each move
        /// is measured from this point.
        /// </summary>
        System.Windows.Point _mouseDownPosition;
        /// <summary>
        /// Set by the drag handle's mouse-down and cleared on mouse-up. The PlacementTarget
        /// handlers do nothing unless it is set.
        /// </summary>
        bool mouseDown;
        /// <summary>
        /// Popup offsets captured at mouse-down. New offsets are this value plus the total pointer
        /// delta, so moves never accumulate rounding drift.
        /// </summary>
        Point _mouseDownOffset;
        /// <summary>
        /// Saves IsAllowedToFade when a drag starts, so the popup cannot fade mid-drag and gets its
        /// setting back on release.
        /// </summary>
        bool _isAllowedToFadeValueBeforeDrag;

        private FloatingKeyboardViewModel viewModel;
        /// <summary>
        /// Static, so it is shared by every instance. The first instance that loads with a view
        /// model captures the unscaled viewbox height, and all later size changes multiply this
        /// value.
        /// </summary>
        private static double DEFAULT_HEIGHT = 0;

        public FloatingReactivKeyboardView()
        {
            InitializeComponent();

            this.Loaded += FloatingTouchScreenKeyboard_Loaded;
            this.Unloaded += FloatingReactivKeyboardView_Unloaded;

            // PlayerSettings comes from the Splat locator and is dereferenced directly, so it must
            // be registered before this view is built.
            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            // Base height is 375 scaled by the UI factor. For example, a factor of 1.2 gives 450,
            // which later becomes DEFAULT_HEIGHT.
            Viewbox.Height = 375d * playerSettings.UIScaleFactor;

            // This subscription sits in the same disposable set, so after an Unloaded it is gone,
            // and a new DataContext only takes effect on the next Loaded.
            this.Events().DataContextChanged
                .Subscribe(x =>
                {
                    InitFloataingKeyboard();
                }).DisposeWith(disposables);
        }

        /// <summary>
        /// Binds the view once per view model. It does nothing if a view model is already cached or
        /// if DataContext is not a FloatingKeyboardViewModel, so calling it from both
        /// DataContextChanged and Loaded is harmless.
        /// </summary>
        private void InitFloataingKeyboard()
        {
            if (viewModel == null && DataContext is FloatingKeyboardViewModel)
            {
                viewModel = DataContext as FloatingKeyboardViewModel;

                viewModel.WhenAnyValue(y => y.QrCodeImage)
                  .Subscribe(img =>
                  {
                      QrImage.Source = img;
                  }).DisposeWith(disposables);

                // This value is pushed to WirelessURLText by the KeyboardUrlPath subscription
                // further down.
                viewModel.KeyboardUrlPath = ServiceManager.Keyboard.HtmlKeyboardUrl;

                // WhenAnyValue emits the current pair at once, so this block also runs during
                // binding. Item1 is ShowRemoteKeyboardInfo and Item2 is ShowPopOutKeyboard, and
                // nothing is refreshed while the pop-out flag is false.
                viewModel.WhenAnyValue(y => y.ShowRemoteKeyboardInfo, z => z.ShowPopOutKeyboard)
                    .Subscribe(val =>
                    {
                        var show = val.Item2;
                        var isRemote = val.Item1;

                        if (!show) return;

                        // The web keyboard is created lazily the first time the popup is shown and
                        // then reused, because the tab's content is only filled when empty.
                        if (!OnScreenKeyboard.HasContent)
                        {

                            // The negative top margin pulls the keyboard up by 30 units inside its
                            // tab, and it copies AreAnimationsEnabled as it is at creation time.
                            var kbd = new OnScreenWebKeyboard
                            {
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                VerticalAlignment = VerticalAlignment.Stretch,
                                Margin = new Thickness(0, -30, 0, 0),
                                Visibility = Visibility.Visible,
                                AreAnimationsEnabled = AreAnimationsEnabled
                            };

                            // The keyboard is attached to the tab while its initialization is
                            // still open, and EndInit runs only after it is in the tab's content.
                            kbd.BeginInit();
                            OnScreenKeyboard.Content = kbd;
                            kbd.EndInit();
                        }

                        // The remote flag picks the selected tab. This selection also fires the
                        // tab control's SelectionChanged, which sets the dimming.
                        RemoteKeyboard.IsSelected = isRemote;
                        OnScreenKeyboard.IsSelected = !isRemote;

                        //// CHECK REMOTE SERVICES
                        var shadowSenseDeviceService = Splat.Locator.Current.GetService<IShadowSenseDeviceService>();
                        // Both services come from the Splat locator and are dereferenced below
                        // without null checks, so they must be registered.
                        var keyboardSettings = Splat.Locator.Current.GetService<HtmlKeyboardSettingsViewModel>();

                        // Both status messages are cleared first, so an early return or a passing
                        // check leaves no stale error from a previous show.
                        viewModel.KeyboardStatusText = "";
                        viewModel.FileUploadStatusText = "";
                        viewModel.ShowKeyboardStatusText = false;
                        viewModel.ShowFileUploadStatusText = false;

                        var generalInfoText = LocalizationProviderHelper.GetLocalizedValue<string>("KeyboardInofPopup_GeneralInfoText");
                        var keyboardInfoText = LocalizationProviderHelper.GetLocalizedValue<string>("KeyboardInofPopup_KeyboardInfoText");
                        var fileUploadInfoText = LocalizationProviderHelper.GetLocalizedValue<string>("KeyboardInofPopup_FileUploadInfoText");

                        // The same text substitution is applied to all three localized strings
                        // before they are shown.
                        generalInfoText = generalInfoText.Replace("IWB", "WALL");
                        keyboardInfoText = keyboardInfoText.Replace("IWB", "WALL");
                        fileUploadInfoText = fileUploadInfoText.Replace("IWB", "WALL");

                        GeneralInfoText.Text = generalInfoText;
                        viewModel.KeyboardTitleText = LocalizationProviderHelper.GetLocalizedValue<string>("WirelessKeyboard");
                        viewModel.KeyboardInfoText = keyboardInfoText;
                        viewModel.FileUploadTitleText = LocalizationProviderHelper.GetLocalizedValue<string>("FileUpload");
                        viewModel.FileUploadInfoText = fileUploadInfoText;

                        // If the config service is not running, one error text replaces the whole
                        // status panel, and the keyboard and file-upload checks are skipped.
                        if (!ServiceManager.ConfigService.IsRunning)
                        {
                            NoServiceErrorText.Text = NonTranslatedStrings.KeyboardInofPopup_NoServiceErrorText;
                            NoServiceErrorText.Visibility = Visibility.Visible;
                            StatusInfoPanel.Visibility = Visibility.Collapsed;

                            return;
                        }
                        else
                        {
                            NoServiceErrorText.Visibility = Visibility.Collapsed;
                            StatusInfoPanel.Visibility = Visibility.Visible;
                        }
                        // KEYBOARD TAB
                        if (!shadowSenseDeviceService.ShadowSenseDetected)
                        {
                            viewModel.KeyboardStatusText = LocalizationProviderHelper.GetLocalizedValue<string>("KeyboardInofPopup_NoShadowsense");
                            viewModel.ShowKeyboardStatusText = true;
                        }
                        else if (!shadowSenseDeviceService.KeyboardServiceSupported)
                        {
                            viewModel.KeyboardStatusText = LocalizationProviderHelper.GetLocalizedValue<string>("KeyboardInofPopup_UpgradeShadowsense");
                            viewModel.ShowKeyboardStatusText = true;
                        }
                        else if (!keyboardSettings.EnableRemoteText)
                        {
                            viewModel.KeyboardStatusText = LocalizationProviderHelper.GetLocalizedValue<string>("KeyboardInofPopup_TextUploadDisabled");
                            viewModel.ShowKeyboardStatusText = true;
                        }

                        // FILE UPLOAD
                        if (!keyboardSettings.EnableFileTransfer)
                        {
                            viewModel.FileUploadStatusText = LocalizationProviderHelper.GetLocalizedValue<string>("KeyboardInofPopup_FileUploadDisabled");

                            // The status text is always set, but it is made visible only when the
                            // on-screen keyboard tab is hidden.
                            if (!viewModel.ShowOnScreenKeyboardTab)
                            {
                                viewModel.ShowFileUploadStatusText = true;
                            }
                        }

                    }).DisposeWith(disposables);

                // Each of the following subscriptions copies one view-model string into its
                // matching TextBlock, including the initial value.
                viewModel.WhenAnyValue(y => y.KeyboardUrlPath)
                   .Subscribe(text =>
                   {
                       WirelessURLText.Text = text;
                   }).DisposeWith(disposables);

                viewModel.WhenAnyValue(y => y.KeyboardTitleText)
                  .Subscribe(titleText =>
                  {
                      WirelessKeyboardTitle.Text = titleText;
                  }).DisposeWith(disposables);

                viewModel.WhenAnyValue(y => y.KeyboardStatusText)
                  .Subscribe(errorText =>
                  {
                      KeyboardErrorText.Text = errorText;
                  }).DisposeWith(disposables);

                viewModel.WhenAnyValue(y => y.KeyboardInfoText)
                   .Subscribe(text =>
                   {
                       KeyboardInfoText.Text = text;
                   }).DisposeWith(disposables);

                viewModel.WhenAnyValue(y => y.FileUploadTitleText)
                  .Subscribe(titleText =>
                  {
                      FileDropTitle.Text = titleText;
                  }).DisposeWith(disposables);

                viewModel.WhenAnyValue(y => y.FileUploadStatusText)
                   .Subscribe(text =>
                   {
                       FileUploadErrorText.Text = text;
                   }).DisposeWith(disposables);

                viewModel.WhenAnyValue(y => y.FileUploadInfoText)
                   .Subscribe(text =>
                   {
                       FileUploadInfoText.Text = text;
                   }).DisposeWith(disposables);

                // Info text and error text take turns in the same spot: exactly one of the two is
                // visible for any flag value.
                viewModel.WhenAnyValue(y => y.ShowKeyboardStatusText)
                   .Subscribe((show) =>
                   {
                       if (show)
                       {
                           KeyboardInfoText.Visibility = Visibility.Collapsed;
                           KeyboardErrorText.Visibility = Visibility.Visible;
                           return;
                       }

                       KeyboardInfoText.Visibility = Visibility.Visible;
                       KeyboardErrorText.Visibility = Visibility.Collapsed;

                   }).DisposeWith(disposables);

                // Same swap for the file-upload area: the error shows and the info hides when the
                // flag is true, and the reverse when it is false.
                viewModel.WhenAnyValue(y => y.ShowFileUploadStatusText)
                   .Subscribe((show) =>
                   {
                       if (show)
                       {
                           FileUploadErrorText.Visibility = Visibility.Visible;
                           FileUploadInfoText.Visibility = Visibility.Collapsed;
                           return;
                       }

                       FileUploadErrorText.Visibility = Visibility.Collapsed;
                       FileUploadInfoText.Visibility = Visibility.Visible;

                   }).DisposeWith(disposables);



                // The on-screen keyboard and the size buttons appear together, and the file-upload
                // section takes their place when the tab is hidden.
                viewModel.WhenAnyValue(y => y.ShowOnScreenKeyboardTab)
                  .Subscribe((show) =>
                  {
                      if (show)
                      {
                          OnScreenKeyboard.Visibility = Visibility.Visible;
                          FileUploadSection.Visibility = Visibility.Collapsed;
                          SizeButtons.Visibility = Visibility.Visible;

                          return;
                      }

                      OnScreenKeyboard.Visibility = Visibility.Collapsed;
                      FileUploadSection.Visibility = Visibility.Visible;
                      SizeButtons.Visibility = Visibility.Collapsed;

                  }).DisposeWith(disposables);
            }
        }

        /// <summary>
        /// Undoes Loaded: it disposes all subscriptions, detaches the PlacementTarget handlers and
        /// drops the cached view model, so the next Loaded binds again.
        /// </summary>
        private void FloatingReactivKeyboardView_Unloaded(object sender, RoutedEventArgs e)
        {
            disposables.Dispose();

            // PlacementTarget is dereferenced without a check, so it must still be set when the
            // view unloads.
            this.PlacementTarget.PreviewMouseMove -= PlacementTarget_PreviewMouseMove;
            this.PlacementTarget.PreviewMouseUp -= PlacementTarget_PreviewMouseUp;
            viewModel = null;
        }

        /// <summary>
        /// Recreates the disposable set if Unloaded disposed it, binds the view model, applies the
        /// stored size, then attaches the drag handlers to PlacementTarget.
        /// </summary>
        private void FloatingTouchScreenKeyboard_Loaded(object sender, RoutedEventArgs e)
        {
            if (disposables == null || disposables.IsDisposed)
            {
                disposables = new CompositeDisposable();
            }

            InitFloataingKeyboard();

            if (viewModel != null)
            {
                // Captured only once, from the height set in the constructor, so later scaled
                // heights never become the base.
                if(DEFAULT_HEIGHT <= 0)
                {
                    DEFAULT_HEIGHT = Viewbox.Height;
                }

                // For example, a base of 450 with a multiplier of 0.8 gives 360.
                Viewbox.Height = DEFAULT_HEIGHT * viewModel.KeyboardSizeMult;

                // Keeps the size radio buttons in step with the multiplier: any value below 1
                // checks SizeBtn1, and anything else checks SizeBtn2.
                if (viewModel.KeyboardSizeMult < 1)
                {
                    SizeBtn1.IsChecked = true;
                }
                else
                {
                    SizeBtn2.IsChecked = true;
                }

            }

            // Move and up are handled on PlacementTarget rather than on the handle, so a drag is
            // still tracked when the pointer leaves the handle. PlacementTarget must be set by the
            // time the view loads.
            this.PlacementTarget.PreviewMouseMove += PlacementTarget_PreviewMouseMove;
            this.PlacementTarget.PreviewMouseUp += PlacementTarget_PreviewMouseUp;
        }

        public bool AreAnimationsEnabled
        {
            get { return (bool)GetValue(AreAnimationsEnabledProperty); }
            set { SetValue(AreAnimationsEnabledProperty, value); }
        }

        public bool IsAllowedToFade
        {
            get { return (bool)GetValue(IsAllowedToFadeProperty); }
            set { SetValue(IsAllowedToFadeProperty, value); }
        }

        public bool IsDragging
        {
            get { return (bool)GetValue(IsDraggingProperty); }
            private set { SetValue(IsDraggingProperty, value); }
        }

        public bool IsDragHelperAllowedToHide
        {
            get { return (bool)GetValue(IsDragHelperAllowedToHideProperty); }
            set { SetValue(IsDragHelperAllowedToHideProperty, value); }
        }

        public bool IsKeyboardShown
        {
            get { return (bool)GetValue(IsKeyboardShownProperty); }
            private set { SetValue(IsKeyboardShownProperty, value); }
        }

        public double MaximumKeyboardOpacity
        {
            get { return (double)GetValue(MaximumKeyboardOpacityProperty); }
            set { SetValue(MaximumKeyboardOpacityProperty, value); }
        }

        public double MinimumKeyboardOpacity
        {
            get { return (double)GetValue(MinimumKeyboardOpacityProperty); }
            set { SetValue(MinimumKeyboardOpacityProperty, value); }
        }

        public double KeyboardHideDelay
        {
            get { return (double)GetValue(KeyboardHideDelayProperty); }
            set { SetValue(KeyboardHideDelayProperty, value); }
        }

        public double KeyboardHideAnimationDuration
        {
            get { return (double)GetValue(KeyboardHideAnimationDurationProperty); }
            set { SetValue(KeyboardHideAnimationDurationProperty, value); }
        }

        public double KeyboardShowAnimationDuration
        {
            get { return (double)GetValue(KeyboardShowAnimationDurationProperty); }
            set { SetValue(KeyboardShowAnimationDurationProperty, value); }
        }

        public double DeadZone
        {
            get { return (double)GetValue(DeadZoneProperty); }
            set { SetValue(DeadZoneProperty, value); }
        }

        /// <summary>
        /// IsKeyboardShown is set before the base Popup opens. When the on-screen tab is hidden,
        /// the viewbox returns to the base height, so the info and upload layout ignores the size
        /// multiplier.
        /// </summary>
        protected override void OnOpened(EventArgs e)
        {
            IsKeyboardShown = true;
            base.OnOpened(e);

            if(!viewModel.ShowOnScreenKeyboardTab)
            {
                Viewbox.Height = DEFAULT_HEIGHT;
            }
        }

        /// <summary>
        /// Clears IsKeyboardShown before the base Popup runs its close handling.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            IsKeyboardShown = false;
            base.OnClosed(e);
        }

        /// <summary>
        /// Handles two things: if the sender is a size radio button, it applies the small or large
        /// multiplier from the base height, and it always starts drag tracking when a
        /// PlacementTarget exists.
        /// </summary>
        protected void DragHandle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var selectedBtn = sender as RadioButton;
            // This local shadows the cached field and reads DataContext directly, so size changes
            // work even if the field has been cleared.
            var viewModel = this.DataContext as FloatingKeyboardViewModel;
            var placementTarget = this.PlacementTarget;

            if (selectedBtn != null && viewModel != null)
            {
                selectedBtn.IsChecked = true;

                // Any radio button other than SizeBtn1 is treated as the large size.
                if (selectedBtn == SizeBtn1)
                {
                    viewModel.KeyboardSizeMult = FloatingKeyboardViewModel.SmallSizeMult;
                    Viewbox.Height = DEFAULT_HEIGHT * viewModel.KeyboardSizeMult;
                }
                else
                {
                    viewModel.KeyboardSizeMult = FloatingKeyboardViewModel.LargeSizeMult;
                    Viewbox.Height = DEFAULT_HEIGHT * viewModel.KeyboardSizeMult;
                }
            }

            if (placementTarget != null)
            {
                mouseDown = true;
                // Only the start point and offsets are recorded here. Dragging itself begins in
                // the move handler once the pointer passes DeadZone.
                _mouseDownPosition = e.GetPosition(this.PlacementTarget);
                _mouseDownOffset = new Point(this.HorizontalOffset, this.VerticalOffset);
                DragHandle.CaptureMouse();
            }
        }

        public void PlacementTarget_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (mouseDown)
            {
                // Total pointer movement since mouse-down, in PlacementTarget coordinates.
                var diff = (e.GetPosition(this.PlacementTarget) - _mouseDownPosition);

                //// Start dragging
                if (!IsDragging && diff.Length > DeadZone)
                {
                    IsDragging = true;
                    IsDragHelperAllowedToHide = true;
                    // Fading is turned off for the drag, and the previous value is kept so
                    // mouse-up can restore it.
                    _isAllowedToFadeValueBeforeDrag = IsAllowedToFade;
                    IsAllowedToFade = false;
                    DragHandle.CaptureMouse();
                }

                //// Move popup
                if (IsDragging)
                {
                    // The new offset is the starting offset plus the total delta. For example, a
                    // start of (10,20) and a delta of (30,-5) gives (40,15).
                    var left = _mouseDownOffset.X + diff.X;
                    var top = _mouseDownOffset.Y + diff.Y;

                    //Restrain Horizontal
                    if (left > maxRight)
                    {
                        left = maxRight;
                    }

                    if (left < maxLeft)
                    {
                        left = maxLeft;
                    }

                    //Restrain Vertical
                    if (top > maxBottom)
                    {
                        top = maxBottom;
                    }

                    if (top < maxTop)
                    {
                        top = maxTop;
                    }

                    this.HorizontalOffset = left;
                    this.VerticalOffset = top;
                }
            }
        }

        /// <summary>
        /// Ends any press begun on the drag handle: releases capture, restores the fade setting if
        /// a drag really started, and resets both drag flags.
        /// </summary>
        private void PlacementTarget_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (mouseDown)
            {
                DragHandle.ReleaseMouseCapture();
                // A press that never passed the dead zone did not change IsAllowedToFade, so there
                // is nothing to restore in that case.
                if (IsDragging)
                {
                    IsAllowedToFade = _isAllowedToFadeValueBeforeDrag;
                }
                IsDragging = false;
                mouseDown = false;
            }
        }

        private void DragHandle_PreviewMouseMove(object sender, MouseEventArgs e)
        {
        }

        private void DragHandle_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnScreenKeyboard_PreviewMouseDown(object sender, MouseButtonEventArgs e) { }
        private void Button_Click(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Captures the mouse on whatever element raised the event. The cast result is used without
        /// a null check, so the sender must be a FrameworkElement.
        /// </summary>
        private void Button_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement).CaptureMouse();
        }

        private void OnScreenKeyboard_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Dims the tab header that is not selected to half opacity. It returns early while
        /// RemoteKeyboard is not yet assigned, since both named elements are used below.
        /// </summary>
        private void MetroAnimatedSingleRowTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RemoteKeyboard == null) return;

            // When the remote tab is not selected, the on-screen tab is assumed to be the selected
            // one and shown at full opacity.
            if (!RemoteKeyboard.IsSelected)
            {
               RemoteKeyboard.Opacity = 0.5;
               OnScreenKeyboard.Opacity = 1;
            }
            else
            {
               RemoteKeyboard.Opacity = 1;
               OnScreenKeyboard.Opacity = 0.5;
            }

         
        }

        /// <summary>
        /// Closes the popup first, then, if a view model is bound, asks the shell content view
        /// model from the Splat locator to hide the on-screen keyboard.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.IsOpen = false;
            if (viewModel != null)
            {
                Splat.Locator.Current.GetService<IShellContentViewModel>().HideOnScreenKeyboard();
            }
        }

    }
}
