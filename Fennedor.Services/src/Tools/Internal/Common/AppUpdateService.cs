/*
 * Checks a hosted XML manifest for a newer installer, downloads it from an HTTPS link or an Azure
 * Storage blob, and starts it on request; the main download path checks it against the manifest's
 * SHA-256 and an Authenticode signature. A singleton loads its channel settings from a registry
 * SKU value when first created. CheckForUpdate then sets the file name, latest version, link and
 * hash that the download methods read, so a check must come first. Each failed attempt adds a line
 * to a per-version log, whose line count caps retries at five across runs. Static volatile flags
 * link download loops with background callbacks, and a timer re-prompts while a newer installer
 * waits on disk.
 */
namespace Fennedor.Services.Tools.Internal.Common
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Azure.Core;
    using Azure.Storage;
    using Azure.Storage.Blobs;
    using Fennedor.Services.TrayApp.Helpers;
    using Fennedor.Services.TrayAppCommon.Properties;
    using Fennedor.Services.Tools.Enums;
    using Fennedor.Services.Tools.Helpers;
    using Fennedor.Services.Tools.Helpers.Internal;
    using Fennedor.Services.WindowsServices.Helpers;
    using WpfMessageBox = System.Windows.MessageBox;

    /// <summary>
    /// Holds all update state in one shared instance. Version, VersionFileName, the blob settings,
    /// DownloadLocation, DownloadFile, UpdateFileName and ProcessName are inherited from
    /// Tools.Update. IEnableLogger lets Splat.LogHost.Log(this) write debug lines.
    /// </summary>
    public class AppUpdateService : Tools.Update, Splat.IEnableLogger
    {
        /// <summary>
        /// Upper bound on download attempts per manifest version. It is compared with the number of
        /// lines in that version's failure log, so attempts made in earlier runs of the program
        /// count too.
        /// </summary>
        private const int MaxAttempts = 5;

        /// <summary>
        /// Reminder timer firing at NagSchedule intervals. The download paths enable it, and its
        /// Tick handler stops it once the installer file is gone or is no longer newer than the
        /// running version.
        /// </summary>
        private DispatcherTimer nagTimer;

        /// <summary>
        /// Direct installer link from the manifest, set only when its filename is an absolute HTTPS
        /// URL. Null makes DownloadUpdateAsync fetch from the blob container instead.
        /// </summary>
        private string _installerDownloadUrl;

        /// <summary>
        /// Hex SHA-256 digest from the manifest, compared case-insensitively after trimming. Null
        /// or blank skips the hash comparison, so only the Authenticode check applies.
        /// </summary>
        private string _expectedSha256;

        public int NotifyDurationInSeconds { get; set; } = 5;

        /// <summary>
        /// Starts the downloaded installer. The signature is checked again here, not only after
        /// download, so a file replaced on disk since then is not run. A missing or blank
        /// DownloadFile, as before any download, also ends in the signature-failure message.
        /// </summary>
        public void RunReactivInstaller()
        {
            // While a process named ProcessName runs, the user only gets a warning box and nothing
            // is started; they must close it and call again.
            if (WindowsHelper.IsProcessRunning(ProcessName))
            {
                WpfMessageBox.Show(
                    string.Format(Resources.ReactivIsStillRunning, "Reactiv Suite"),
                    Fennedor.Services.TrayApp.Helpers.TrayAppMenu.Instance.ReactivName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(DownloadFile) &&
                    System.IO.File.Exists(DownloadFile) &&
                    IsAuthenticodeValid(DownloadFile))
                {
                    // Process.Start returns once the installer process is launched; this method
                    // neither waits for it nor checks its exit code.
                    System.Diagnostics.Process.Start(DownloadFile);
                }
                else
                {
                    Fennedor.Services.TrayApp.Helpers.TrayAppMenu.Instance
                        .ShowDownloadFailed("Installer failed signature verification.");
                }
            }
            catch (Exception ex)
            {
                Logger.TrayApp.LogError(ex);
            }
        }

        /// <summary>
        /// Percentage from 0 to 100, written by background download tasks; volatile so other
        /// threads read the latest value without locking. It is truncated, not rounded, so 99.9 %
        /// reads as 99 until the final step sets 100.
        /// </summary>
        public volatile int CurrentProgress = 0;

        /// <summary>
        /// Interval of the reminder timer, read once in the constructor.
        /// </summary>
        public readonly TimeSpan NagSchedule = new TimeSpan(hours: 8, minutes: 0, seconds: 0);

        /// <summary>
        /// Static guard read by both Start methods: while it is true they return false instead of
        /// launching a second download. Download loops set it at the start of each attempt, clear
        /// it in each attempt's finally block, and clear it again when the task ends. It is still
        /// false during the disk-space and existing-file checks that come before the first attempt.
        /// </summary>
        public static volatile bool UPDATE_IN_PROGRESS = false;

        public DownloadStatusEnum DownloadStatus { get; set; }

        /// <summary>
        /// Set by the error callback of a fire-and-forget blob download and polled by the progress
        /// loops to stop waiting. It is reset to false before each attempt and in the finally block
        /// of each of the three download methods, all of which share it because it is static.
        /// </summary>
        private static volatile bool DOWNLOAD_EXITED_WITH_ERROR = false;

        /// <summary>
        /// Manifest version string of the newer release, set only when CheckForUpdate finds one. It
        /// names the failure log in the Start and download methods, and it is the target version
        /// the reminder compares against.
        /// </summary>
        public string LatestVersion { get; set; }

        /// <summary>
        /// Created eagerly when the type is first used. The constructor builds a DispatcherTimer,
        /// which binds to the dispatcher of the creating thread, so first access belongs on the UI
        /// thread for Tick to run there.
        /// </summary>
        public static AppUpdateService Instance { get; } = new AppUpdateService();

        private AppUpdateService()
        {
            // ContextIdle priority makes Tick wait until higher-priority dispatcher work, such as
            // input and rendering, is done.
            this.nagTimer = new DispatcherTimer(DispatcherPriority.ContextIdle);
            this.nagTimer.Interval = this.NagSchedule;
            this.nagTimer.Tick += (sender, e) =>
            {
                // check if update is downloaded by checking if update file exist
                if (File.Exists(this.DownloadFile))
                {
                    try
                    {
                        // new Version throws on a null or malformed string, such as LatestVersion
                        // before any successful check; the catch logs it and the timer keeps
                        // ticking.
                        var currentVersion = new Version(Fennedor.Services.TrayApp.Helpers.TrayAppMenu.Instance.ReactivVersion);
                        var otherVersion = new Version(this.LatestVersion);

                        if (currentVersion < otherVersion)
                        {
                            Fennedor.Services.TrayApp.Helpers.TrayAppMenu.Instance.ShowUpdateAvailable(isAvailable: true, notifyUserNow: true);
                        }
                        else
                        {
                            this.nagTimer.Stop();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.TrayApp.LogError(ex);
                    }
                }
                else
                {
                    this.nagTimer.Stop();
                }
            };

            // Loads the channel settings during construction, so Instance is configured before any
            // check. Initialize swallows its own exceptions, so a failure there does not stop
            // construction.
            this.Initialize();
        }

        /// <summary>
        /// Chooses one AppUpdateModel from the UpdaterHelper tables by the SKU registry value and
        /// applies it through SetUpdateSettings. The IWB and PRO builds use separate tables and
        /// separate lookups.
        /// </summary>
        private void Initialize()
        {
            try
            {
                if (Tools.Internal.ConfigIpc.IpcManager.IsIWB)
                {
                    // Tries the two-argument lookup first, then the one-argument one. If both
                    // return null, the string "IWB" is used; it matches no case below, so it lands
                    // in the default branch with Release settings and an error log line.
                    var reactivRegEntry = RegestryHelper.LocalMachine.GetString("SKU", "IWB");
                    if (reactivRegEntry == null)
                        reactivRegEntry = RegestryHelper.LocalMachine.GetString("SKU");
                    if (reactivRegEntry == null)
                        reactivRegEntry = "IWB"; // default if nothing found

                    // Overrides the registry value when this process is a wall tray process but
                    // the SKU is not a wall SKU, forcing the Release-WALL settings.
                    if (!TrayAppInfo.IsWallSku(reactivRegEntry) && TrayAppInfo.IsWallTrayProcess(Process.GetCurrentProcess().ProcessName))
                    {
                        reactivRegEntry = "Release-WALL";
                    }
                    // Matching is exact and case-sensitive, so "release" or a value with a
                    // trailing space falls to default. If a table lacks the enum key, its indexer
                    // throws KeyNotFoundException and the catch at the end discards it with no
                    // settings applied.
                    switch (reactivRegEntry)
                    {
                        case "Release":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release]);
                            break;

                        case "Release-Internal":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release_Internal]);
                            break;

                        case "Release-Newline":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release_Newline]);
                            break;

                        case "Release-Internal-Newline":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release_Internal_Newline]);
                            break;

                        case "Release-Ralvirix":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release_Ralvirix]);
                            break;

                        case "Release-Internal-Ralvirix":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release_Internal_Ralvirix]);
                            break;

                        case "Release-FTI":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release_FTI]);
                            break;

                        case "Release-Internal-FTI":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release_Internal_FTI]);
                            break;

                        case "Release-WALL":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release_WALL]);
                            break;

                        case "Release-Internal-WALL":
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release_Internal_WALL]);
                            break;

                        default:
                            this.SetUpdateSettings(UpdaterHelper.IWBValues[Enums.IWBUpdateEnum.Release]);
                            Logger.TrayApp.LogError("Reactiv SKU not found in regestry");
                            break;
                    }
                }
                else
                {
                    // The PRO branch has no fallback lookup and no WALL cases. A null value and
                    // "Release-WALL" both take the default Release settings and log an error.
                    switch (RegestryHelper.LocalMachine.GetString("SKU", "PRO"))
                    {
                        case "Release":
                            this.SetUpdateSettings(UpdaterHelper.PROValues[Enums.PROUpdateEnum.Release]);
                            break;

                        case "Release-Internal":
                            this.SetUpdateSettings(UpdaterHelper.PROValues[Enums.PROUpdateEnum.Release_Internal]);
                            break;

                        case "Release-Newline":
                            this.SetUpdateSettings(UpdaterHelper.PROValues[Enums.PROUpdateEnum.Release_Newline]);
                            break;

                        case "Release-Internal-Newline":
                            this.SetUpdateSettings(UpdaterHelper.PROValues[Enums.PROUpdateEnum.Release_Internal_Newline]);
                            break;

                        case "Release-Ralvirix":
                            this.SetUpdateSettings(UpdaterHelper.PROValues[Enums.PROUpdateEnum.Release_Ralvirix]);
                            break;

                        case "Release-Internal-Ralvirix":
                            this.SetUpdateSettings(UpdaterHelper.PROValues[Enums.PROUpdateEnum.Release_Internal_Ralvirix]);
                            break;

                        case "Release-FTI":
                            this.SetUpdateSettings(UpdaterHelper.PROValues[Enums.PROUpdateEnum.Release_FTI]);
                            break;

                        case "Release-Internal-FTI":
                            this.SetUpdateSettings(UpdaterHelper.PROValues[Enums.PROUpdateEnum.Release_Internal_FTI]);
                            break;

                        default:
                            this.SetUpdateSettings(UpdaterHelper.PROValues[Enums.PROUpdateEnum.Release]);
                            Logger.TrayApp.LogError("Reactiv SKU not found in regestry");
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fetches the version manifest, saves it as UPDATE.txt in DownloadLocation and compares
        /// its first versioninformation entry with Version. It also sets UpdateFileName,
        /// LatestVersion, the installer link and the expected hash that the download methods read.
        /// The out value receives the installer file name rather than a version string, and it
        /// stays empty unless an update is found.
        /// </summary>
        public AppUpdateCheckStatus CheckForUpdate(out string newVersion)
        {
            newVersion = string.Empty;
            // Cleared first so a failed check leaves no stale file name; DownloadUpdateAsync
            // returns false when UpdateFileName is empty.
            this.SignedMessage = string.Empty;
            this.UpdateFileName = string.Empty;

            // An absolute HTTPS VersionFileName is fetched as is; anything else is treated as a
            // path inside the blob container. abs is only read when isHttps is true.
            bool isHttps = Uri.TryCreate(this.VersionFileName, UriKind.Absolute, out var abs) && abs.Scheme == Uri.UriSchemeHttps;

            Splat.LogHost.Log(this).Debug("Checking for Update");
            try
            {
                if (!Directory.Exists(this.DownloadLocation))
                    Directory.CreateDirectory(this.DownloadLocation);

                var destFile = Path.Combine(this.DownloadLocation, "UPDATE.txt");

                // The old copy is removed because File.OpenWrite below does not truncate an
                // existing file. Without this, a shorter new manifest would keep the old file's
                // trailing bytes.
                if (File.Exists(destFile))
                    File.Delete(destFile);

                string uriPath = isHttps
                    ? abs.ToString()
                    : $"{(this.BlobConnectionURL ?? string.Empty).TrimEnd('/')}/{(this.BlobContainerName ?? string.Empty).Trim('/')}/{this.VersionFileName.TrimStart('/')}";

                using (var http = new HttpClient())
                {
                    // Blocks the calling thread until the manifest is saved. Errors surface as
                    // AggregateException from Result or Wait and, like a non-success status, end
                    // in UpdateCheckFailed.
                    using (var resp = http.GetAsync(uriPath).Result)
                    {
                        resp.EnsureSuccessStatusCode();
                        using (var fs = File.OpenWrite(destFile))
                        {
                            resp.Content.CopyToAsync(fs).Wait();
                        }
                    }
                }

                // Malformed XML throws here and is reported as UpdateCheckFailed.
                XDocument xmlDocument = XDocument.Parse(File.ReadAllText(destFile));

                var updates = xmlDocument.Descendants("versioninformation").Select(
                versionInfo => new UpdateModel
                {
                    Version = (string)versionInfo.Element("latestversion") ?? "0.0.0.0",
                    Filename = (string)versionInfo.Element("filename") ?? "",
                    Description = (string)versionInfo.Element("description") ?? ""
                });

                // Taken from the first sha256 child of any versioninformation element, in document
                // order. With none present it is null, and the download skips the hash comparison.
                _expectedSha256 = xmlDocument.Descendants("versioninformation").Elements("sha256").FirstOrDefault()?.Value;

                var updateVersion = new Version();
                var latest = updates.FirstOrDefault();
                // A manifest without any versioninformation element gives ErrorRetreivingUpdate
                // rather than UpdateCheckFailed.
                if (latest == null)
                {
                    return AppUpdateCheckStatus.ErrorRetreivingUpdate;
                }

                // TryParse sets its out argument to null on failure. An unparsable version here,
                // or in Version, therefore makes the ToString calls below throw, and the check
                // ends as UpdateCheckFailed.
                System.Version.TryParse(latest.Version, out updateVersion);

                var currentVersion = new Version();
                System.Version.TryParse(this.Version, out currentVersion);
                Splat.LogHost.Log(this).Debug("Update Check Version Info. Current {0} New {1}", currentVersion.ToString(), updateVersion.ToString());

                // Parse the filename/URL from XML
                string xmlFile = latest.Filename ?? string.Empty;

                if (Uri.TryCreate(xmlFile, UriKind.Absolute, out var fileUri) && fileUri.Scheme == Uri.UriSchemeHttps)
                {
                    _installerDownloadUrl = fileUri.ToString();
                    this.UpdateFileName = Path.GetFileName(fileUri.LocalPath);
                }
                else
                {
                    if (!xmlFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) xmlFile += ".exe";
                    this.UpdateFileName = Path.GetFileName(xmlFile);
                    _installerDownloadUrl = null; // ensure we use blob path below
                }

                if (updateVersion.CompareTo(currentVersion) > 0)
                {
                    Splat.LogHost.Log(this).Debug("Update Found");
                    newVersion = this.UpdateFileName;
                    this.LatestVersion = latest.Version;
                    // The log is named after the parsed version, e.g. UpdateFailures_2.3.0.0.txt.
                    // At five or more lines the user is told updates are disabled, yet UpdateFound
                    // is still returned; StartUpdateAsync and DownloadUpdateAsync enforce the cap.
                    var failLog = Path.Combine(this.DownloadLocation, $"UpdateFailures_{updateVersion}.txt");
                    if (File.Exists(failLog))
                    {
                        int prevFailures = File.ReadAllLines(failLog).Length;
                        if (prevFailures >= MaxAttempts)
                        {
                            Fennedor.Services.TrayApp.Helpers
                                .TrayAppMenu.Instance
                                .ShowDownloadFailed($"Updates have been disabled after {MaxAttempts} failed download attempts.");
                        }
                    }

                    return AppUpdateCheckStatus.UpdateFound;
                }
                else
                {
                    Splat.LogHost.Log(this).Debug("Update Not Found");
                    // Once the installed version has reached the manifest version, that version's
                    // failure log is deleted, which resets its attempt count.
                    var failLog = Path.Combine(this.DownloadLocation, $"UpdateFailures_{updateVersion}.txt");
                    if (File.Exists(failLog))
                    {
                        File.Delete(failLog);
                    }
                    Fennedor.Services.TrayApp.Services.UIThreadHelper.RunAsync(() => Fennedor.Services.TrayApp.Helpers.TrayAppMenu.Instance.ResetUpdateUI());
                    return AppUpdateCheckStatus.NoUpdateFound;
                }
            }
            catch (Exception ex)
            {
                Logger.TrayApp.LogError(ex);
                return AppUpdateCheckStatus.UpdateCheckFailed;
            }

        }

        /// <summary>
        /// Copies all eight settings from the model. It does not clear UpdateFileName,
        /// LatestVersion, the direct link or the hash, so after switching settings CheckForUpdate
        /// must run again before a download.
        /// </summary>
        public void SetUpdateSettings(Fennedor.Services.Tools.Models.AppUpdateModel updateModel)
        {
            this.Version = updateModel.Version;
            this.VersionFileName = updateModel.VersionFileName;
            this.BlobConnectionURL = updateModel.BlobConnectionURL;
            this.BlobAccountKey = updateModel.BlobAccountKey;
            this.BlobAccountName = updateModel.BlobAccountName;
            this.BlobContainerName = updateModel.BlobContainerName;
            this.DownloadLocation = updateModel.DownloadLocation;
            this.ProcessName = updateModel.ProcessName;
        }

        /// <summary>
        /// Returns true once a download task has been started, not when it succeeds; the task's
        /// result is discarded. It returns false while UPDATE_IN_PROGRESS is set, or when
        /// LatestVersion's failure log already holds MaxAttempts lines, showing the disabled
        /// message in the latter case.
        /// </summary>
        public bool StartUpdateAsync()
        {
            try
            {
                if (UPDATE_IN_PROGRESS)
                    return false;
                // Same name that CheckForUpdate builds, e.g. UpdateFailures_2.3.0.0.txt; before
                // any LatestVersion is set it is UpdateFailures_unknown.txt.
                var failureLog = Path.Combine(DownloadLocation, "UpdateFailures_" + (LatestVersion ?? "unknown") + ".txt");
                if (File.Exists(failureLog))
                {
                    int prevAttempts = File.ReadAllLines(failureLog).Length;
                    if (prevAttempts >= MaxAttempts)
                    {
                        Fennedor.Services.TrayApp.Helpers.TrayAppMenu.Instance
                            .ShowDownloadFailed($"Updates have been disabled after {MaxAttempts} failed download attempts.");
                        return false;
                    }
                }

                this.DownloadUpdateAsync();

                return true;
            }
            catch (System.InvalidOperationException)
            { return false; }
            catch
            { return false; }
        }

        /// <summary>
        /// Skips only the early failure-log check. DownloadUpdateAsync reads the same log itself
        /// and still returns false, with the disabled message, once the log holds MaxAttempts
        /// lines.
        /// </summary>
        public bool StartUpdateWithoutAttemptCheck()
        {
            try
            {
                if (UPDATE_IN_PROGRESS)
                    return false;

                this.DownloadUpdateAsync();

                return true;
            }
            catch (System.InvalidOperationException)
            { return false; }
            catch
            { return false; }
        }

        /// <summary>
        /// Counts the network as up when any interface that is up has an IPv4 gateway. No host is
        /// contacted, so a gateway without internet access still passes.
        /// </summary>
        private static bool CheckForInternetConnection()
        {
            return HasNetworkGateway();
        }

        private static bool HasNetworkGateway()
        {
            string ip;
            return GetNetworkGateway(out ip);
        }

        /// <summary>
        /// Returns true for the first IPv4 gateway found on an up interface and puts its text in
        /// ip; otherwise it returns false. Interfaces with only IPv6 gateways are ignored.
        /// </summary>
        private static bool GetNetworkGateway(out string ip)
        {
            ip = null;
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface face in interfaces)
            {
                if (face.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (GatewayIPAddressInformation address in face.GetIPProperties().GatewayAddresses)
                    {
                        if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ip = address.Address.ToString();
                            if (ip.Any(c => char.IsDigit(c)))
                                return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Downloads and verifies the installer on a thread-pool task. With a direct link it
        /// streams over HTTPS; otherwise it reads the blob next to the manifest in Azure Storage.
        /// Both paths check free space when the size is known and reuse an installer already on
        /// disk. They retry up to MaxAttempts with doubling delays, verify the temp file, and only
        /// then move it to DownloadFile. The outer finally clears the shared flags and enables the
        /// reminder on every exit.
        /// </summary>
        private Task<bool> DownloadUpdateAsync()
        {
            return Task.Run(async () =>
            {
                bool success = false;
                // Delay between retries, doubled after each failure: from a fresh log the waits
                // are 2, 4, 8 and 16 seconds, with no wait after the fifth failure.
                int backoff = 2000;
                var failureLog = System.IO.Path.Combine(
                    DownloadLocation,
                    "UpdateFailures_" + (LatestVersion ?? "unknown") + ".txt"
                );
                // Attempts made in earlier runs count. With three lines in the log, only attempts
                // four and five are tried here, with a 2-second wait between them.
                int attempt = File.Exists(failureLog) ? File.ReadAllLines(failureLog).Length : 0;
                string downloadTemp = null;

                try
                {
                    // Returns before any failure is logged, so being offline does not use up an
                    // attempt.
                    if (!CheckForInternetConnection())
                        return false;

                    // Both values come from CheckForUpdate and SetUpdateSettings; without them
                    // there is nothing to download.
                    if (string.IsNullOrEmpty(this.UpdateFileName) || string.IsNullOrEmpty(this.DownloadLocation))
                        return false;

                    if (attempt >= MaxAttempts)
                    {
                        TrayAppMenu.Instance.ShowDownloadFailed($"Updates have been disabled after {MaxAttempts} failed download attempts.");
                        return false;
                    }

                    if (!string.IsNullOrWhiteSpace(_installerDownloadUrl))
                    {
                        // Size from a HEAD request. Any failure or a missing Content-Length leaves
                        // -1, which skips the disk-space check rather than blocking the download.
                        long required = -1;
                        try
                        {
                            using (var http = new HttpClient())
                            using (var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, _installerDownloadUrl)))
                            {
                                if (head.IsSuccessStatusCode)
                                    required = head.Content.Headers.ContentLength ?? -1L;
                            }
                        }
                        catch { }

                        if (required > 0)
                        {
                            // Free space is read on the root of DownloadLocation's drive. Example:
                            // 150 MB required with 100 MB free shows the disk-space message and
                            // turns the reminder on instead of downloading.
                            var free = new DriveInfo(Path.GetPathRoot(this.DownloadLocation)).AvailableFreeSpace;
                            if (free < required)
                            {
                                TrayAppMenu.Instance.ShowInsufficientDiskSpace(required, free);
                                this.nagTimer.IsEnabled = true;
                                return false;
                            }
                        }

                        this.DownloadFile = Path.Combine(this.DownloadLocation, this.UpdateFileName);

                        // An installer already present under the final name is taken as done,
                        // without checking its hash or signature here. RunReactivInstaller
                        // verifies the signature before starting it.
                        if (CheckForAlreadyDownloadedUpdate(this.DownloadFile))
                        {
                            this.nagTimer.IsEnabled = true;
                            TrayAppMenu.Instance.ShowUpdateAvailable(true, false);
                            this.CurrentProgress = 100;
                            return true;
                        }

                        // Returns false only if deleting the target file throws, which is reported
                        // to the user as a locked file.
                        if (!ClearDownloadDir(this.DownloadLocation, this.UpdateFileName))
                        {
                            TrayAppMenu.Instance.ShowFileLocked();
                            return false;
                        }

                        while (attempt < MaxAttempts && !success)
                        {
                            try
                            {
                                TrayAppMenu.Instance.ShowStartingDownload();
                                UPDATE_IN_PROGRESS = true;
                                // GetTempFileName creates an empty file in the user's temp folder.
                                // The installer is written there first, so a partial or unverified
                                // download never carries the final name.
                                downloadTemp = Path.GetTempFileName();
                                DOWNLOAD_EXITED_WITH_ERROR = false;

                                using (var http = new HttpClient())
                                using (var resp = await http.GetAsync(_installerDownloadUrl, HttpCompletionOption.ResponseHeadersRead))
                                {
                                    resp.EnsureSuccessStatusCode();
                                    // Without a Content-Length, totalBytes is -1, and no progress
                                    // is shown until the final 100 %.
                                    var totalBytes = resp.Content.Headers.ContentLength ?? -1L;

                                    using (var stream = await resp.Content.ReadAsStreamAsync())
                                    using (var fs = System.IO.File.Open(downloadTemp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                                    {
                                        // Copies in 80 KiB chunks. Progress example: 40 MB read of
                                        // 160 MB gives 0.25, reported as 25.
                                        var buffer = new byte[81920];
                                        long readSoFar = 0;
                                        int read;

                                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                        {
                                            await fs.WriteAsync(buffer, 0, read);
                                            readSoFar += read;

                                            if (totalBytes > 0)
                                            {
                                                double pct = (double)readSoFar / totalBytes;
                                                this.CurrentProgress = (int)(pct * 100);
                                                TrayAppMenu.Instance.ShowDownloadProgress(this.CurrentProgress);
                                            }
                                        }
                                    }
                                }

                                // The digest is rendered as lowercase hex without dashes:
                                // BitConverter gives "AB-12", which becomes "ab12". It is compared
                                // with the trimmed, lowercased manifest value, so case and
                                // surrounding spaces in the manifest do not matter.
                                if (!string.IsNullOrWhiteSpace(_expectedSha256))
                                {
                                    using (var sha = System.Security.Cryptography.SHA256.Create())
                                    using (var fsCheck = System.IO.File.OpenRead(downloadTemp))
                                    {
                                        var hash = BitConverter.ToString(sha.ComputeHash(fsCheck)).Replace("-", string.Empty).ToLowerInvariant();
                                        if (!string.Equals(hash, _expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                                            throw new InvalidDataException("Downloaded file SHA256 does not match manifest.");
                                    }
                                }

                                // Checked after the hash and before the move, so only a file that
                                // passes both checks gets the final name.
                                if (!IsAuthenticodeValid(downloadTemp))
                                    throw new InvalidDataException("Installer signature verification failed.");

                                // File.Move throws if DownloadFile already exists. That path was
                                // cleared above, and ResetFailedAttempt clears it again after any
                                // failed attempt.
                                RenameFinalDownload(downloadTemp, this.DownloadFile);

                                this.CurrentProgress = 100;
                                TrayAppMenu.Instance.ShowDownloadProgress(100);
                                TrayAppMenu.Instance.ShowUpdateAvailable(true, true);
                                // Enabling the reminder means the user is prompted again every
                                // eight hours until they install.
                                this.nagTimer.IsEnabled = true;

                                success = true;
                            }
                            catch (Exception ex)
                            {
                                // Clears the final-named file and the progress before the failure
                                // is recorded.
                                ResetFailedAttempt();
                                Logger.TrayApp.LogError(ex);

                                attempt++;
                                try
                                {
                                    // ensure folder exists so the failure log is written reliably
                                    System.IO.Directory.CreateDirectory(this.DownloadLocation);
                                    // One line per failed attempt, timestamped, with the exception
                                    // message. The line count is the attempt counter read by
                                    // StartUpdateAsync, by this method and by the next run.
                                    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — attempt {attempt} failed: {ex.Message}";
                                    File.AppendAllText(failureLog, line + Environment.NewLine);
                                }
                                catch { }

                                // At the cap the loop ends, and later calls refuse until the log
                                // is deleted, which CheckForUpdate does once that version is
                                // installed.
                                if (attempt >= MaxAttempts)
                                {
                                    TrayAppMenu.Instance.ShowDownloadFailed($"Failed to download update after {MaxAttempts} attempts. Updates are now disabled.");
                                }
                                else
                                {
                                    await Task.Delay(backoff);
                                    backoff *= 2;
                                }
                            }
                            finally
                            {
                                // Runs after every attempt: the flag is cleared and the temp file
                                // removed. After a successful move the temp path no longer exists,
                                // so nothing is deleted.
                                UPDATE_IN_PROGRESS = false;
                                if (downloadTemp != null && File.Exists(downloadTemp))
                                    File.Delete(downloadTemp);
                            }
                        }
                        return success;
                    }

                    // Blob path: authenticates with the account name and key. Without
                    // BlobConnectionURL, the account's default blob endpoint is built from the
                    // account name.
                    var sharedKeyCred = new StorageSharedKeyCredential(this.BlobAccountName, this.BlobAccountKey);
                    var serviceEndpoint = new System.Uri(
                        !string.IsNullOrWhiteSpace(this.BlobConnectionURL)
                            ? this.BlobConnectionURL.TrimEnd('/')
                            : $"https://{this.BlobAccountName}.blob.core.windows.net"
                    );

                    // Pins the storage service version and lets the SDK retry each request up to
                    // five times, with exponential delays from 1 up to 16 seconds. These retries
                    // run beneath the outer MaxAttempts loop.
                    BlobClientOptions clientOptions = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2020_10_02);
                    clientOptions.Retry.Mode = RetryMode.Exponential;
                    clientOptions.Retry.MaxRetries = 5;
                    clientOptions.Retry.Delay = TimeSpan.FromSeconds(1);
                    clientOptions.Retry.MaxDelay = TimeSpan.FromSeconds(16);
                    var blobServiceClient = new BlobServiceClient(serviceEndpoint, sharedKeyCred, clientOptions);
                    var containerClient = blobServiceClient.GetBlobContainerClient(this.BlobContainerName);

                    // The installer is looked up in the same folder as the manifest.
                    // VersionFileName "pro/v2/version.xml" gives "pro/v2/", so the blob is
                    // "pro/v2/Setup.exe"; a name without a slash uses the container root.
                    string relPath = this.VersionFileName.Contains("/")
                        ? this.VersionFileName.Substring(0, this.VersionFileName.LastIndexOf('/') + 1)
                        : string.Empty;
                    var blob = containerClient.GetBlobClient(relPath + this.UpdateFileName);
                    // A missing blob throws here, before the retry loop. It is logged by the outer
                    // catch but adds no line to the failure log.
                    var props = await blob.GetPropertiesAsync();

                    long requiredBytes = props.Value.ContentLength;
                    long freeBytes = new DriveInfo(Path.GetPathRoot(this.DownloadLocation)).AvailableFreeSpace;
                    if (freeBytes < requiredBytes)
                    {
                        TrayAppMenu.Instance.ShowInsufficientDiskSpace(requiredBytes, freeBytes);
                        this.nagTimer.IsEnabled = true;
                        return false;
                    }

                    this.DownloadFile = Path.Combine(this.DownloadLocation, this.UpdateFileName);
                    if (CheckForAlreadyDownloadedUpdate(this.DownloadFile))
                    {
                        this.nagTimer.IsEnabled = true;
                        TrayAppMenu.Instance.ShowUpdateAvailable(true, false);
                        this.CurrentProgress = 100;
                        return true;
                    }

                    if (!ClearDownloadDir(this.DownloadLocation, this.UpdateFileName))
                    {
                        TrayAppMenu.Instance.ShowFileLocked();
                        return false;
                    }

                    while (attempt < MaxAttempts && !success)
                    {
                        try
                        {
                            TrayAppMenu.Instance.ShowStartingDownload();
                            UPDATE_IN_PROGRESS = true;
                            downloadTemp = Path.GetTempFileName();
                            DOWNLOAD_EXITED_WITH_ERROR = false;

                            // The SDK download runs in the background and writes into the temp
                            // file. Only a failure is reported back, by setting
                            // DOWNLOAD_EXITED_WITH_ERROR; completion is detected by the polling
                            // loop below.
                            FireAndForgetWithExceptionHandling(
                                blob.DownloadToAsync(downloadTemp),
                                postSuccessCallback: () => { },
                                postErrorCallback: () =>
                                {
                                    DOWNLOAD_EXITED_WITH_ERROR = true;
                                    TrayAppMenu.Instance.ShowDownloadInterrupted();
                                }
                            );

                            var total = props.Value.ContentLength;
                            // Polls the temp file size every 100 ms and leaves the loop when the
                            // size reaches the blob's ContentLength or when the error flag is set.
                            while (!DOWNLOAD_EXITED_WITH_ERROR)
                            {
                                var tempInfo = new FileInfo(downloadTemp);
                                double pct = (double)tempInfo.Length / total;
                                this.CurrentProgress = (int)(pct * 100);
                                TrayAppMenu.Instance.ShowDownloadProgress(this.CurrentProgress);

                                if (pct >= 1.0)
                                    break;

                                await Task.Delay(100);
                            }
                            // A failed background download becomes an exception here, so it is
                            // counted and retried like any other failed attempt.
                            if (DOWNLOAD_EXITED_WITH_ERROR)
                                throw new IOException("Download task failed.");

                            if (!string.IsNullOrWhiteSpace(_expectedSha256))
                            {
                                using (var sha = System.Security.Cryptography.SHA256.Create())
                                using (var fs = System.IO.File.OpenRead(downloadTemp))
                                {
                                    var hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty).ToLowerInvariant();
                                    if (!string.Equals(hash, _expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                                        throw new InvalidDataException("Downloaded file SHA256 does not match manifest.");
                                }
                            }

                            if (!IsAuthenticodeValid(downloadTemp))
                                throw new InvalidDataException("Installer signature verification failed.");

                            RenameFinalDownload(downloadTemp, this.DownloadFile);

                            this.CurrentProgress = 100;
                            TrayAppMenu.Instance.ShowDownloadProgress(this.CurrentProgress);
                            TrayAppMenu.Instance.ShowUpdateAvailable(true, true);
                            this.nagTimer.IsEnabled = true;
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            ResetFailedAttempt();
                            Logger.TrayApp.LogError(ex);

                            attempt++;
                            try
                            {
                                // ensure folder exists so the failure log is written reliably
                                System.IO.Directory.CreateDirectory(this.DownloadLocation);
                                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — attempt {attempt} failed: {ex.Message}";
                                File.AppendAllText(failureLog, line + Environment.NewLine);
                            }
                            catch { }

                            if (attempt >= MaxAttempts)
                            {
                                TrayAppMenu.Instance.ShowDownloadFailed($"Failed to download update after {MaxAttempts} attempts. Updates are now disabled.");
                            }
                            else
                            {
                                await Task.Delay(backoff);
                                backoff *= 2;
                            }
                        }
                        finally
                        {
                            UPDATE_IN_PROGRESS = false;
                            if (downloadTemp != null && File.Exists(downloadTemp))
                                File.Delete(downloadTemp);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures outside the retry loops, such as the blob properties request or the
                    // disk checks, land here and count as no attempt.
                    Logger.TrayApp.LogError(ex);
                    success = false;
                }
                finally
                {
                    // Runs on every exit, including the early returns above, so the shared flags
                    // are reset and the reminder timer is re-enabled.
                    DOWNLOAD_EXITED_WITH_ERROR = false;
                    UPDATE_IN_PROGRESS = false;
                    this.nagTimer.IsEnabled = true;
                }

                return success;
            });
        }

        /// <summary>
        /// Downloads the blob straight into DownloadFile, with no temp file and no SHA-256 or
        /// Authenticode check. An existing file of that name is accepted as complete; otherwise
        /// every .exe in the download folder is deleted first. Progress is polled from the file's
        /// growing length.
        /// </summary>
        private Task<bool> DownloadUpdateInPlaceUnverifiedAsync()
        {
            return Task.Run(async () =>
            {
                bool returnValue = false;

                if (!CheckForInternetConnection())
                    return returnValue;

                try
                {
                    if (string.IsNullOrEmpty(this.UpdateFileName) || string.IsNullOrEmpty(this.DownloadLocation))
                        return false;

                    // CreateDirectory does nothing if the folder already exists.
                    Directory.CreateDirectory(this.DownloadLocation);

                    var sharedKeyCred = new StorageSharedKeyCredential(this.BlobAccountName, this.BlobAccountKey);
                    var serviceEndpoint = new System.Uri(
                        !string.IsNullOrWhiteSpace(this.BlobConnectionURL)
                            ? this.BlobConnectionURL.TrimEnd('/')
                            : $"https://{this.BlobAccountName}.blob.core.windows.net"
                    );
                    var blobServiceClient = new BlobServiceClient(serviceEndpoint, sharedKeyCred);
                    var containerClient = blobServiceClient.GetBlobContainerClient(this.BlobContainerName);

                    string updatePath = this.VersionFileName.Contains("/")
                        ? this.VersionFileName.Substring(0, this.VersionFileName.LastIndexOf("/") + 1)
                        : "";

                    var blockBlob = containerClient.GetBlobClient(updatePath + this.UpdateFileName);

                    this.DownloadFile = Path.Combine(this.DownloadLocation, this.UpdateFileName);

                    if (File.Exists(this.DownloadFile))
                    {
                        this.CurrentProgress = 100;
                        this.nagTimer.IsEnabled = true;
                        TrayAppMenu.Instance.ShowUpdateAvailable(true, false);
                        return true;
                    }

                    // Removes every .exe in the folder, not just the target name, before writing.
                    foreach (var file in Directory.EnumerateFiles(this.DownloadLocation, "*.exe"))
                    {
                        File.Delete(file);
                    }

                    TrayAppMenu.Instance.ShowStartingDownload();
                    UPDATE_IN_PROGRESS = true;

                    // The open stream is handed to the background download, while the loop below
                    // reads the file's length by path as it is being written.
                    using (var downloadStream = File.OpenWrite(this.DownloadFile))
                    {
                        FireAndForgetWithExceptionHandling(
                            blockBlob.DownloadToAsync(downloadStream),
                            postSuccessCallback: () => { },
                            postErrorCallback: () =>
                            {
                                DOWNLOAD_EXITED_WITH_ERROR = true;
                                TrayAppMenu.Instance.ShowDownloadInterrupted();
                            }
                        );

                        var props = await blockBlob.GetPropertiesAsync();

                        // Stops when the file reaches the blob's ContentLength or the error flag
                        // is set; the stream is closed when the using block ends.
                        while (!DOWNLOAD_EXITED_WITH_ERROR && new FileInfo(this.DownloadFile).Length < props.Value.ContentLength)
                        {
                            double percentDone = (double)new FileInfo(this.DownloadFile).Length / props.Value.ContentLength;

                            this.CurrentProgress = (int)(percentDone * 100.0);
                            TrayAppMenu.Instance.ShowDownloadProgress(this.CurrentProgress);

                            await Task.Delay(100);
                        }
                    }

                    if (!DOWNLOAD_EXITED_WITH_ERROR)
                    {
                        this.CurrentProgress = 100;
                        TrayAppMenu.Instance.ShowDownloadProgress(this.CurrentProgress);
                        TrayAppMenu.Instance.ShowUpdateAvailable(true, true);
                        this.nagTimer.IsEnabled = true;
                        returnValue = true;
                    }
                    else
                    {
                        returnValue = false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.TrayApp.LogError(ex);
                    returnValue = false;
                }
                finally
                {
                    UPDATE_IN_PROGRESS = false;
                    DOWNLOAD_EXITED_WITH_ERROR = false;
                }

                return returnValue;
            });
        }

        /// <summary>
        /// Downloads the blob into a temp file, then moves it to DownloadFile, with progress polled
        /// from the temp file's size; no hash or signature is checked. An existing installer of the
        /// target name is reused; otherwise every .exe in the folder is deleted before the
        /// download.
        /// </summary>
        private Task<bool> DownloadUpdateUnverifiedAsync()
        {
            return Task.Run(async () =>
            {
                BlobClient blockBlob;
                string downloadFileTemp = string.Empty;
                bool returnValue = false;

                if (!CheckForInternetConnection())
                    return returnValue;

                try
                {
                    // Created before the early checks, so the finally block can delete it on every
                    // return path.
                    downloadFileTemp = Path.GetTempFileName();

                    if (string.IsNullOrEmpty(this.UpdateFileName))
                        return returnValue;

                    if (string.IsNullOrEmpty(this.DownloadLocation))
                        return returnValue;

                    if (!Directory.Exists(this.DownloadLocation))
                        Directory.CreateDirectory(this.DownloadLocation);

                    var sharedKeyCred = new StorageSharedKeyCredential(this.BlobAccountName, this.BlobAccountKey);
                    var serviceEndpoint = new System.Uri(
                        !string.IsNullOrWhiteSpace(this.BlobConnectionURL)
                            ? this.BlobConnectionURL.TrimEnd('/')
                            : $"https://{this.BlobAccountName}.blob.core.windows.net"
                    );
                    var blobServiceClient = new BlobServiceClient(serviceEndpoint, sharedKeyCred);
                    var containerClient = blobServiceClient.GetBlobContainerClient(this.BlobContainerName);

                    string updatePath = "";
                    if (this.VersionFileName.Contains("/"))
                    {
                        int endIndex = this.VersionFileName.LastIndexOf("/");
                        // Same folder rule as the main blob path: "pro/v2/version.xml" gives
                        // "pro/v2/".
                        updatePath = this.VersionFileName.Substring(0, endIndex) + "/";
                    }

                    blockBlob = containerClient.GetBlobClient(updatePath + this.UpdateFileName);

                    this.DownloadFile = Path.Combine(this.DownloadLocation, this.UpdateFileName);

                    if (CheckForAlreadyDownloadedUpdate(this.DownloadFile))
                    {
                        this.nagTimer.IsEnabled = true;
                        TrayAppMenu.Instance.ShowUpdateAvailable(true, false);
                        this.CurrentProgress = 100;
                        return true;
                    }

                    if (!ClearDownloadDir(this.DownloadLocation))
                    {
                        TrayAppMenu.Instance.ShowFileLocked();
                        return false;
                    }

                    Splat.LogHost.Log(this).Debug("Attempting to download {0}", this.DownloadFile);

                    TrayAppMenu.Instance.ShowStartingDownload();
                    UPDATE_IN_PROGRESS = true;
                    await Task.Delay(10);

                    FireAndForgetWithExceptionHandling(
                        blockBlob.DownloadToAsync(downloadFileTemp),
                        postSuccessCallback: () => { },
                        postErrorCallback: () =>
                        {
                            DOWNLOAD_EXITED_WITH_ERROR = true;
                            TrayAppMenu.Instance.ShowDownloadInterrupted();
                        }
                    );

                    // Polling runs in its own task. A failure to read the blob properties returns
                    // false instead of throwing.
                    bool downloadCompletedSuccessfully = await Task.Run(async () =>
                    {
                        try
                        {
                            var blob = await blockBlob.GetPropertiesAsync();

                            while (!DOWNLOAD_EXITED_WITH_ERROR)
                            {
                                FileInfo tempFileInfo = new FileInfo(downloadFileTemp);
                                double percentDone = (double)tempFileInfo.Length / blob.Value.ContentLength;

                                this.CurrentProgress = (int)(percentDone * 100.0);
                                TrayAppMenu.Instance.ShowDownloadProgress(this.CurrentProgress);

                                await Task.Delay(100);

                                // The check follows the delay, so one extra 100 ms wait happens
                                // after the size reaches 100 %.
                                if (percentDone >= 1.00)
                                    break;
                            }

                            return !DOWNLOAD_EXITED_WITH_ERROR;
                        }
                        catch (Exception ex)
                        {
                            Logger.TrayApp.LogError(ex);
                            return false;
                        }
                    });

                    await Task.Delay(50);

                    if (downloadCompletedSuccessfully)
                    {
                        this.CurrentProgress = 100;
                        TrayAppMenu.Instance.ShowDownloadProgress(100);
                        // The move happens after 100 % is shown. If it throws, the outer catch
                        // logs it and the method returns false.
                        RenameFinalDownload(downloadFileTemp, this.DownloadFile);
                        await Task.Delay(50);
                        TrayAppMenu.Instance.ShowUpdateAvailable(true, true);
                        this.nagTimer.IsEnabled = true;
                        Splat.LogHost.Log(this).Debug("Download Successful");
                        returnValue = true;
                    }
                    else
                    {
                        TrayAppMenu.Instance.ShowDownloadInterrupted();
                        await Task.Delay(2000);
                        returnValue = false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.TrayApp.LogError(ex);
                    returnValue = false;
                }
                finally
                {
                    DOWNLOAD_EXITED_WITH_ERROR = false;
                    UPDATE_IN_PROGRESS = false;
                    this.nagTimer.IsEnabled = true;

                    // Removes the temp file on every exit; after a successful move it no longer
                    // exists at that path.
                    if (File.Exists(downloadFileTemp))
                        File.Delete(downloadFileTemp);
                }

                return returnValue;
            });
        }

        /// <summary>
        /// Awaits a task that the caller does not wait for, running postErrorCallback and logging
        /// when the task throws. Because it is async void, a fault in the task does not reach the
        /// caller. ConfigureAwait(false) makes the callbacks run on a thread-pool thread, not the
        /// UI thread.
        /// </summary>
        public static async void FireAndForgetWithExceptionHandling(
            System.Threading.Tasks.Task task,
            Action postSuccessCallback = null,
            Action postErrorCallback = null)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                postErrorCallback?.Invoke();
                Logger.TrayApp.LogError(ex);
            }
            postSuccessCallback?.Invoke();
        }

        /// <summary>
        /// Moves the temp file to its final name. File.Move throws if the destination exists, and
        /// the rethrow passes that on unchanged.
        /// </summary>
        private static void RenameFinalDownload(string srcPath, string destPath)
        {
            try
            {
                File.Move(srcPath, destPath);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Treats the mere presence of a file at path as a finished download; no size, hash or
        /// signature is checked. File.Exists returns false rather than throwing on invalid paths.
        /// </summary>
        public static bool CheckForAlreadyDownloadedUpdate(string path)
        {

            try
            {
                if (File.Exists(path))
                    return true;
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// After a failed download attempt: no installer is left (the next attempt renames onto its
        /// name) and no 100 % is reported.
        /// </summary>
        private void ResetFailedAttempt()
        {
            ClearDownloadDir(this.DownloadLocation, this.UpdateFileName);
            this.CurrentProgress = 0;
            this.DownloadStatus = DownloadStatusEnum.Reset;
        }

        /// <summary>
        /// Deletes every .exe directly in path. The first deletion that fails stops the loop and
        /// returns false, leaving the earlier deletions done. A missing folder also gives false.
        /// </summary>
        private static bool ClearDownloadDir(string path)
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(path, "*.exe"))
                {
                    File.Delete(file);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.TrayApp.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes only path/expectedFileName. A blank name returns true without deleting, and a
        /// missing file is not an error.
        /// </summary>
        private static bool ClearDownloadDir(string path, string expectedFileName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(expectedFileName)) return true;
                var target = Path.Combine(path, expectedFileName);
                if (File.Exists(target))
                    File.Delete(target);
                return true;
            }
            catch (Exception ex)
            {
                Logger.TrayApp.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// True when the file's Authenticode signature matches its contents (WinVerifyTrust), its
        /// signer is the publisher that signed this program, and the signer's chain builds.
        /// </summary>
        private static bool IsAuthenticodeValid(string filePath)
        {
            try
            {
                // CreateFromSignedFile throws on an unsigned file, so that case ends in the catch
                // as false.
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                // The reference signer is this assembly's own signature. If the assembly itself is
                // not signed, this throws and every installer is rejected.
                var publisher = new X509Certificate2(X509Certificate.CreateFromSignedFile(typeof(AppUpdateService).Assembly.Location));
                var chain = new X509Chain();
                // Online revocation checking covers every certificate except the root, waiting up
                // to 15 seconds for revocation data. With NoFlag no chain error is ignored, so
                // revocation data that cannot be fetched makes Build return false.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
                // Evaluated in order with short-circuiting: the WinVerifyTrust check first, then
                // an exact Subject string match, then the chain build.
                return IsSignatureIntact(filePath) && cert.Subject == publisher.Subject && chain.Build(cert);
            }
            catch (Exception ex)
            {
                Logger.TrayApp.LogError(ex);
                return false;
            }
        }

        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Returns zero when the file verifies under the given policy; any other value is treated
        /// as failure. LPStruct passes the Guid by pointer, as the native function expects.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

        /// <summary>
        /// Managed mirror of the native file-info structure. Field order and sizes must match it,
        /// and the path is marshalled as a Unicode string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Managed mirror of the native trust-data structure. The layout is sequential, so the
        /// field order must not change; fields not set are passed as zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// WinVerifyTrust with the generic Authenticode policy, no UI (2), on a file (1): false when
        /// the file was altered after signing or its signature is not trusted.
        /// </summary>
        private static bool IsSignatureIntact(string filePath)
        {
            // cbStruct carries the marshalled size, which the native side uses to recognise the
            // structure layout.
            var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = filePath };
            // Unmanaged copy, because WinTrustData refers to the file info only through the pFile
            // pointer.
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new WinTrustData { cbStruct = Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                // pFile must stay allocated until the native call returns, which the finally block
                // below ensures.
                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of the path string made by
                // StructureToPtr before the block itself is freed.
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// Reads an entire file into memory. This FileStream constructor opens the file for both
        /// reading and writing, so it needs write permission, and it throws on a missing file.
        /// </summary>
        public static byte[] FileToByteArray(string sourceFile)
        {
            using (System.IO.FileStream fs = new System.IO.FileStream(sourceFile, System.IO.FileMode.Open))
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    fs.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
