/*
 * Shows a modal dialog for entering a workspace and saves the user's "show on start" choice for
 * the current app when the dialog closes. The constructor sizes the window from the app window's
 * resolution and scale. Loaded hooks up touch input, the on-screen keyboard and DPI rescaling.
 * Show runs on the UI thread and wires the view model's Completed event and a Closing handler, so
 * that every close goes through FinalizeClose. For some products or settings, Show also places the
 * window bottom-centred on the owner's screen.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Fennedor.Controls;
using Fennedor.Core;
using Fennedor.Events;
using Fennedor.Helpers;
using Fennedor.Interfaces;
using Fennedor.Reactiv;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Splat;
using Screen = Fennedor.Helpers.Screen;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
    public partial class EnterWorkspaceDialog : Window, IEnterWorkspaceDialog
    {
        /// <summary>
        /// Gate checked by the Closing handler: while false, every close is cancelled. It becomes
        /// true on Completed, or after the delayed close path runs.
        /// </summary>
        bool allowClose = false;
        public EnterWorkspaceDialog()
        {
            this.InitializeComponent();

            // Scales against a 1920x1080 reference and takes the smaller ratio so the aspect is
            // kept. At 3840x2160 both ratios are 2, so with RootAppWindowScale 2 a 600-wide design
            // stays 600/2*2 = 600.
            var sRatioW = Screen.RootAppWindowResolution.Width / 1920;
            var sRatioH = Screen.RootAppWindowResolution.Height / 1080;
            var sRatio = Math.Min(sRatioW, sRatioH);
            this.Width = this.Width / Screen.RootAppWindowScale * sRatio;
            this.Height = this.Height / Screen.RootAppWindowScale * sRatio;

            this.Loaded += EnterWorkspaceDialog_Loaded;

            this.StateChanged += EnterWorkspaceDialog_StateChanged;
            this.Closed += EnterWorkspaceDialog_Closed;
        }

        /// <summary>
        /// Minimizing this dialog also minimizes the application's main window. Nothing happens
        /// when there is no current application or no main window.
        /// </summary>
        private void EnterWorkspaceDialog_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                Application current = Application.Current;
                if (current == null)
                {
                    return;
                }
                Window mainWindow = current.MainWindow;
                if (mainWindow == null)
                {
                    return;
                }
                MetroWindowHelper.SetWindowState(mainWindow, MetroWindowState.Minimized);
            }
        }

        /// <summary>
        /// Detaches the state handler and hands the on-screen keyboard back to its previous owner.
        /// Any exception from the keyboard service is ignored so the close still completes.
        /// </summary>
        private void EnterWorkspaceDialog_Closed(object sender, EventArgs e)
        {
            this.StateChanged -= this.EnterWorkspaceDialog_StateChanged;

            try
            {
                Locator.Current.GetService<OnScreenKeyboardService>()?.ResetOwner();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears both close flags, so a reused instance again blocks closing until the flow
        /// finishes. It then registers touch and keyboard ownership and rescales Root when the
        /// monitor's DPI differs.
        /// </summary>
        private void EnterWorkspaceDialog_Loaded(object sender, RoutedEventArgs e)
        {
            this.allowClose = false;
            this.isInClose = false;

            MouseTouchDevice.RegisterEvents(this);
            Locator.Current.GetService<OnScreenKeyboardService>().SetOwnerAndKeyboardView(this);

            // Scale Dialog when window is on a different monitor to the App
            var uiScaler = Locator.Current.GetService<IUIScaler>();
            Screen.RescaleAfterWinowsDPIChange(Root, uiScaler.UIScale);
        }

        /// <summary>
        /// Throws NullReferenceException if DataContext is not an EnterWorkspaceDialogViewModel.
        /// The task yields true once ShowDialog returns, and the view model is disposed at that
        /// point.
        /// </summary>
        public Task<bool> Show(Window owner, AppID appContext)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                this.allowClose = false;

                var viewModel = this.DataContext as EnterWorkspaceDialogViewModel ?? throw new NullReferenceException("EnterWorkspaceDialog DataContext was Null");

                viewModel.AppContext = appContext;
                EventHandler<Fennedor.Reactiv.ViewModels.Dialogs.WizardBase.CompleteEventArgs> authCompleteHandler = null;
                // Completion sets allowClose first, so the Close inside FinalizeClose passes the
                // Closing handler, which then unsubscribes itself.
                authCompleteHandler = (o, ev) =>
                {
                    this.allowClose = true;
                    this.FinalizeClose();
                };

                viewModel.Completed += authCompleteHandler;
                CancelEventHandler closingHandler = null;
                // The first close that is not allowed is cancelled. After 100 ms the handler
                // removes itself and closes through FinalizeClose, so a user-initiated close also
                // saves the setting. isInClose makes repeat close requests during that delay
                // return without scheduling a second finalize.
                closingHandler = async (s, e) =>
                {
                    if (this.allowClose)
                    {
                        this.Closing -= closingHandler;
                        return;
                    }

                    e.Cancel = true;
                    if (this.isInClose)
                    {
                        return;
                    }

                    this.isInClose = true;
                    await Task.Delay(100);
                    this.Closing -= closingHandler;
                    this.allowClose = true;
                    FinalizeClose();
                    this.isInClose = false;
                };

                this.Closing += closingHandler;

                this.Owner = owner;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                var settings = Locator.Current.GetService<PlayerSettings>();
                // Custom placement applies to the Home SKU, or when the setting flag is set. A
                // missing settings object or flag counts as false.
                if (AppInfo.Instance.ProductSku == Reactiv.Enums.ProductSku.Home ||
                    (settings?.WallStyleDialogPlacement?.EnterWorkspaceInfoDialog
                        ?? false))
                {
                    try
                    {
                        Screen screen = Screen.FromWindow(owner);
                        if (screen != null)
                        {
                            // A scale of zero or below is treated as 1 to avoid dividing by it.
                            // The working area is converted from pixels to DIPs: 3840x2160 at
                            // scale 2 becomes 1920x1080.
                            double scaleX = screen.DpiScale.X;
                            double scaleY = screen.DpiScale.Y;
                            if (scaleX <= 0) scaleX = 1;
                            if (scaleY <= 0) scaleY = 1;

                            var wa = screen.WorkingArea;
                            double waLeft = wa.Left / scaleX;
                            double waTop = wa.Top / scaleY;
                            double waWidth = wa.Width / scaleX;
                            double waHeight = wa.Height / scaleY;

                            // This threshold tests the raw pixel height. The window is then shrunk
                            // uniformly to fit half the DIP height and the full width. Example:
                            // waHeight 1080 gives maxH 540, and Height 720 gives scale 0.75, so
                            // Width 800 becomes 600.
                            if (screen.WorkingArea.Height >= 2000)
                            {
                                double maxH = waHeight/2;
                                double scale = 1.0;

                                if (maxH > 0 && this.Height > maxH)
                                    scale = Math.Min(scale, maxH / this.Height);
                                if (waWidth > 0 && this.Width > waWidth)
                                    scale = Math.Min(scale, waWidth / this.Width);

                                if (scale < 1.0)
                                {
                                    this.Width = this.Width * scale;
                                    this.Height = this.Height * scale;
                                }
                            }

                            this.WindowStartupLocation = WindowStartupLocation.Manual;

                            // The window is centred horizontally and its bottom edge sits 30 DIPs
                            // above the working area's bottom, then both values are clamped inside
                            // the area. Example: waWidth 1920, Width 600 gives left 660; waHeight
                            // 1080, Height 540 gives top 510.
                            const double bottomMarginDip = 30.0;
                            double left = waLeft + (waWidth - this.Width) / 2.0;
                            double top = waTop + (waHeight - this.Height - bottomMarginDip);

                            double minLeft = waLeft;
                            double maxLeft = waLeft + waWidth - this.Width;
                            if (left < minLeft) left = minLeft;
                            if (left > maxLeft) left = maxLeft;

                            double minTop = waTop;
                            double maxTop = waTop + waHeight - this.Height;
                            if (top < minTop) top = minTop;
                            if (top > maxTop) top = maxTop;

                            this.Left = left;
                            this.Top = top;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Open and closed state is broadcast around the blocking ShowDialog call.
                MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(true));
                _ = this.ShowDialog();
                MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(false));

                viewModel.Dispose();
                return true;
            });
        }

        bool isInClose = false;

        /// <summary>
        /// Stores the inverse of ShowOnStart in the per-app "don't show again" setting. AppIDs
        /// other than these three store nothing. The window is closed in every case.
        /// </summary>
        private void FinalizeClose()
        {
            var viewModel = this.DataContext as EnterWorkspaceDialogViewModel;
            var settings = Locator.Current.GetService<PlayerSettings>();

            if (viewModel != null)
                switch (viewModel.AppContext)
                {
                    case AppID.Scribble:
                        settings.DontShowScreenShareDialogAgain_SCRIBBLE = !viewModel.ShowOnStart;
                        break;
                    case AppID.Stage:
                        settings.DontShowScreenShareDialogAgain_STAGE = !viewModel.ShowOnStart;
                        break;
                    case AppID.Pitch:
                        settings.DontShowScreenShareDialogAgain_PITCH = !viewModel.ShowOnStart;
                        break;
                }

            this.Close();
        }

        #region Video Loop Events
        private void MediaElement_OnMediaOpened(object sender, RoutedEventArgs e)
        {
            var me = (MediaElement)sender;
            if (me.NaturalDuration.HasTimeSpan)
                me.Position = me.NaturalDuration.TimeSpan.Add(TimeSpan.FromMilliseconds(-100)); // Clean Initial frames by making loop transition early by about 100ms.
        }

        /// <summary>
        /// Rewinding to zero and playing again turns the clip into a continuous loop.
        /// </summary>
        private void MediaElement_OnMediaEnded(object sender, RoutedEventArgs e)
        {
            var me = (MediaElement)sender;
            me.Position = TimeSpan.Zero;
            me.Play();
        }

        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            return;
        }
        #endregion

    }
}
