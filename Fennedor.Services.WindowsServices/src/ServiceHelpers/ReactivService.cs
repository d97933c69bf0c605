using System.Diagnostics;
using System.Threading.Tasks;
using Fennedor.Services.Models;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.WindowsServices.Helpers;

namespace Fennedor.Services.WindowsServices.ServiceHelpers
{
    /// <summary>
    /// App settings kept outside the app: the admin password (configuration service), kiosk mode
    /// (tray program) and the licensed-to name and email (machine registry).
    /// </summary>
    public class ReactivService
    {
        private readonly object lockObject = new object();
        private string adminPassword;

        /// <summary>
        /// Only this assembly creates it, through ServiceManager.Reactiv.
        /// </summary>
        internal ReactivService() { }

        /// <summary>
        /// Read from the configuration service once and kept; empty means no password is set. Null
        /// means the service could not be reached, and the next read asks again. Setting it sends
        /// the new password and keeps it only when the service accepts it.
        /// </summary>
        public string AdminPassword
        {
            get
            {
                lock (lockObject)
                {
                    if (adminPassword == null)
                    {
                        adminPassword = IpcManager.ConfigService.Reactiv.SendMessage<string>(ReactivConfigEnum.AdminPassword_Get, null);
                    }

                    return adminPassword;
                }
            }
            set
            {
                lock (lockObject)
                {
                    var newPassword = value ?? string.Empty;
                    if (IpcManager.ConfigService.Reactiv.SendMessage<bool, string>(ReactivConfigEnum.AdminPassword_Set, newPassword, false))
                    {
                        adminPassword = newPassword;
                    }
                }
            }
        }

        /// <summary>
        /// Hands the kiosk setting and this program's path to the tray program, which stores it
        /// through the configuration service and keeps the app running while it is on. The tray
        /// program is started first if it is not running; false when it does not accept.
        /// </summary>
        public async Task<bool> TrySetKioskMode(bool kioskMode)
        {
            await ServiceManager.TrayApp.StartTrayApp();
            var settings = new KioskModeModel
            {
                KioskMode = kioskMode,
                ReactivFilePath = Process.GetCurrentProcess().MainModule?.FileName,
            };
            return await Task.Run(() => IpcManager.TrayApp.SendMessage<bool, KioskModeModel>(TrayAppEnum.SendSettings, settings, false));
        }

        /// <summary>
        /// Name the product is licensed to, as stored in the machine registry; empty when none.
        /// </summary>
        public string LicensedToName => RegestryHelper.LocalMachine.GetString("LicensedToName") ?? string.Empty;

        /// <summary>
        /// Email the product is licensed to, as stored in the machine registry; empty when none.
        /// </summary>
        public string LicensedToEmail => RegestryHelper.LocalMachine.GetString("LicensedToEmail") ?? string.Empty;
    }
}
