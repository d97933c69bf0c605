/*
 * Shows a modal wizard for creating or editing a workspace and returns the data the wizard
 * collected as a task. EditWorkspace runs on the UI thread through UIThreadHelper.RunAsync. It
 * initializes the AddEditWorkspaceWizardViewModel held in DataContext, hooks the view model's
 * Completed event and the window's Closing event, and places the window near the element that
 * triggered it before blocking in ShowDialog. The allowClose and isInClose fields are shared by
 * these handlers and decide whether a close goes through, is cancelled silently, or first asks the
 * user to confirm discarding changes. The other two public methods call EditWorkspace with preset
 * arguments.
 */
#region

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Controls;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Interfaces;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace;
using static Fennedor.Reactiv.ViewModels.MainMenuViewModel;
using Fennedor.Services;
using ReactiveUI;
using Splat;
using WindowState = System.Windows.WindowState;
using Fennedor.Reactiv.ViewModels.Dialogs.WizardBase;
#endregion

namespace Fennedor.Reactiv.Controls.Views.Dialogs.AddEditWorkspace
{
    public partial class AddEditWorkspaceDialog : Window,
        Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace.IAddEditWorkspaceService
    {
        #region Fields

        /// <summary>
        /// Set true only when the wizard completes or the user confirms discarding; while it is
        /// false the Closing handler cancels every close.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// True while the discard confirmation is awaited, so repeated close attempts in that time
        /// are cancelled without opening a second prompt.
        /// </summary>
        private bool   isInClose;

        #endregion Fields







        #region Constructor

        public AddEditWorkspaceDialog()
        {
            InitializeComponent();

            // Ratios of the root app window resolution to a 1920x1080 reference; Math.Min picks
            // the smaller so the dialog fits both axes, e.g. 3840x2160 gives 2 for both.
            var wRatio = Screen.RootAppWindowResolution.Width / 1920;
            var hRatio = Screen.RootAppWindowResolution.Height / 1080;
            double smallerRatio = Math.Min(wRatio, hRatio);

            // The declared size is divided by the app window scale and then multiplied by the
            // ratio; with scale 1.5 and ratio 2, a 900-wide layout becomes 1200.
            Width = (Width / Screen.RootAppWindowScale) * smallerRatio;
            Height = (Height / Screen.RootAppWindowScale) * smallerRatio;

            Loaded += AddEditWorkspaceDialog_Loaded;

            this.StateChanged += AddEditWorkspaceDialog_StateChanged;
            this.Closed += AddEditWorkspaceDialog_Closed;
        }

        /// <summary>
        /// Returns without effect when there is no current Application or main window.
        /// </summary>
        private void AddEditWorkspaceDialog_StateChanged(object sender, EventArgs e)
        {
            // On minimize, minimize the main window too
            if (WindowState == WindowState.Minimized)
            {
                Window parentWindow = Application.Current?.MainWindow;               

                if (parentWindow == null)
                {
                    return;
                }

                parentWindow.SetWindowState(MetroWindowState.Minimized);
            }
        }

        /// <summary>
        /// Releases the keyboard owner set in the Loaded handler; exceptions are swallowed so
        /// closing the window cannot fail here.
        /// </summary>
        private void AddEditWorkspaceDialog_Closed(object sender, EventArgs e)
        {
            StateChanged -= AddEditWorkspaceDialog_StateChanged;

            try
            {
                Locator.Current.GetService<OnScreenKeyboardService>()?.ResetOwner();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Both close flags are reset on every load, so a reused window starts out refusing
        /// unconfirmed closes.
        /// </summary>
        private void AddEditWorkspaceDialog_Loaded(object sender, RoutedEventArgs e)
        {
            this.allowClose = false;
            this.isInClose = false;

            // Enable Touch Events for the Window (and its children).
            MouseTouchDevice.RegisterEvents(this);
            // This call has no null check, so OnScreenKeyboardService must be registered with the
            // Splat locator before the window loads.
            Locator.Current.GetService<OnScreenKeyboardService>().SetOwnerAndKeyboardView(owner: this);           

            var uiScaler = Locator.Current.GetService<IUIScaler>();
            Screen.RescaleAfterWinowsDPIChange(Root, uiScaler.UIScale);
        }

        #endregion Constructor

        #region Other Methods        

        ///--------------------------------------------------------------------------------------------------  
        public Task<AddEditServiceData> EditWorkspace(Window owner, AppID appContext, string workspacePath, string description,
            string folderImagePath, string backgroundImagePath, WorkspaceEditMode editMode = WorkspaceEditMode.NewWorkspace, string title = null)
        {
            // The returned task completes only after the dialog has closed and the view model's
            // output has been collected.
            return UIThreadHelper.RunAsync(async () =>
            {
                allowClose = false;

                // DataContext must already hold the wizard view model; otherwise the exception is
                // thrown before any handler is attached or the window is shown.
                var vm = this.DataContext as AddEditWorkspaceWizardViewModel;

                if (vm == null)
                {
                    throw new NullReferenceException($"AddEditWorkspaceDialog DataContext was Null");
                }

                vm.Init(appContext, editMode, workspacePath, description, folderImagePath, backgroundImagePath, title);

                // Declared as null first so the lambda can unsubscribe itself; setting allowClose
                // before Close lets the Closing handler pass the close through.
                EventHandler<CompleteEventArgs> handler = null;

                handler = (o, ev) =>
                {
                    vm.Completed -= handler;
                    allowClose = true;
                    this.Close();
                };

                vm.Completed += handler;

                //----------------------------------------------------
                // Hook closing to prompt when it's actually a "cancel"
                //----------------------------------------------------
                CancelEventHandler closingHandler = null;

                closingHandler = async (s, e) =>
                {
                    // With BlockAppClosing set, the handler neither cancels nor prompts, so the
                    // close proceeds and the handler stays attached.
                    if (PopupDialog.BlockAppClosing)
                    {
                        return;
                    }

                    if (allowClose)
                    {
                        this.Closing -= closingHandler;
                        return;
                    }

                    // Cancel must be set before the first await, because the async lambda returns
                    // to the caller at that await and the window reads e.Cancel at that point.
                    e.Cancel = true;

                    if (this.isInClose)
                    {
                        return;
                    }

                    this.isInClose = true;

                    // On Yes the handler detaches, marks the wizard as not completed and calls
                    // Close again, which now passes; any other answer leaves the window open.
                    if (await Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>().ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                        LocalizationProviderHelper.GetLocalizedValue<string>("DiscardChanges"),
                        Fennedor.Services.StandardMessageBoxButton.YesNo, true) == StandardMessageBoxResult.Yes)
                    {
                        this.Closing -= closingHandler;
                        vm.SetWizardNotCompleted();

                        allowClose = true;
                        this.Close();
                    }

                    // Cleared after either answer, so a later close attempt prompts again.
                    this.isInClose = false;
                };

                this.Closing += closingHandler;

                this.Owner = owner;

                // Place the wizard next to the element that triggered it.
                try
                {
                    // Placement source, in order: a trigger rectangle recorded within 10 seconds,
                    // the last trigger element's screen bounds, then the mouse position as a 1x1
                    // rectangle; any exception leaves the default startup location.
                    UiPlacement.EnsureHooked();

                    Rect triggerRectPx = Rect.Empty;

                    if (UiPlacement.TryGetLastTriggerRectScreen(TimeSpan.FromSeconds(10), out _, out var triggerRectScreenPx))
                    {
                        triggerRectPx = triggerRectScreenPx;
                    }
                    else if (UiPlacement.TryGetLastTrigger(TimeSpan.FromSeconds(10), out var triggerElement) && triggerElement != null)
                    {
                        try
                        {
                            _ = System.Windows.Window.GetWindow(triggerElement);

                            var p0 = triggerElement.PointToScreen(new Point(0, 0));
                            var p1 = triggerElement.PointToScreen(new Point(triggerElement.ActualWidth, triggerElement.ActualHeight));
                            triggerRectPx = new Rect(p0, p1);
                        }
                        catch
                        {
                        }
                    }

                    if (triggerRectPx == Rect.Empty)
                    {
                        try
                        {
                            var pos = System.Windows.Forms.Control.MousePosition;
                            triggerRectPx = new Rect(pos.X, pos.Y, 1, 1);
                        }
                        catch
                        {
                        }
                    }

                    if (triggerRectPx != Rect.Empty)
                    {
                        // Positioning waits for ContentRendered because ActualWidth and
                        // ActualHeight are only known after rendering; the handler removes itself
                        // so it runs once.
                        EventHandler renderedHandler = null;

                        renderedHandler = (s, e) =>
                        {
                            this.ContentRendered -= renderedHandler;

                            if (this.ActualWidth <= 0 || this.ActualHeight <= 0)
                            {
                                return;
                            }

                            // Uses the screen holding the trigger, else the owner's screen; with
                            // no screen or an empty working area the position is left unchanged.
                            var targetScreen = Screen.FromRectangle(triggerRectPx) ?? (this.Owner != null ? Screen.FromWindow(this.Owner) : null);

                            var workingArea = targetScreen?.WorkingArea ?? Rect.Empty;
                            if (workingArea == Rect.Empty)
                            {
                                return;
                            }

                            // Working area and trigger rectangle are device pixels and are divided
                            // by the DPI scale to get window units; a non-positive scale counts as
                            // 1.
                            var dpiX = targetScreen != null ? targetScreen.DpiScale.X : 1.0;
                            var dpiY = targetScreen != null ? targetScreen.DpiScale.Y : 1.0;
                            if (dpiX <= 0) dpiX = 1.0;
                            if (dpiY <= 0) dpiY = 1.0;

                            var waLeft = workingArea.X / dpiX;
                            var waTop = workingArea.Y / dpiY;
                            var waRight = (workingArea.X + workingArea.Width) / dpiX;
                            var waBottom = (workingArea.Y + workingArea.Height) / dpiY;

                            var ew = this.ActualWidth;
                            var eh = this.ActualHeight;

                            // Align to the left edge of the trigger button
                            var left = (triggerRectPx.Left / dpiX);

                            // If it would cross the right edge, align to the right edge of the trigger instead
                            if (left + ew > waRight - 12)
                            {
                                // Example at scale 1: work area right 1920, width 800, trigger
                                // spanning 1500 to 1560; 1500 + 800 exceeds 1908, so left becomes
                                // 1560 - 800 = 760.
                                left = ((triggerRectPx.Right / dpiX) - ew);
                            }

                            // Keeps a 12-unit margin on both sides; the right clamp runs last, so
                            // it wins when the dialog is wider than the area minus margins.
                            if (left < waLeft + 12) left = waLeft + 12;
                            if (left + ew > waRight - 12) left = waRight - ew - 12;

                            // Keep aligned to the top of the trigger button
                            var top = (triggerRectPx.Top / dpiY);

                            // The bottom clamp runs before the top clamp, so the top margin wins
                            // when the dialog is taller than the area.
                            if (top + eh > waBottom - 12) top = waBottom - eh - 12;
                            if (top < waTop + 12) top = waTop + 12;

                            this.WindowStartupLocation = WindowStartupLocation.Manual;

                            this.Left = left;
                            this.Top = top;
                        };

                        this.ContentRendered += renderedHandler;
                    }
                }
                catch
                {
                }

                // The open-state message brackets ShowDialog, which blocks until the window
                // closes.
                MessageBus.Current.SendMessage(new Fennedor.Events.WindowDialogOpenStateEvent(true));
                this.ShowDialog();
                MessageBus.Current.SendMessage(new Fennedor.Events.WindowDialogOpenStateEvent(false));

                // WorkspaceData is read before the view model is disposed.
                await vm.CollectOutputData();
                var output = vm.WorkspaceData;
                vm.Dispose();
                return output;
            });
        }

        ///--------------------------------------------------------------------------------------------------  
        public Task<AddEditServiceData> CreateNewWorkspace(Window owner, AppID appContext)
        {
            // A new workspace starts with no path, description or images.
            return this.EditWorkspace(owner, appContext, null, null, null, null, WorkspaceEditMode.NewWorkspace);
        }

        ///--------------------------------------------------------------------------------------------------  
        public Task<AddEditServiceData> EditOrCreateWorkspaceFromExistingFolder(Window owner, AppID appContext, string folderPath, string description,
            WorkspaceEditMode edit = WorkspaceEditMode.NewWorkspaceFromFolder, string title = null)
        {
            // The folder path is passed as the workspace path, with no folder or background image.
            return this.EditWorkspace(owner, appContext, folderPath, description, null, null, edit, title);
        }

        #endregion Other Methods
    }
}
