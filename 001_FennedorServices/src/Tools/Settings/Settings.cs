using System.Drawing;
using System.IO;
using System.ServiceProcess;
using QRCoder;
using QRCodeGenerator = QRCoder.QRCodeGenerator;
using System;

namespace Fennedor.Services.Tools.Settings
{
    //Network settings shared between Reactiv and its service
    internal static class NetworkSettings
    {
        private static readonly object lockObject = new object();

        /// <summary>
        /// Settings here must match what the service process uses, or the two sides will not
        /// connect.
        /// </summary>
        public const int SignedInUserTrackTime = 5;
        public static int IpcPort => 1544;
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
        /// Upload folders sit under ProgramData, so both the service and the user app can reach the
        /// same paths.
        /// </summary>
        public static string FileUploadRootFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennedor", "Uploads", "UploadDir");
            }
        }

        public static string FileUploadTempRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennedor", "Uploads", "TempUploadDir");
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
