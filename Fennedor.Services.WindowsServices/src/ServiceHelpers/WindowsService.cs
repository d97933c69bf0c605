using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;
using Fennedor.Services.Events;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Internal.Models;

namespace Fennedor.Services.WindowsServices.ServiceHelpers
{
    /// <summary>
    /// Windows-side facade: machine id, drive list, and the commands that need the configuration
    /// service's rights (kill a process, sign out, restart, machine environment variables).
    /// </summary>
    public class WindowsService
    {
        /// <summary>
        /// Only this assembly creates it, through ServiceManager.Windows. The drive list starts
        /// with the drives present now, so the first refresh reports only real changes.
        /// </summary>
        internal WindowsService()
        {
            DriveList = DriveInfo.GetDrives().ToHashSet();
        }

        /// <summary>
        /// "1:&lt;MachineGuid&gt;" when Windows holds a machine GUID, otherwise "0:&lt;machine
        /// name&gt;"; the leading state tells the two apart (EventLogHelper.IsSpecifiedMachine
        /// accepts only state 1).
        /// </summary>
        public string WindowsID
        {
            get
            {
                if (windowsID == null)
                {
                    string machineGuid = null;
                    try
                    {
                        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        {
                            machineGuid = key?.GetValue("MachineGuid") as string;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, false);
                    }

                    windowsID = string.IsNullOrWhiteSpace(machineGuid) ? $"0:{Environment.MachineName}" : $"1:{machineGuid}";
                }

                return windowsID;
            }
        }
        private string windowsID;

        /// <summary>
        /// Drives seen at the last refresh; replaced by ServiceManager's refresh before
        /// DriveChanged is raised.
        /// </summary>
        public HashSet<DriveInfo> DriveList { get; private set; }

        public event EventHandler<DriveChangedEventArgs> DriveChanged;

        /// <summary>
        /// Stores the new drive list and raises DriveChanged on the thread pool, so handlers do not
        /// hold up the refresh.
        /// </summary>
        internal Task RaiseDriveChangedEventAsync(DriveChangedEventArgs args)
        {
            DriveList = args.DriveList;
            return Task.Run(() => DriveChanged?.Invoke(this, args));
        }

        /// <summary>
        /// Asks the configuration service to end every process with this name; with headlessOnly
        /// only the instances without a window are ended.
        /// </summary>
        public bool KillProcess(string processName, bool headlessOnly)
        {
            var data = new KillProcessModel { ProcessName = processName, HeadlessOnly = headlessOnly };
            return IpcManager.ConfigService.Windows.SendMessage<bool, KillProcessModel>(WindowsConfigEnum.KillProcess, data, false);
        }

        /// <summary>
        /// Signs the given Windows user out, through the configuration service.
        /// </summary>
        public bool Signout(string userName)
        {
            var data = new WinShutdownModel { Option = SignOutEnum.SignOut, CurrentUser = userName };
            return IpcManager.ConfigService.Windows.SendMessage<bool, WinShutdownModel>(WindowsConfigEnum.WinShutDown, data, false);
        }

        /// <summary>
        /// Restarts the machine at once, through the configuration service.
        /// </summary>
        public bool Restart()
        {
            var data = new WinShutdownModel { Option = SignOutEnum.Restart, WaitSeconds = 0, CurrentUser = Environment.UserName };
            return IpcManager.ConfigService.Windows.SendMessage<bool, WinShutdownModel>(WindowsConfigEnum.WinShutDown, data, false);
        }

        /// <summary>
        /// Miracast senders reach this PC by direct (Wi-Fi Direct) connection only (true) or over
        /// the LAN as well (false): the configuration service sets the policy through its
        /// elevated helper.
        /// </summary>
        public bool SetMiracastDirectConnect(bool directOnly)
        {
            return IpcManager.ConfigService.Windows.SendMessage<bool, bool>(WindowsConfigEnum.LaunchWirelessDisplay, directOnly, false);
        }

        /// <summary>
        /// True when the machine environment variable already holds this value.
        /// </summary>
        public bool CheckEnvironmentVariable(string variableName, string variableValue)
        {
            var data = new EnvironmentVariableData { VariableName = variableName, VariableValue = variableValue };
            return IpcManager.ConfigService.Windows.SendMessage<bool, EnvironmentVariableData>(WindowsConfigEnum.CheckEnvironmentVariable, data, false);
        }

        /// <summary>
        /// Sets a machine environment variable, which needs the configuration service's rights.
        /// </summary>
        public bool SetEnvironmentVariable(string variableName, string variableValue)
        {
            var data = new EnvironmentVariableData { VariableName = variableName, VariableValue = variableValue };
            return IpcManager.ConfigService.Windows.SendMessage<bool, EnvironmentVariableData>(WindowsConfigEnum.SetEnvironmentVariable, data, false);
        }

        /// <summary>
        /// True when the current user's token is in the built-in Administrators role.
        /// </summary>
        public bool IsLocalAdmin
        {
            get
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
