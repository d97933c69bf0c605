using System.Drawing;
using System.IO;
using System.ServiceProcess;
using QRCoder;
using QRCodeGenerator = QRCoder.QRCodeGenerator;
using System;
using Microsoft.Win32;
using Fennedor.Services.Tools.Helpers;

namespace Fennedor.Services.Tools.Settings
{
    /// <summary>
    /// Read-only look-ups of machine settings (HKLM), so the service and the user app, which may
    /// not write HKLM, read the same values. A missing or unreadable value gives the default.
    /// </summary>
    internal static class MachineSettings
    {
        public const string ServicesPath = @"Software\Fennedor\Reactiv\Services";

        public static int GetInt(string path, string name, int defaultValue)
        {
            var value = Get(path, name);
            if (value is int number)
                return number;
            return value is string text && int.TryParse(text, out number) ? number : defaultValue;
        }

        public static string GetString(string path, string name, string defaultValue)
        {
            var value = Get(path, name) as string;
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        private static object Get(string path, string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path))
                {
                    return key?.GetValue(name);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    //Network settings shared between Reactiv and its service
    internal static class NetworkSettings
    {
        private static readonly object lockObject = new object();

        /// <summary>
        /// Settings here must match what the service process uses, or the two sides will not
        /// connect.
        /// </summary>
        public const int SignedInUserTrackTime = 5;
        public static int IpcPort => MachineSettings.GetInt(AppPortInfo.AppPortsPath, AppPortInfo.NetworkServicesPortName, 1544);

        /// <summary>
        /// Port of the phone keyboard web page; 80 leaves it out of the URL.
        /// </summary>
        public static int KeyboardPort => MachineSettings.GetInt(MachineSettings.ServicesPath, "KeyboardPort", 80);

        /// <summary>
        /// Folder that holds the Fennedor data shared by the service and the app (ProgramData by
        /// default, "DataRoot" under the services key when set).
        /// </summary>
        public static string DataRoot => MachineSettings.GetString(MachineSettings.ServicesPath, "DataRoot",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        public static int MaxPayloadSize => 6;//in MB

        //Windows Service Settings
        public const string ServiceDisplayName = "Reactiv - Network Management Service"; //How it shows up in Windows Services
        public const string ServiceName = "Reactiv_NetworkService";
        public const string Description = "Allow users to upload text and files from their devices."; //Service description in Windows Services
        public const string FirewallRuleName = "Reactiv_RemoteKeyboardService";

        //Windows Service Specific Settings
        public const string ServiceStartupType = "Automatic";
        /// <summary>
        /// Returns null for blank input. Level Q error correction survives some damage to the code;
        /// each module is 20 pixels by default.
        /// </summary>
        public static Bitmap GetQrImage(string stringToConvert, int pixelsPerModule = 20)
        {
            if (string.IsNullOrWhiteSpace(stringToConvert)) { return null; }
            QRCodeGenerator qr = new QRCodeGenerator();
            QRCodeData qrdata = qr.CreateQrCode(stringToConvert, QRCodeGenerator.ECCLevel.Q);
            QRCode qrbitmap = new QRCode(qrdata);
            return qrbitmap.GetGraphic(pixelsPerModule);
        }

        //Event Log Settings
        public const string EventLogSource = ServiceDisplayName; //How it shows up in Event Logs

        /// <summary>
        /// Read as (major, minor), so for example (11, 18) means major 11, minor 18.
        /// </summary>
        public static readonly (int, int) MinimumSupportedFirmware = (11, 18);
        /// <summary>
        /// A missing service makes Status throw InvalidOperationException, which is reported here
        /// as not running.
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                lock (lockObject)
                {
                    using (ServiceController serviceController = new ServiceController(ServiceName))
                    {
                        try
                        {
                            return serviceController.Status == ServiceControllerStatus.Running;
                        }
                        catch (System.InvalidOperationException)
                        {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Upload folders sit under DataRoot (ProgramData), so both the service and the user app can reach the
        /// same paths.
        /// </summary>
        public static string FileUploadRootFolder
        {
            get
            {
                return Path.Combine(DataRoot, "Fennedor", "Uploads", "UploadDir");
            }
        }

        public static string FileUploadTempRoot
        {
            get
            {
                return Path.Combine(DataRoot, "Fennedor", "Uploads", "TempUploadDir");
            }
        }

        public const int KeyPackageSendDelay = 50; //in milliseconds  
    }

    internal static class TrayAppSettings
    {
        public static string ServiceDisplayName { get; set; }
        public static string ServiceName { get; set; }
        public static int IpcPort { get; set; }
        public static string EventLogSource => ServiceDisplayName;

    }
}
