/*
 * Provides a modal wizard window that resizes itself from the root app window's resolution and
 * scale. It registers with the on-screen keyboard service on Loaded and releases it on Closed.
 * Show runs on the UI thread, wires the view model's Completed event to an unprompted close, and
 * adds a Closing handler that cancels any other close until the user confirms discarding changes.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Fennedor.Helpers;
using Fennedor.Services;
using Fennedor.Interfaces;
using Fennedor.Extensions;
using Fennedor.Events;
using Fennedor.Core;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.ViewModels.Dialogs.WizardBase;

namespace Fennedor.Reactiv.Controls.Views.Dialogs;

/// <summary>
/// Interaction logic for WindowDialog.xaml
/// </summary>
public partial class WindowDialog : Window
{
    /// <summary>
    /// When true, the Closing handler lets the close proceed. It is set by Completed or by a Yes
    /// answer, and reset on Loaded and at the start of each Show.
    /// </summary>
    private bool allowClose = false;

    /// <summary>
    /// True while the discard prompt is open, so repeated close attempts do not stack prompts.
    /// </summary>
    private bool isInClose = false;
    /// <summary>
    /// Kept in a field so only one delegate instance is built for this window.
    /// </summary>
    private EventHandler<Fennedor.Reactiv.ViewModels.Dialogs.WizardBase.CompleteEventArgs> outerCompletionHandler;

    public WindowDialog()
    {
        InitializeComponent();

        // ok, regular UserScaling is set relative to 1920 px out in the wild, but we opt to handle it differently here to
        // avoid making annoying massive changes to the screen share
        double RLscale = Screen.RootAppWindowResolution.Width / 1920;
        double UDscale = Screen.RootAppWindowResolution.Height / 1080;

        // The smaller axis ratio preserves the aspect ratio. For example, a 3840x2160 root gives 2
        // and 2, so the scale is 2.
        var scale = Math.Min(RLscale, UDscale);

        // Divides out the root window's own scale. A scale of 2 with RootAppWindowScale 2 leaves
        // the XAML size unchanged.
        this.Width *= scale / Screen.RootAppWindowScale;
        this.Height *= scale / Screen.RootAppWindowScale;

        this.Loaded += EnterWorkspaceDialog_Loaded;

        StateChanged += EnterWorkspaceDialog_StateChanged;

        Closed += EnterWorkspaceDialog_Closed;
    }

    private void EnterWorkspaceDialog_StateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            //Minimizing this dialog also minimizes the main application window.
            if (Application.Current?.MainWindow is { } window)
                window.SetWindowState(MetroWindowState.Minimized);
        }
    }

    private void EnterWorkspaceDialog_Closed(object sender, EventArgs e)
    {
        // The reset call is wrapped in try/catch so any exception from the keyboard service is
        // swallowed during close.
        this.StateChanged -= EnterWorkspaceDialog_StateChanged;
        try
        {
            Locator.Current.GetService<OnScreenKeyboardService>()?.ResetOwner(false);
        }
        catch
        {
            // Do nothing
        }
    }

    private void EnterWorkspaceDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // Clears both flags so a reloaded window starts in the prompting state.
        this.allowClose = false;

        this.isInClose = false;

        MouseTouchDevice.RegisterEvents(this);
        var keyboardService = Locator.Current.GetService<OnScreenKeyboardService>();
        // Makes this window the on-screen keyboard's owner; Closed resets the owner.
        keyboardService.SetOwnerAndKeyboardView(this);

        var scaler = Locator.Current.GetService<IUIScaler>();
        // Rescales Root with the current UI scale and fixed reference width and height.
        Screen.RescaleAfterWinowsDPIChange(this.Root, scaler.UIScale, 2953.846153846154, 1661.5384615384614);
    }

    public Task<bool> Show(Window owner, AppID appContext)
    {
        // ShowDialog blocks inside this lambda until the window closes, so the task completes
        // after closing and always yields true.
        return UIThreadHelper.RunAsync<bool>(async () => {
            this.allowClose = false;

            // Throws unless DataContext is already an EnterWorkspaceDialogViewModel.
            if (this.DataContext is not EnterWorkspaceDialogViewModel vm)
                throw new NullReferenceException("EnterWorkspaceDialog DataContext was Null");

            // Created once per instance and hooked to the view model's Completed; closes without the
            // discard prompt.
            if (this.outerCompletionHandler == null)
                this.outerCompletionHandler = new EventHandler<Fennedor.Reactiv.ViewModels.Dialogs.WizardBase.CompleteEventArgs>((o, ev) => { this.allowClose = true; this.Close(); });
            vm.Completed += this.outerCompletionHandler;

            // Declared as null first so the lambda can refer to itself when unsubscribing.
            CancelEventHandler closingHandler = null;
            closingHandler = async (s, e) =>
            {
                if (this.allowClose)
                {
                    // Go ahead and close
                    this.Closing -= closingHandler;

                    return;
                }
                
                // Must be set before the first await. The async handler returns to WPF at that
                // point, and WPF reads Cancel then.
                e.Cancel = true;

                // Prompt for confirmation
                bool promptAnswer = false;

                if (!this.isInClose)
                {
                    this.isInClose = true;
                    promptAnswer = await Locator.Current.GetService<IStandardMessageBoxService>()
                        .ShowMessageBoxAsync(
                            LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                            LocalizationProviderHelper.GetLocalizedValue<string>("DiscardChanges"),
                            StandardMessageBoxButton.YesNo,
                            isModal: true) == StandardMessageBoxResult.Yes;

                    // On No, the window stays open and isInClose is cleared so a later close can
                    // prompt again.
                    if (promptAnswer)
                    {
                        // Unsubscribing and setting allowClose before Close lets the re-entrant
                        // close pass straight through.
                        this.Closing -= closingHandler;
                        this.allowClose = true;
                        this.Close();
                    }
                    this.isInClose = false;
                }
            };

            this.Closing += closingHandler;

            this.Owner = owner; // Must set owner so it will be centered where owner is

            // The open and closed messages bracket the modal lifetime, because ShowDialog does not
            // return until the window closes.
            MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(true));
            this.ShowDialog();
            MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(false));

            return true;
        });
    }
}
