/*
 * Modal window hosting the workspace wizard. ShowDialog sizes the window, announces opening and
 * closing on the MessageBus and keeps the final size in static fields for the next instance. On
 * Loaded the view model starts on the device or camera page and its Completed event is watched;
 * when it fires, the arguments are cached and the window closes. Closing then reports either those
 * cached arguments or an abort result through the window's own Completed event and disposes the
 * view model.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Automation;
using Fennedor.Core;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard;
using Fennedor.Events;
using Fennedor.Interfaces;
using ReactiveUI.Events;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels.Dialogs.WizardBase;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Fennedor.Reactiv.ViewModels.Dialogs;
using System.Reactive.Disposables;
using System.Windows.Interop;

namespace Fennedor.Reactiv.Views.Dialogs
{
    /// <summary>
    /// Interaction logic 
    /// </summary>
    public partial class PITCHEnterWorkspaceWizard : Window, IPitchWizard
    {
        /// <summary>
        /// Must be set before the window loads, because Loaded reads it to choose the starting
        /// page.
        /// </summary>
        public bool IsDeviceSelect { get; set; } = false;
        public Size OrigXAMLSize { get; private set; }

        /// <summary>
        /// Shared by every instance; NaN until a dialog has closed, and stored without the UI scale
        /// factor.
        /// </summary>
        private static double LAST_WIDTH = Double.NaN;
        private static double LAST_HEIGHT = Double.NaN;

        /// <summary>
        /// Explicit interface member that forwards to Window.Owner.
        /// </summary>
        Window IPitchWizard.Owner
        {
            get
            {
                return Owner;
            }
            set
            {
                Owner = value;
            }
        }


        #region Sizing

        /// <summary>
        /// Uses the last closed size if one is stored. Otherwise it takes the XAML size divided by
        /// RootAppWindowScale, times the smaller of the root resolution's ratios to 1920x1080. For
        /// example, 2560x1080 gives ratios 1.33 and 1.0, so the scale is 1.0. The result is
        /// multiplied by UIScale and clamped between 500x480 and the screen's working area in
        /// device-independent units.
        /// </summary>
        private Size GetInitialSize()
        {
            var tWindow = Owner ?? Application.Current.MainWindow;

            if (tWindow == null)
                return new Size(Width, Height);

            var screen = Screen.FromWindow(tWindow);

            if (screen == null)
                return new Size(Width, Height);

            var workingArea = screen.WorkingArea;
            var workingWidth = workingArea.Width / screen.DpiScale.X;
            var workingHeight = workingArea.Height / screen.DpiScale.Y;

            double retWidth;
            double retHeight;
            // Either value being set is enough to use the stored pair.
            if (!double.IsNaN(LAST_WIDTH) || !double.IsNaN(LAST_HEIGHT))
            {
                retWidth = LAST_WIDTH;
                retHeight = LAST_HEIGHT;
            }
            else
            {
                double xScale = Screen.RootAppWindowResolution.Width / 1920;
                double yScale = Screen.RootAppWindowResolution.Height / 1080;
                double scale = Math.Min(xScale, yScale);

                retWidth = ((Width / Screen.RootAppWindowScale) * scale);
                retHeight = ((Height / Screen.RootAppWindowScale) * scale);
            }

            var ps = Locator.Current.GetService<PlayerSettings>();
            retWidth *= ps.UIScale;
            retHeight *= ps.UIScale;

            // Max runs first, so a working area smaller than the minimum wins over 500 or 480.
            retWidth = Math.Min(Math.Max(retWidth, 500), workingWidth);
            retHeight = Math.Min(Math.Max(retHeight, 480), workingHeight);

            return new Size(retWidth, retHeight);
        }

        private void CameraSelect_SizeChanged(object sender, SizeChangedEventArgs e)
        {
           
        }

        #endregion

        public PITCHEnterWorkspaceWizard()
        {
            InitializeComponent();

            Loaded += PITCHEnterWorkspaceWizard_Loaded;
            Closing += WindowDialog_Closing;
            Closed += PITCHEnterWorkspaceWizard_Closed;
            SizeChanged += CameraSelect_SizeChanged;
        }

        private void PITCHEnterWorkspaceWizard_Closed(object sender, EventArgs e)
        {
            if (DataContext is PITCHEnterWorkspaceWizardViewModel vm)
            {
                vm.Completed -= Vm_Completed;
            }
        }

        public event EventHandler<CompleteEventArgs> Completed;

        private void PITCHEnterWorkspaceWizard_Loaded(object sender, RoutedEventArgs e)
        {
            MouseTouchDevice.RegisterEvents(this);

            var uiScaler = Locator.Current.GetService<IUIScaler>();

            Screen.RescaleAfterWinowsDPIChange(Root, uiScaler.UIScale);


            if (DataContext is PITCHEnterWorkspaceWizardViewModel vm)
            {
                if (IsDeviceSelect)
                {
                    vm.StartInDeviceSelection();
                }
                else
                {
                    vm.StartInCameraSelection();
                }

                vm.Completed += Vm_Completed;

                // Minimizing the wizard minimizes the main window as well.
                StateChanged += PITCHEnterWorkspaceWizard_StateChanged;
            }
        }

        private void Vm_Completed(object sender, CompleteEventArgs e)
        {
            if (DataContext is PITCHEnterWorkspaceWizardViewModel vm)
            {
                vm.Completed -= Vm_Completed;
            }

            // Cached before Close because Closing, which runs inside Close, reads it to pick the
            // result it reports.
            this.cachedCompleteEvent = e;
            Close();
        }

        private void PITCHEnterWorkspaceWizard_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                Application.Current?.MainWindow?.SetWindowState(MetroWindowState.Minimized);
            }
        }

        private CompleteEventArgs cachedCompleteEvent;
        private void WindowDialog_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is PITCHEnterWorkspaceWizardViewModel vm)
            {
                // Null means the view model never completed, for example when the window was
                // closed directly, so an abort result is raised.
                if (cachedCompleteEvent == null)
                {
                    Completed?.Invoke(this, new CompleteEventArgs(null, null, abort: true));
                }
                else
                {
                    Completed?.Invoke(this, cachedCompleteEvent);
                }

                // Reset so a later close reports abort unless the view model completes again.
                cachedCompleteEvent = null;

                StateChanged -= PITCHEnterWorkspaceWizard_StateChanged;
                vm.Dispose();

                Application.Current?.MainWindow?.Activate();
            }
        }

        public bool? ShowDialog(bool replaceContent)
        {
            if (DataContext is PITCHEnterWorkspaceWizardViewModel vvm)
            {
                vvm.ReplaceContentOnly = replaceContent;
            }

            MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(true));

            var startSize = GetInitialSize();
            Width = startSize.Width;
            Height = startSize.Height;

            // Blocks until the window closes, so Completed has already been raised when it
            // returns.
            var ret = base.ShowDialog();

            var pSet = Locator.Current.GetService<PlayerSettings>(); // Need the root settings - not the UI scaled copy...
            // Divided by UIScale because GetInitialSize multiplies the stored values by UIScale
            // again. For example, a window 1200 wide at UIScale 1.5 stores 800 and reopens 1200
            // wide.
            LAST_WIDTH = Width / pSet.UIScale;
            LAST_HEIGHT = Height / pSet.UIScale;

            MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(false));

            return ret;
        }
    }
}
