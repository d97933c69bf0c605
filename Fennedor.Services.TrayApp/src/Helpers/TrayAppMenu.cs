/*
 * Runs the tray icon, its menu and the About window, and shows the state of updates. A single
 * instance, built on first use, reads the product flavour from the IPC flag, the registry SKU and
 * the process name. From that it picks the tray name and icon, then fills an AboutViewModel that
 * both the tray and the About window read. The update service drives the display through the Show*
 * methods and ResetUpdateUI. These methods change the icon, tooltip and balloon text, and add or
 * remove an update or downloading entry at the top of the menu. ShowUpdateAvailable and
 * ShowStartingDownload make their menu changes through UIThreadHelper.RunAsync.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Forms;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using ConfigIpc = Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.TrayApp.Services;
using Fennedor.Services.TrayApp.ViewModel;
using Fennedor.Services.TrayApp.Views;
using Fennedor.Services.TrayAppCommon.Properties;
using Fennedor.Services.WindowsServices.Helpers;

namespace Fennedor.Services.TrayApp.Helpers
{
    public class TrayAppMenu
    {
        /// <summary>
        /// Each top-of-menu entry is paired with its own separator, kept as a field so the same
        /// instance can be found and removed later.
        /// </summary>
        private readonly ToolStripSeparator UpdateSeparator = new ToolStripSeparator();
        private readonly ToolStripSeparator DownloadingSeparator = new ToolStripSeparator();
        private readonly NotifyIcon trayIcon;
        // The About window and its icon are WPF. They are held as object and as the WinForms icon
        // (made a WPF ImageSource when About opens), so this class, and the tray with it, still
        // loads where WPF is missing (Mono): a field of a WPF type stops the class from loading.
        private object aboutWindow;
        /// <summary>
        /// A null aboutWindow casts to null, which is how "no window open" is tested.
        /// </summary>
        private AboutView aboutView { get => (AboutView)aboutWindow; set => aboutWindow = value; }
        private readonly AboutViewModel aboutViewModel;
        private readonly Icon appIcon;
        private readonly ToolStripMenuItem UpdateMenuItem;
        private readonly ToolStripMenuItem DownloadingMenuItem;

        /// <summary>
        /// Built once when the type is first used; the private constructor keeps this the only
        /// instance.
        /// </summary>
        public static TrayAppMenu Instance { get; } = new TrayAppMenu();

        private TrayAppMenu()
        {
            var downloadingText = Resources.UpdateIsAvailable + " - " + Resources.Downloading;

            /// Create Tray Icon Items
            UpdateMenuItem = CreateMenuItem(Resources.InstallUpdate, Resources.InstallUpdate,
                (sender, args) => { ShowUpdateDialog(); });

            // The downloading entry opens About rather than the installer, since there is nothing
            // to install yet.
            DownloadingMenuItem = CreateMenuItem(downloadingText, downloadingText,
                (sender, args) => { ShowAboutDialog(); });


            // One file version fills both ReactivVersion and TrayAppVersion.
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            bool isWallSku = IsWallIwbFlavor();
            // IWB plus a wall SKU gives the WALL name, IWB alone gives IWB, and anything else
            // gives PRO.
            var reactivName = ConfigIpc.IpcManager.IsIWB
                ? isWallSku ? "Reactiv Suite WALL" : "Reactiv Suite IWB"
                : "Reactiv Suite PRO";
            // ServicesVersion starts as the cannot-connect text and is replaced only when
            // ShowAboutDialog gets a non-blank reply from the service.
            aboutViewModel = new AboutViewModel()
            {
                ReactivName = reactivName,
                ReactivDisplayName = reactivName + ":",
                Year = DateTime.Now.Year,
                ReactivVersion = versionInfo.FileVersion,
                ServicesVersion = string.Format(Resources.CantConnectTo, "Reactiv Services"),
                AboutDialogTitle = string.Format(Resources.About, reactivName),
                TrayAppVersion = versionInfo.FileVersion,
                UpdateAvailableString = Resources.UpdateIsAvailable + ":",
                InstallUpdateString = Resources.InstallUpdate,
                IsIWB = ConfigIpc.IpcManager.IsIWB
            };

            // The icon follows the same choice as the name; appIcon keeps it for the About window,
            // because trayIcon.Icon later changes to the update icons.
            if (ConfigIpc.IpcManager.IsIWB)
            {
                var icon = isWallSku ? Resources.WALL : Resources.IWB;
                appIcon = icon;

                trayIcon = new NotifyIcon
                {
                    Icon = icon,
                    Visible = true,
                    ContextMenuStrip = new ContextMenuStrip(),
                    Text = reactivName,
                    BalloonTipIcon = ToolTipIcon.Info
                };
            }
            else
            {
                appIcon = Resources.PRO;

                trayIcon = new NotifyIcon
                {
                    Icon = Resources.PRO,
                    Visible = true,
                    ContextMenuStrip = new ContextMenuStrip(),
                    Text = reactivName,
                    BalloonTipIcon = ToolTipIcon.Info
                };
            }

            // Formatting About with an empty argument gives the generic label used for the menu
            // entry.
            var aboutResourceName = String.Format(Resources.About, string.Empty);
            trayIcon.ContextMenuStrip.Items.Add(CreateMenuItem(aboutResourceName, aboutResourceName,
                (sender, args) => { ShowAboutDialog(); }));

            // The menu starts as About, separator, Exit; update and download entries are later
            // inserted at positions 0 and 1 above these.
            trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            trayIcon.ContextMenuStrip.Items.Add(CreateMenuItem(Resources.ExitTrayApp, Resources.ExitTrayApp,
                (sender, args) =>
                {
                    System.Windows.Forms.Application.Exit();
                }));

            trayIcon.BalloonTipTitle = reactivName;
            // Any balloon click runs the installer, including balloons raised by ShowNotification
            // and ShowDownloadInterrupted.
            trayIcon.BalloonTipClicked += (sender, e) => { ShowUpdateDialog(); };
            trayIcon.DoubleClick += (sender, e) => { ShowAboutDialog(); };
        }

        public void ShowFileLocked()
        {
            // Only sets the status; the icon and menu are left as they are.
            AppUpdateService.Instance.DownloadStatus = DownloadStatusEnum.Locked;
        }

        public void ShowUpdateAvailable(bool isAvailable, bool notifyUserNow)
        {
            // When isAvailable is false, DownloadStatus is not touched; only the display is
            // reverted.
            if (isAvailable)
            {
                AppUpdateService.Instance.DownloadStatus = DownloadStatusEnum.NotStarted;
            }

            UIThreadHelper.RunAsync(() =>
            {
                // Any downloading entry is removed first, so a download in progress gives way to
                // the install entry.
                trayIcon.ContextMenuStrip.Items.Remove(DownloadingMenuItem);
                trayIcon.ContextMenuStrip.Items.Remove(DownloadingSeparator);

                DownloadIsAvailable = isAvailable;
                UpdateVersion = AppUpdateService.Instance.LatestVersion;

                bool isWallSku = IsWallIwbFlavor();
                var titleString = ConfigIpc.IpcManager.IsIWB
                    ? isWallSku ? "Reactiv Suite WALL" : "Reactiv SUITE IWB"
                    : "Reactiv SUITE PRO";

                if (isAvailable)
                {

                    // The Contains check stops repeated calls from inserting the entry and its
                    // separator twice.
                    if (!trayIcon.ContextMenuStrip.Items.Contains(UpdateMenuItem))
                    {
                        trayIcon.ContextMenuStrip.Items.Insert(0, UpdateMenuItem);
                        trayIcon.ContextMenuStrip.Items.Insert(1, UpdateSeparator);
                    }

                    trayIcon.BalloonTipText = Resources.UpdateIsAvailable + " (" + UpdateVersion + ")";
                    // Only the IWB and PRO update icons exist here, so a WALL tray also shows the
                    // IWB variant.
                    trayIcon.Icon = ConfigIpc.IpcManager.IsIWB ? Resources.IWB_UpdateAvailable : Resources.PRO_UpdateAvailable;
                    if (notifyUserNow)
                    {
                        // The duration setting is in seconds and ShowBalloonTip takes
                        // milliseconds, so 5 becomes 5000.
                        trayIcon.ShowBalloonTip(AppUpdateService.Instance.NotifyDurationInSeconds * 1000);
                    }
                    aboutViewModel.IsDownloading = false;

                    trayIcon.Text = titleString + " - " + Resources.UpdateIsAvailable;
                }
                else
                {
                    trayIcon.BalloonTipText = string.Empty;
                    trayIcon.Icon = ConfigIpc.IpcManager.IsIWB ? (isWallSku ? Resources.WALL : Resources.IWB) : Resources.PRO;
                    trayIcon.Text = titleString;
                }
            });
        }


        /// <summary>
        /// Shows the balloon, updates the view model and sets the status at once; only the menu
        /// insert is queued through RunAsync.
        /// </summary>
        public void ShowStartingDownload()
        {
            trayIcon.BalloonTipText = Resources.UpdateIsAvailable + " - " + Resources.Downloading;
            trayIcon.ShowBalloonTip(AppUpdateService.Instance.NotifyDurationInSeconds * 1000);
            aboutViewModel.UpdateVersion = AppUpdateService.Instance.LatestVersion;
            aboutViewModel.IsDownloading = true;

            AppUpdateService.Instance.DownloadStatus = DownloadStatusEnum.Downloading;

            // Skips the insert when the downloading entry is already shown, so repeated starts add
            // no duplicate.
            if (!trayIcon.ContextMenuStrip.Items.Contains(DownloadingMenuItem))
            {
                UIThreadHelper.RunAsync(() =>
                {
                    trayIcon.ContextMenuStrip.Items.Insert(0, DownloadingMenuItem);
                    trayIcon.ContextMenuStrip.Items.Insert(1, DownloadingSeparator);
                });
            }
        }


        public void ShowDownloadInterrupted()
        {
            // The chained assignment writes the same text to both the tooltip and the About
            // message.
            aboutViewModel.IsDownloadingMessage = trayIcon.Text = Resources.DownloadInterrupted;
            trayIcon.BalloonTipText = Resources.DownloadInterrupted;
            trayIcon.ShowBalloonTip(AppUpdateService.Instance.NotifyDurationInSeconds * 1000);

            // Reset hands the download back to the update service to start again.
            AppUpdateService.Instance.DownloadStatus = DownloadStatusEnum.Reset;
        }

        public void ShowDownloadProgress(int progress)
        {
            // For progress 42 this gives the Downloading text followed by " - 42 %".
            aboutViewModel.IsDownloadingMessage = trayIcon.Text =
                String.Format("{0} - {1} %", Resources.Downloading, progress);
        }

        public void ShowNotification(string message)
        {
            trayIcon.BalloonTipText = message;
            trayIcon.ShowBalloonTip(AppUpdateService.Instance.NotifyDurationInSeconds * 1000);
        }

        public bool Visible
        {
            get { return trayIcon.Visible; }
            set { trayIcon.Visible = value; }
        }

        /// <summary>
        /// The menu-side name DownloadIsAvailable maps onto the view model's UpdateAvailable flag.
        /// </summary>
        public bool DownloadIsAvailable
        {
            get { return aboutViewModel.UpdateAvailable; }
            set { aboutViewModel.UpdateAvailable = value; }
        }

        public string UpdateVersion
        {
            get { return aboutViewModel.UpdateVersion; }
            set { aboutViewModel.UpdateVersion = value; }
        }

        public string ReactivVersion
        {
            get { return aboutViewModel.ReactivVersion; }
            set { aboutViewModel.ReactivVersion = value; }
        }

        public string ReactivName
        {
            get { return aboutViewModel.ReactivName; }
            set
            {
                aboutViewModel.ReactivName = value;
                // Joins the About text and the name with a space, rather than formatting them as
                // the constructor does.
                aboutViewModel.AboutDialogTitle = Resources.About + " " + value;
            }
        }

        /// <summary>
        /// Every menu entry gets the same tooltip handling and colour; a null handler gives an item
        /// that does nothing when clicked.
        /// </summary>
        private ToolStripMenuItem CreateMenuItem(string displayText, string tooltipText, EventHandler eventHandler)
        {
            var menuItem = new ToolStripMenuItem(displayText)
            {
                ToolTipText = tooltipText,
                BackColor = System.Drawing.Color.AliceBlue
            };

            if (eventHandler != null)
            {
                menuItem.Click += eventHandler;
            }

            return menuItem;
        }

        public void ShowInsufficientDiskSpace(long requiredBytes, long availableBytes)
        {
            // Integer division truncates, so 1,610,612,736 bytes gives 1536 MB and 1,572,863 bytes
            // gives 1 MB.
            var requiredMB = requiredBytes / (1024 * 1024);
            var availableMB = availableBytes / (1024 * 1024);
            var message =
                "Not enough disk space to download the update.\n" +
                $"Required: {requiredMB} MB, " +
                $"Available: {availableMB} MB.";

            ShowNotification(message);

            UpdateVersion = AppUpdateService.Instance.LatestVersion;
            // Marks the view model as downloading and stores the message, so About shows the
            // failure text in the download area.
            aboutViewModel.IsDownloading = true;
            aboutViewModel.IsDownloadingMessage = message;
        }

        private void ShowAboutDialog()
        {
            // Only one About window exists at a time; a second request brings the open window to
            // the front.
            if (aboutView == null)
            {
                // The services version is asked for only when a new window is built, so each
                // reopening fetches it again.
                var serviceVersion =
                    ConfigIpc.IpcManager.ConfigService.Config.SendMessage<string>(ConfigEnum.GetVersion,
                        string.Empty);
                if (!string.IsNullOrWhiteSpace(serviceVersion))
                {
                    aboutViewModel.ServicesVersion = serviceVersion;
                }

                aboutView = new AboutView()
                {
                    DataContext = aboutViewModel,
                    Icon = Imaging.CreateBitmapSourceFromHIcon(appIcon.Handle, Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions())
                };
                // Clearing the reference on Closing lets the next request build a new window
                // instead of reusing a closed one.
                aboutView.Closing += (sender, e) => aboutView = null;
                aboutView.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                aboutView.Show();
            }
            else
            {
                aboutView.Activate();
            }
        }

        private void ShowUpdateDialog()
        {
            AppUpdateService.Instance.RunReactivInstaller();
        }

        public void ShowDownloadFailed(string message)
        {
            ShowNotification(message);

            aboutViewModel.UpdateAvailable = false;
            aboutViewModel.IsDownloading = true;
            aboutViewModel.IsDownloadingMessage = message;
            // The tooltip is kept to at most 63 characters: an 80-character message shows only its
            // first 63.
            trayIcon.Text = message.Length > 63 ? message.Substring(0, 63) : message;
        }

        /// <summary>
        /// Undoes the update display: the flags and message are cleared, the flavour icon returns
        /// and the tooltip goes back to the product name.
        /// </summary>
        public void ResetUpdateUI()
        {
            aboutViewModel.IsDownloading = false;
            aboutViewModel.IsDownloadingMessage = String.Empty;
            aboutViewModel.UpdateAvailable = false;

            bool isWallSku = IsWallIwbFlavor();
            trayIcon.Icon = ConfigIpc.IpcManager.IsIWB ? (isWallSku ? Resources.WALL : Resources.IWB) : Resources.PRO;
            trayIcon.Text = aboutViewModel.ReactivName;
        }

        private static bool IsWallIwbFlavor()
        {
            if (!IpcManager.IsIWB)
            {
                return false;
            }

            // When the SKU value is missing, "IWB" is used. The tray counts as WALL if either the
            // registry SKU or the running process name marks it as the wall tray.
            var registrySku = RegestryHelper.LocalMachine.GetString("SKU", "IWB");
            return TrayAppInfo.IsWallSku(registrySku)
                   || TrayAppInfo.IsWallTrayProcess(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
        }
    }
}
