/*
 * Lets the user assign connected displays to a primary slot and to cast slots (top, top-left,
 * top-right, left and right), show an identifying window on each display, and apply the chosen
 * layout. The constructor binds the view model to DataContext, sets the layout's width range,
 * fades the view in, and may lock the top-left and top-right pickers depending on licensing. On
 * each activation it scales the label fonts, puts a prompt into a slot's combo box whenever that
 * slot's display becomes null, and sends the view model's ApplyCommand to HandleApplyButton.
 * Applying moves the main window to the primary screen first, waits, then updates each cast
 * screen, saves, and publishes CastScreenChangesAppliedEvent.
 */
using ReactiveUI;
using Splat;
using System;
using System.Reactive.Linq;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Views;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using System.Reactive.Disposables;
using WPFLocalizeExtension.Engine;


namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for DisplaySettingsView.xaml
    /// </summary>
    public partial class DisplaySettingsView : UserControl, IViewFor<DisplaySettingsViewModel>, IEnableLogger, IDisposable
    {
        /// <summary>
        /// Keeps Dispose idempotent, so the composite below is disposed at most once.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Holds the subscriptions made in the constructor, including the WhenActivated
        /// registration itself. They are released only by Dispose(true), not by deactivation.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();

        public DisplaySettingsView()
        {
            InitializeComponent();

            // Keeps DataContext equal to ViewModel. The XAML bindings and the DataContext casts in
            // IdentifyClick and HandleApplyButton therefore all see the same model.
            this.WhenAnyValue(x => x.ViewModel)   
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            
            // The width range scales with UIScaleFactor. For example, a factor of 1.5 gives a
            // minimum of 642 and a maximum of 1284.
            Viewbox.MinWidth = 428 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 856 * playerSettings.UIScaleFactor;

            // Any opacity animator on mainGrid is released first, then opacity is set to 0 and
            // animated to 1 over SETTINGS_FADE_TIME.
            UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
            mainGrid.Opacity = 0;
            UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);

            var licensingService = Locator.Current.GetService<LicensingService>();
            // All four conditions must hold: the service is registered, CanRunSuite is false, the
            // build is a wall SKU, and multi-monitor is on. The two top-corner pickers are then
            // disabled and show the localized DisabledInFreemium text.
            if(licensingService != null && !licensingService.CanRunSuite && AppInfo.Instance.IsWallSku && AppInfo.Instance.UseMultiMon) 
            {
                TopLeftDisplayComboBox.IsEnabled = false;
                TopRightDisplayComboBox.IsEnabled = false;

                TopLeftDisplayComboBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("DisabledInFreemium");
                TopRightDisplayComboBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("DisabledInFreemium");
            }

            // Subscriptions added to d end when the view deactivates, so repeated activations do
            // not stack duplicate handlers.
            this.WhenActivated(d =>
            {
                // Font sizes are computed from the current ActualWidth of PrimaryDisplayBorder and
                // the label texts at this moment.
                SetTextSizes();

                    // WhenAnyValue emits the current value on subscribe and again on every change.
                    // Only a null display writes the SelectDisplay prompt; a chosen display leaves
                    // the text to the combo box's binding.
                    ViewModel.WhenAnyValue(x => x.Primary.Display)
                    .Subscribe(x =>
                    {
                        if(x == null)
                        {
                            this.PrimaryDisplayComboBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("SelectDisplay");
                        }
                    })
                    .DisposeWith(d);

                    ViewModel.WhenAnyValue(x => x.CastTop.Display)
                    .Subscribe(x =>
                    {
                        if(x == null)
                        {
                            this.TopDisplayComboBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("SelectDisplay");
                        }
                    })
                    .DisposeWith(d);

                    ViewModel.WhenAnyValue(x => x.CastTopLeft.Display)
                    .Subscribe(x =>
                    {
                        // The IsEnabled check stops the prompt from overwriting the disabled text
                        // the constructor set for a locked picker.
                        if(x == null && this.TopLeftDisplayComboBox.IsEnabled)
                        {
                            this.TopLeftDisplayComboBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("SelectDisplay");
                        }
                    })
                    .DisposeWith(d);

                    ViewModel.WhenAnyValue(x => x.CastTopRight.Display)
                    .Subscribe(x =>
                    {
                        if(x == null && this.TopRightDisplayComboBox.IsEnabled)
                        {
                            this.TopRightDisplayComboBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("SelectDisplay");
                        }
                    })
                    .DisposeWith(d);

                    ViewModel.WhenAnyValue(x => x.CastLeft.Display)
                    .Subscribe(x =>
                    {
                        if(x == null)
                        {
                            this.LeftDisplayComboBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("SelectDisplay");
                        }
                    })
                    .DisposeWith(d);

                    ViewModel.WhenAnyValue(x => x.CastRight.Display)
                    .Subscribe(x =>
                    {
                        if(x == null)
                        {
                            this.RightDisplayComboBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("SelectDisplay");
                        }
                    })
                    .DisposeWith(d);

                    // Wire up Apply button click handling via the view model command
                    ViewModel.ApplyCommand
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(async _ =>
                        {
                            // ObserveOn above puts this on the UI thread, which HandleApplyButton
                            // needs because it reads DataContext and shows windows.
                            await HandleApplyButton();
                        })
                        .DisposeWith(d);

                    Disposable.Create(() => { }).DisposeWith(d);
                }).DisposeWith(disposables);
        }

        /// <summary>
        /// Backed by a dependency property so it can be set from XAML and observed through
        /// WhenAnyValue.
        /// </summary>
        public DisplaySettingsViewModel ViewModel
        {
            get { return (DisplaySettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // Any object that is not a DisplaySettingsViewModel is stored as null.
            set { ViewModel = value as DisplaySettingsViewModel; }
        }
        
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(DisplaySettingsViewModel), typeof(DisplaySettingsView));
        
        /// <summary>
        /// Opens one IdentifyView per connected display, maximized over that display's working
        /// area. The Identify button is disabled while they are open, and each window's Closed
        /// handler re-enables it, so the first window closed turns it back on.
        /// </summary>
        void IdentifyClick(object sender, RoutedEventArgs e)
        {
            var model = this.DataContext as DisplaySettingsViewModel;

            this.IdentifyBtn.IsEnabled = false;

            if (model != null)
            {
                foreach (var display in model.ConnectedDisplays)
                {
                    // The manufacturer label is normalized to three upper-case characters. For
                    // example, "abcdef" becomes "ABC", "ab" becomes "AB " with a trailing space,
                    // and null becomes three spaces.
                    string manufacturersText = (display.ManufacturerLabelShort ?? string.Empty).Length >= 3
                        ? (display.ManufacturerLabelShort ?? string.Empty).Substring(0, 3).ToUpperInvariant()
                        : (display.ManufacturerLabelShort ?? string.Empty).ToUpperInvariant().PadRight(3);

                    string identifierLine1 = $"{display.Id} - {manufacturersText}";
                    string identifierLine2 = display.UniqueCode ?? string.Empty;
                    // For example, Id 2 with code "X1" shows "2 - ABC" on one line and "X1" on the
                    // next. An empty or null code shows only the first line.
                    string identifierText = string.IsNullOrEmpty(identifierLine2)
                        ? identifierLine1
                        : identifierLine1 + Environment.NewLine + identifierLine2;

                    var ident = new IdentifyView(identifierText);
                    
                    EventHandler closedHandler = null;
                    // The handler removes itself before re-enabling the button, so it runs once
                    // per window.
                    closedHandler = (s, args) => {
                        ident.Closed -= closedHandler;
                        this.IdentifyBtn.IsEnabled = true;
                    };
                    ident.Closed += closedHandler;

                    // Manual startup location makes MoveWindow's position the one used. Opacity
                    // stays 0 from Show until after the move and maximize, then becomes 1.
                    ident.WindowStartupLocation = WindowStartupLocation.Manual;
                    ident.Opacity = 0; //flicker          
                    ident.Show();
                    WindowHelper.MoveWindow(ident, (int)display.WorkingArea.X, (int)display.WorkingArea.Y, (int)display.WorkingArea.Width, (int)display.WorkingArea.Height);
                    ident.WindowState = WindowState.Maximized;
                    ident.Opacity = 1;
                }
            }
        }

        /// <summary>
        /// Checks the primary selection first, then applies the screen assignments in order:
        /// primary, delay, cast screens, save, recenter, event.
        /// </summary>
        private async Task HandleApplyButton()
        {
            var model = this.DataContext as DisplaySettingsViewModel;

           if (model != null)
           { 
            
                // When display settings are enabled but no primary is chosen, the settings window
                // cannot be closed while the message box is open. Afterwards the display flagged
                // Primary is preselected, or null if none is flagged. Nothing is applied until
                // Apply is pressed again.
                if (model.EnableDisplaySettings && model.Primary.Display == null)
                {
                    var svc = Locator.Current.GetService<IStandardMessageBoxService>();

                    var settings = Locator.Current.GetService<SettingsViewModel>();

                    settings.SetWindowClosable(false);

                    await svc.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("InvalidPrimaryDisplay"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Exclamation, true);

                    settings.SetWindowClosable(true);

                    model.Primary.Display = model.ConnectedDisplays.FirstOrDefault(d => d.Primary == true);
 
                    return;
                }
  
                try
                {
                    // When EnableDisplaySettings is false, every id is null. The primary then
                    // falls back to the main window's screen, and each cast screen is updated with
                    // null.
                    int? priDisplay = model.EnableDisplaySettings ? model.Primary.Display?.Id : (int?)null;
                    int? castLeftDisplay = model.EnableDisplaySettings ? model.CastLeft?.Display?.Id : (int?)null;
                    int? castRightDisplay = model.EnableDisplaySettings ? model.CastRight?.Display?.Id :(int?)null;
                    int? castTopDisplay = model.EnableDisplaySettings ? model.CastTop?.Display?.Id : (int?)null;
                    int? castTopLeftDisplay = model.EnableDisplaySettings ? model.CastTopLeft?.Display?.Id : (int?)null;
                    int? castTopRightDisplay = model.EnableDisplaySettings ? model.CastTopRight?.Display?.Id : (int?)null;

                    var playerSettings = Locator.Current.GetService<PlayerSettings>();
                    var window = Locator.Current.GetService<IAppWindow>();
                    if (!priDisplay.HasValue)
                    {
                        // If the main window's screen cannot be found, priDisplay stays null and
                        // GetValueOrDefault passes 0.
                        priDisplay = Fennedor.Helpers.Screen.FromWindow(Application.Current.MainWindow)?.Id ?? null;
                    }
                    window.UpdatePrimaryScreen(priDisplay.GetValueOrDefault());

                    //at this time we really really make sure that everything is applied to the primary display and saved before we stretch out to other displays
                    await Task.Delay(1000);

                    // Cast screens are updated only after the primary update and the one-second
                    // wait.
                    window.UpdateCastScreen(castLeftDisplay, "CastLeft");
                    window.UpdateCastScreen(castRightDisplay, "CastRight");
                    window.UpdateCastScreen(castTopDisplay, "CastTop");

                    // The top-left and top-right slots are pushed to the window only on wall SKUs.
                    if (AppInfo.Instance.IsWallSku)
                    {
                        window.UpdateCastScreen(castTopLeftDisplay, "CastTopLeft");
                        window.UpdateCastScreen(castTopRightDisplay, "CastTopRight");
                    }

                    // Settings are saved only after every screen update above. The settings window
                    // is then recentered at 0.8 of its owner before listeners are notified.
                    model.SaveScreenSettings();

                    WindowHelper.CenterWindowOnOwner(Window.GetWindow(this), 0.8, 0.8);

                    MessageBus.Current.SendMessage(new CastScreenChangesAppliedEvent());

                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Measures both label texts in bold at 12 points, allowing each 30% of the primary
        /// border's width. An oversized label shrinks in proportion; for example, a 400 border
        /// gives 120, and a 150-wide text gets 12 × 120 / 150 = 9.6.
        /// </summary>
        void SetTextSizes()
        {
            double availableCanvasWidth = PrimaryDisplayBorder.ActualWidth * .3;

            Typeface rightDisplayTypeFace = new Typeface(RightDisplayText.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            FormattedText rightDisplayFormattedText = new FormattedText(RightDisplayText.Text, LocalizeDictionary.Instance.Culture, FlowDirection.LeftToRight, rightDisplayTypeFace, 12, Brushes.Black, new NumberSubstitution(), 1);

            double rightTextWidth = rightDisplayFormattedText.Width;

            Typeface primaryDisplayTypeFace = new Typeface(PrimaryDisplayText.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            FormattedText primaryDisplayFormattedText = new FormattedText(PrimaryDisplayText.Text, LocalizeDictionary.Instance.Culture, FlowDirection.LeftToRight, primaryDisplayTypeFace, 12, Brushes.Black, new NumberSubstitution(), 1);

            double primaryTextWidth = primaryDisplayFormattedText.Width;

            if (rightTextWidth > availableCanvasWidth)
            {
                // All side and top labels share the scale derived from RightDisplayText's width.
                // The primary label is scaled separately below, and labels that fit keep their
                // XAML size.
                LeftDisplayText.FontSize = 12 * availableCanvasWidth / rightTextWidth;

                TopDisplayText.FontSize = 12 * availableCanvasWidth / rightTextWidth;
                TopLeftDisplayText.FontSize = 12 * availableCanvasWidth / rightTextWidth;
                TopRightDisplayText.FontSize = 12 * availableCanvasWidth / rightTextWidth;

                RightDisplayText.FontSize = 12 * availableCanvasWidth / rightTextWidth;
            }

            if (primaryTextWidth > availableCanvasWidth)
            {
                PrimaryDisplayText.FontSize = 12 * availableCanvasWidth / primaryTextWidth;
            }
        }

        /// <summary>
        /// When disposing is false (the finalizer path), the composite is left alone and only the
        /// flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposed = true;
            }
        }

        ~DisplaySettingsView() { Dispose(false); }

        public void Dispose()
        {
            // Cleanup
            Dispose(true);
            // Finalization is no longer needed once Dispose(true) has run.
            GC.SuppressFinalize(this);
        }
    }
}
