/*
 * Collects licensing and usage events, stores them in an encrypted file on disk, and uploads them
 * in batches to a license portal. The portal replies with an expiry date and plan details, which
 * feed back into the licensing state. Each public Log method builds a payload and appends it
 * through SaveEventAsync under a shared save semaphore, and many of them then call SendData.
 * SendData first handshakes with the portal, then holds both semaphores while it reads, posts and
 * deletes the stored batch. A timer started by the constructor uploads again once a day has passed
 * since the last successful send. The same singleton also requests trial keys, asks the portal to
 * e-mail the license key, and gathers hardware facts for upgrade events.
 */
using Microsoft.IdentityModel.Tokens;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Fennedor.Helpers;
using IO = Fennedor.Helpers.IO;
using Properties = Fennedor.Reactiv.Controls.Properties;
using Fennedor.Interfaces;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.MachineConfig;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Services.WindowsServices;
using Fennedor.ViewModels;
using System.Reactive.Threading.Tasks;
using System.Text;
using CefSharp;

namespace Fennedor.Reactiv.ProxyClasses
{
    /// <summary>
    /// Outcome of a trial-key request. SendForTrialKey and SendForMivatixTrialKey map the HTTP
    /// status, the response text and the result of token decoding onto these values, and both turn
    /// any thrown exception into FailedToConnect.
    /// </summary>
    public enum TrialKeyResult
    {
        Valid = 0,
        Invalid = 1,
        AlreadyExists = 2,
        FailedToConnect = 3,
        KeyDecryptError = 4,
        TrialKeyEmptyError = 5,
        TrialExistWithProduct = 6
    }

    /// <summary>
    /// Reached only through the static Instance, because the constructor is private. Every caller
    /// therefore shares one key, one timer and one upload flag.
    /// </summary>
    public class EventLogHelper : ReactiveObject, ILicensePortalProxy, IEnableLogger
    {
        /****************************************/
        /************ Class Members *************/
        /****************************************/
        #region Class Members
        private static readonly SemaphoreSlim asyncSendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the encrypted log file. SaveEventAsync holds it while it appends, and SendData
        /// holds it together with the send semaphore from reading the file until deleting it. Both
        /// semaphores are static with a count of one, so at most one save or send touches the file
        /// at a time.
        /// </summary>
        private static readonly SemaphoreSlim asyncSaveLock = new SemaphoreSlim(1, 1);
        private readonly PlayerSettings PlayerSettings = Locator.Current.GetService<PlayerSettings>();
        private readonly Crypto Crypto = Locator.Current.GetService<Crypto>();
        /// <summary>
        /// Static and declared above Instance. Static field initializers run in textual order, so
        /// this field is already set when constructing Instance calls GetPKey on it. Moving
        /// Instance above this line would leave it null at that point.
        /// </summary>
        private static readonly LicensingService LicensingService = Locator.Current.GetService<LicensingService>();
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// One day. The timer handler uploads only when the last successful send is older than
        /// this.
        /// </summary>
        private readonly TimeSpan MinLoggingTime = new TimeSpan(1, 0, 0, 0);
        /// <summary>
        /// One hour between timer ticks.
        /// </summary>
        private readonly TimeSpan LoggingpollTime = new TimeSpan(1, 0, 0);
        private readonly string loggingUrl;
        private readonly string trialLicenseUrl;
        private readonly string emailKeyUrl;
        /// <summary>
        /// Used in place of the portal events address when SendData is called with useLocal set to
        /// true.
        /// </summary>
        private readonly string localLoggingUrl = "http://localhost:3000/api/events";
        private readonly string productID;
        /// <summary>
        /// Written by SendData on a pool thread and polled by the shutdown callback on another
        /// thread. It is set only while an existing log file is being uploaded.
        /// </summary>
        private volatile bool savingOrSendingData = false; // Flag to track if saving is in progress
        /// <summary>
        /// Timer subscription. It stays null until InitSendDataOnInterval finishes its first
        /// handshake, and the shutdown callback disposes and clears it.
        /// </summary>
        private IDisposable sendDataDisp;
        /// <summary>
        /// Stops timer handlers from overlapping. A tick that finds it true returns without doing
        /// anything.
        /// </summary>
        private bool refreshInProgress = false;
        /// <summary>
        /// Holds the product key in the form produced by Crypto.Encrypt. It is read and written
        /// only through TheKey.
        /// </summary>
        private string _TheKey;
        public bool SavingOrSendingData => savingOrSendingData;

        /// <summary>
        /// In milliseconds. Every portal request passes it to a CancellationTokenSource, and the
        /// constructor's settings subscription replaces the default with the clamped setting.
        /// </summary>
        public int UploadTimeout { get; private set; } = 60000; //Default to 60 Seconds

        /// <summary>
        /// Serializes the read-append-write cycle on the debug JSON copy in RecordDebugData.
        /// </summary>
        private readonly ReaderWriterLockSlim debugLock = new ReaderWriterLockSlim();

        /// <summary>
        /// The encrypted event batch, shared by SaveEventAsync, SendData and PurgeLogsAsync.
        /// </summary>
        public static string SaveLogPath { get; } = System.IO.Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "ReactivData.dat");

        /// <summary>
        /// A plain JSON copy of each saved event. RecordDebugData writes it on test builds only,
        /// and it is deleted along with the main file after a successful upload.
        /// </summary>
        public static string SaveDebugLogPath { get; } = System.IO.Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "ReactivData_Debug.dat.json");

        private readonly object saveDataLock = new object();

        public static EventLogHelper Instance { get; } = new EventLogHelper();
        /// <summary>
        /// Reply body for both handshakes and uploads. Only the expiry string and the plan object
        /// are read from it.
        /// </summary>
        private class EventResponse
        {
            public string ExpiryDate { get; set; }
            public ZoHoPlan ZohoPlan { get; set; }
        }

        /// <summary>
        /// Request body for both trial requests. Json.NET writes each property under its declared
        /// name except ComputerID, which goes out as computerID. The standard trial request leaves
        /// SerialNumber and EDID unset.
        /// </summary>
        private class TrialData
        {
            public string ProductEncoded { get; set; }
            public string Email { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }

            [JsonProperty("computerID")]
            public string ComputerID { get; set; }
            public string SerialNumber { get; set; }
            public EdidData EDID { get; set; }
            public string Vendor { get; set; }
            public string ReactivBuild { get; set; }
        }

        /// <summary>
        /// EDID details of the display chosen in the activation dialog. GetEDID turns every field
        /// into text.
        /// </summary>
        private class EdidData
        {
            public string Loaded { get; set; }

            public string ModelName { get; set; }

            public string SerialNumber { get; set; }

            public string VendorCode { get; set; }

            public string ManufacturerProductCode { get; set; }

            public string VendorName { get; set; }

            public string Digital { get; set; }

            public string SyncOnGreen { get; set; }

            public string CompositeSync { get; set; }

            public string Physical { get; set; }
        }
        /// <summary>
        /// Body for EmailLicenseKey. It carries only the signed token for the current key.
        /// </summary>
        private class KeyRequest
        {
            public string ProductKeyEncoded { get; set; }
        }
        #endregion Class Members

        /******************************************/
        /************ Constructor Logic ***********/
        /******************************************/
        #region Constructor Logic

        private EventLogHelper()
        {
            // The result is used without a null check, so the shutdown service must be registered
            // with the locator before Instance is first touched.
            var appShutdown = Locator.Current.GetService<Services.IApplicationShutdownService>(); 
            // The timer is disposed first so that no new upload starts after shutdown begins. The
            // returned task then waits while an upload is in flight.
            appShutdown.RegisterShutdownCallbackAsync(x=>
            {
                sendDataDisp?.Dispose();
                sendDataDisp = null;
                return Task.Run(async () =>
                {
                    // While an upload is running, the loop awaits eleven one-second delays (i runs
                    // from 10 down to 0) and then breaks. Shutdown therefore waits about eleven
                    // seconds at most, whether or not the upload has finished. With no upload
                    // running, the task completes at once.
                    while (savingOrSendingData)
                    {
                        for (int i = 10; i >= 0; i--) await Task.Delay(1000);
                        break;
                    }
                });
            });

            // Logic to Stop Reactiv taking too long waiting for Logging server to response
            if (this.PlayerSettings != null)
            {
                this.PlayerSettings.WhenAnyValue(x => x.ReactvPortalAPI_TimeOut)
                    .Subscribe(x =>
                    {
                        // Clamps the setting to between 5 and 120 seconds before converting it to
                        // milliseconds. For example, 2 becomes 5000, 30 becomes 30000 and 300
                        // becomes 120000.
                        int unclampedTimeout = Math.Min(Math.Max(x, 5), 120);
                        UploadTimeout = unclampedTimeout * 1000;
                    })
                    .DisposeWith(disposables);
            }

            // Seeds the key from the licensing suite. A blank result leaves TheKey null, and every
            // SaveEventAsync call is then skipped until a key is assigned.
            TheKey = LicensingService.TurboActivateSuite.GetPKey(true);

            var isWallSku = AppInfo.Instance.IsWallSku;

            // Picks the product ID. A wall SKU with the wall-specific license setting gets the
            // wall ID. Otherwise an IWB or wall SKU gets the IWB ID, test or production depending
            // on the build. Anything else gets the laptop ID. Only the IWB branch distinguishes
            // test builds.
            if (isWallSku && Properties.Settings.Default.UseWallSpecificLicense)
                productID = Properties.Settings.Default.PROD_WALL_ID;
            else
                if (AppInfo.Instance.ProductSku == ProductSku.IWB || isWallSku)
                productID = AppInfo.Instance.IsTestSku ? Properties.Settings.Default.TEST_IWB_ID : Properties.Settings.Default.PROD_IWB_ID;
            else
                productID = Properties.Settings.Default.PROD_LAPTOP_ID;

            // Test builds use the staging portal for all three endpoints. GetBaseLicensePortalURL
            // derives its result from loggingUrl, so it follows the same choice.
            if (AppInfo.Instance.IsTestSku)
            {
                loggingUrl = "https://portal-stage.example/api/events";
                trialLicenseUrl = "https://portal-stage.example/api/trial";
                emailKeyUrl = "https://portal-stage.example/api/event/emailKey";
            }
            else
            {
                loggingUrl = "https://portal.example/api/events";
                trialLicenseUrl = "https://portal.example/api/trial";
                emailKeyUrl = "https://portal.example/api/event/emailKey";
            }

            // Not awaited, so the constructor returns before the first handshake completes and
            // before the timer exists.
            InitSendDataOnInterval().Forget();
        }

        private async Task InitSendDataOnInterval()
        {
            // The handshake runs before the timer is created, so plan state is refreshed at
            // startup even when no upload is due.
            await FetchZohoPlanStatus();
            // StartWith emits once immediately, and Delay shifts every emission by one minute. The
            // first check therefore comes about a minute after the handshake, and later checks
            // follow hourly. The emitted values are ignored.
            sendDataDisp = Observable
                .Interval(LoggingpollTime)
                .StartWith(Environment.TickCount)
                .Delay(TimeSpan.FromMinutes(1))
                .Subscribe(async x => await SendEventsOnIntervalHandler());
        }

        private Task SendEventsOnIntervalHandler()
        {
            return Task.Run(async () =>
            {
                if (refreshInProgress)
                    return;

                refreshInProgress = true;
                // Compared against the one-day minimum. A last send 23 hours ago skips this tick,
                // while 25 hours ago triggers an upload.
                var logTime = PlayerSettings.SystemUpdateData.LastLogTime;

                if (logTime.Add(MinLoggingTime) < DateTime.Now)
                {
                    // A failed upload is retried once after one second, and the retry's result is
                    // not checked. Failure leaves LastLogTime unchanged, so the next hourly tick
                    // tries again.
                    if (await SendData(false) == false)
                    {
                        await Task.Delay(1000);
                        await SendData(false);
                    }
                }
                refreshInProgress = false;
            });
        }
        #endregion Constructor Logic

        /****************************************/
        /**************** Events ****************/
        /****************************************/
        #region Events
        public event EventHandler<string> ExpiryDateChanged;
        #endregion Events

        /******************************************/
        /************ Public Functions ************/
        /******************************************/
        #region Public Functions
        public Task<bool> LogActivationAsync(string key)
        {
            // Runs on the thread pool so that a caller on the UI thread is not blocked by the save
            // and the upload.
            return Task.Run(async () =>
            {
                await Fennedor.Helpers.UIThreadHelper.RunAsync(() =>
                {
                    // The IP address and computer ID are written into the activation data on the
                    // UI thread, because that same object is saved as the event payload on the
                    // next lines.
                    PlayerSettings.ActivationData.Data.IPAddress = GetIPAddress();
                    PlayerSettings.ActivationData.Data.ComputerID = ServiceManager.Windows.WindowsID;
                });
                
                // The new key is adopted before saving, so the activation event is signed with it.
                // SaveEventAsync then discards any stored events that were signed with a different
                // key.
                TheKey = key;
                await SaveEventAsync(EventLogType.Activation, PlayerSettings.ActivationData.Data, TheKey);
                // Activation also records a system snapshot. Both events then go out in one
                // upload, and its result is returned.
                await LogSystemUpgradeAsync(); // Log WindowsUpgrade Also
                return await SendData(key, false);
            });
        }

        public Task<bool> LogFailedActivationAsync(string key, ActivationResultEnum reason)
        {
            return Task.Run(async () =>
            {
                // The rejected key itself signs the event and is used for the handshake. If the
                // portal rejects that handshake, SendData returns false and the event stays on
                // disk.
                await SaveEventAsync(EventLogType.FailedActivation, reason.ToString(), key);
                return await SendData(key, false);
            });
        }

        public Task<bool> LogDeactivationAsync()
        {
            return Task.Run(async () =>
            {
                // Records the event under the current key. TheKey is not cleared here.
                await SaveEventAsync(EventLogType.Deactivation, TheKey);
                return await SendData(TheKey, false);
            });
        }

        public Task<bool> LogFailedDeactivationAsync(DeactivateResultEnum reason)
        {
            return Task.Run(async () =>
            {
                await SaveEventAsync(EventLogType.FailedDeactivation, reason.ToString(), TheKey);
                return await SendData(TheKey, false);
            });
        }

        public Task LogSystemUpgradeAsync()
        {
            return Task.Run(async () =>
            {
                // GetConfigData queries WMI and the registry on this pool thread before the event
                // is appended.
                await SaveEventAsync(EventLogType.Upgrade, GetConfigData(), TheKey);
                // Execute on UI Thread, to Prevent "InvalidOperationExceptions" being thrown and caught 
                await Fennedor.Helpers.UIThreadHelper.RunAsyncEx(() =>
                {
                    // The stored Windows version is updated only after the snapshot event has been
                    // saved.
                    PlayerSettings.SystemUpdateData.WindowsVersion = PlayerSettings.SystemUpdateData.GetWindowsVersion();
                }, DispatcherPriority.ContextIdle);

            });
        }

        public Task LogCrashAsync(CrashReportData crashData)
        {
            return Task.Run(async () =>
            {
                // Each exception is reduced to a dictionary holding its message and stack trace,
                // so the payload serializes to plain JSON objects.
                var exceptionList = new List<object>(crashData.Exceptions.Count);

                foreach (CrashReportExceptionData exceptionReport in crashData.Exceptions)
                {
                    var eceptionDictionaryData = new Dictionary<string, object>(crashData.Exceptions.Count)
                    {
                        { "Message", exceptionReport.Message },
                        { "StackTrace", exceptionReport.StackTrace }
                    };
                    exceptionList.Add(eceptionDictionaryData);
                }

                // When the ReleaseId value is absent, the default empty string is used.
                var releaseId = Microsoft.Win32.Registry.GetValue(
                        "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
                        "ReleaseId",
                        "").ToString();

                var reactivBuild = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;

                var dataDictionary = new Dictionary<string, object>()
                {
                    { "CrashId", crashData.CrashId.ToString() },
                    { "ThrownExceptions", exceptionList },
                    { "ContactMessage", crashData.Contact.Description.ToString() },
                    { "Is64Bit", Environment.Is64BitOperatingSystem.ToString() },
                    { "osVersion", Environment.OSVersion.VersionString },
                    { "processorCount", Environment.ProcessorCount.ToString() },
                    { "WindowsRelease", releaseId },
                    { "ScreenInfo", Fennedor.Helpers.Screen.AllScreens },
                    { "ReactivBuild", reactivBuild }
                };

                // Saved under TheKey. With no key, nothing is stored, although SendData is still
                // attempted.
                await SaveEventAsync(EventLogType.Crash, dataDictionary, TheKey);
                // The upload result is discarded. If the upload fails, the crash event stays in
                // the file for a later send.
                await SendData(TheKey, false);
            });
        }

        /// <summary>
        /// Null statistics record nothing. Passing sendData as false stores the event and leaves
        /// the upload to the timer or to the next send.
        /// </summary>
        public async Task LogPresentationEndAsync(IPresentationStatistics statistics, bool sendData = true)
        {
            if (statistics != null)
            {
                await SaveEventAsync(EventLogType.OnPresentationEnd, statistics, TheKey);
                if (sendData)
                {
                    await SendData(false);
                }
            }
        }

        public async Task LogHuddleEndAsync(BasicEventStatistics statistics)
        {
            if (statistics != null)
            {
                // Huddle and screen-record events are only stored. They reach the portal with
                // whichever upload happens next.
                statistics.Update();
                await SaveEventAsync(EventLogType.Huddle, statistics, TheKey);
            }
        }

        public async Task LogScreenRecordEndAsync(BasicEventStatistics statistics)
        {
            if (statistics != null)
            {
                statistics.Update();
                await SaveEventAsync(EventLogType.ScreenRecord, statistics, TheKey);
            }
        }

        public async Task LogStartupAsync()
        {
            // The startup event is saved first. CheckUpdate may then add upgrade events and
            // trigger an upload.
            await SaveEventAsync(EventLogType.Startup, TheKey);
            await CheckUpdate(); // Check if ReactivUpdated
        }

        public void LogExit()
        {
            // Blocks the calling thread for at most one second. If the save has not finished by
            // then, exit continues and the Close event may not reach the file.
            SaveEventAsync(EventLogType.Close, TheKey).Wait(1000);
        }
        #endregion Public Functions

        /// <summary>
        /// Posts a one-event batch (signed key, timestamp, build) to the events endpoint to confirm
        /// that the portal accepts the key, and refreshes plan state from the reply. It returns
        /// true only for a success status whose expiry is "Never", "0", blank or parseable as a
        /// date. A null key, any other status, an unparseable expiry or any exception gives false.
        /// </summary>
        public Task<bool> HandshakeServer(string key)
        {
            return Task.Run(async () =>
            {
                if (key is null) return false;

                try
                {
                    var encodedKey = EncryptKey(key);

                    var eventList = new List<object>();
                    // Built with the same fields and date pattern as stored events, so the portal
                    // receives the same shape it gets from a real upload.
                    var appEvent = new Dictionary<string, object>()
                    {
                        { "ProductKeyEncoded", encodedKey },
                        { "DateTime", DateTime.Now.ToUniversalString("dd/MM/yyyy HH:mm:ss") },
                        { "ReactivBuild", GetReactivVersion() }
                    };

                    eventList.Add(appEvent);

                    var dataToSend = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        Events = eventList
                    });

                    var byteArrayContent = Encoding.UTF8.GetBytes(dataToSend);

                    using var byteContent = new ByteArrayContent(byteArrayContent);
                    byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var client = new HttpClient();

                    // The request is cancelled after UploadTimeout milliseconds. The resulting
                    // exception is caught below and yields false.
                    using var cancelToken = new CancellationTokenSource(UploadTimeout);

                    using HttpResponseMessage response = await client.PostAsync(loggingUrl, byteContent, cancelToken.Token);

                    if (response.IsSuccessStatusCode)
                    {
                        var rawResponse = await response.Content.ReadAsStringAsync();

                        var eventResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<EventResponse>(rawResponse);
                        // Plan state is updated from every successful reply, even one whose expiry
                        // later fails the check.
                        GetZohoPlanStatus(eventResponse);

                        var expiryDate = eventResponse.ExpiryDate;

                        if (expiryDate == "Never" || expiryDate == "0" || string.IsNullOrWhiteSpace(expiryDate))
                        {
                            return true;
                        }

                        // The parsed date is discarded here. Only parseability matters, and
                        // SendData does the comparison with the stored expiry.
                        if (DateTime.TryParse(expiryDate, out _))
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Parse the events response for 'zohoplan' details, and update the plan details held by <see cref="AppInfo"/>
        /// </summary>
        /// <param name="er"> Destructured json response from event response</param>
        private static void GetZohoPlanStatus(EventLogHelper.EventResponse er) =>
            Fennedor.Helpers.UIThreadHelper.Run(() =>
            {
                // Runs on the UI thread. The plan object is replaced wholesale, even when the
                // reply carries none.
                AppInfo.Instance.ZohoPlan = er.ZohoPlan;

                // Without a plan or a plan code the type becomes Undefined. Otherwise the
                // cancelled flag is true for status "cancelled" or "non_renewing", compared after
                // ToLower.
                if (AppInfo.Instance.ZohoPlan != null && !string.IsNullOrWhiteSpace(AppInfo.Instance.ZohoPlan.PlanCode))
                {
                    (AppInfo.Instance.ZohoPlanCancelled) =
                        AppInfo.Instance.ZohoPlan.Status.ToLower() == "cancelled" ||
                        AppInfo.Instance.ZohoPlan.Status.ToLower() == "non_renewing";


                    // Plan codes must match exactly, including case. For example, "RSPRO-1Week"
                    // gives Weekly but "RSPRO-1week" gives Undefined.
                    AppInfo.Instance.ZohoPlanType =
                        (AppInfo.Instance.ZohoPlan.PlanCode) switch
                        {
                            "RSIWB-Trial" => ZoHoPlanType.Trial,
                            "RSPRO-Trial" => ZoHoPlanType.Trial,
                            "RSPRO-1Week" => ZoHoPlanType.Weekly,
                            "RSIWB-1month" => ZoHoPlanType.Monthly,
                            "RSPRO-1month" => ZoHoPlanType.Monthly,
                            "RSIWB-12month" => ZoHoPlanType.Yearly,
                            "RSPRO-12month" => ZoHoPlanType.Yearly,
                            "Invoiced" => ZoHoPlanType.Invoiced,
                            _ => ZoHoPlanType.Undefined
                        };
                }
                else { AppInfo.Instance.ZohoPlanType = ZoHoPlanType.Undefined; }

                // Licensing observers are notified after every processed reply, whether or not
                // anything changed.
                LicensingService.FireLicenseRefreshedObservable();
            });

        public Task<bool> SendData(bool useLocal = false)
        {
            return SendData(TheKey, useLocal);
        }

        // Added simple method to force a HandShake to extract any new data.
        public Task<bool> FetchZohoPlanStatus()
        {
            // Without a key this returns false and makes no network call.
            if (!string.IsNullOrWhiteSpace(TheKey))
                return HandshakeServer(TheKey);

            return Task.FromResult(false);
        }

        /// <summary>
        /// Uploads the whole stored batch after a successful handshake with key. When the upload is
        /// accepted with a usable expiry, it stamps LastLogTime and deletes both log files. It
        /// returns false when the handshake fails (nothing is read), when no log file exists, on
        /// any status other than 200, on an unparseable expiry, or on any exception.
        /// </summary>
        public Task<bool> SendData(string key, bool useLocal = false)
        {
            return Task.Run(async () =>
            {
                LogHost.Log(this).Info(
                    $"SendData Called, UseLocalServer? {useLocal}");

                if (await HandshakeServer(key))
                {
                    try
                    {
                        // Waits synchronously, occupying a pool thread. The send semaphore is
                        // taken before the save semaphore, and SaveEventAsync takes only the save
                        // semaphore, so keep this order in any new code.
                        asyncSendLock.Wait();
                        // Saves wait while the stored log is read, posted and purged.
                        asyncSaveLock.Wait();
                        // Without a log file, licensing is refreshed anyway and the call returns
                        // false. The timer handler then retries once.
                        if (IO.File.Exists(SaveLogPath))
                        {
                            LogHost.Log(this).Info(
                                $"Log file {SaveLogPath} Exists");
                            
                            savingOrSendingData = true; // Set flag indicating saving or sending is in progress

                            var data = IO.File.ReadAllText(SaveLogPath);
                            // The stored batch is decrypted and embedded unchanged under Events,
                            // so the body has the same shape as the handshake body.
                            var rawData = Crypto.Decrypt(data);

                            var dataToSend = Newtonsoft.Json.JsonConvert.SerializeObject(new
                            {
                                Events = Newtonsoft.Json.JsonConvert.DeserializeObject(rawData)
                            });

                            LogHost.Log(this).Info(
                                $"\nDataToSend to send: {dataToSend.Length} characters");

                            var byteArrayContent = Encoding.UTF8.GetBytes(dataToSend);

                            using var byteContent = new ByteArrayContent(byteArrayContent);
                            byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                            bool succeeded = false;

                            using var client = new HttpClient();
                            // useLocal affects only this upload. The handshake above always goes
                            // to the portal address.
                            var logPath = useLocal ? localLoggingUrl : loggingUrl;

                            LogHost.Log(this).Info(
                                $"\nLogPath: {logPath}");

                            using var cancelToken = new CancellationTokenSource(UploadTimeout);

                            using HttpResponseMessage response = await client.PostAsync(
                                logPath,
                                byteContent,
                                cancelToken.Token);

                            LogHost.Log(this).Info(
                                $"\nResponse after Event Log: {response.StatusCode}");

                            // Only an exact 200 counts here, although the handshake accepts any
                            // success status.
                            succeeded = (response.StatusCode == HttpStatusCode.OK);

                            if (succeeded)
                            {
                                var eventResponse = Newtonsoft.Json.JsonConvert
                                    .DeserializeObject<EventResponse>(await response.Content.ReadAsStringAsync());

                                var expiryDate = eventResponse.ExpiryDate;

                                LogHost.Log(this).Info(
                                    $"\nExpiryDate from Response: {expiryDate}");

                                // When TheKey is null, expiry handling is skipped and the upload
                                // counts as successful on the status alone.
                                if (TheKey != null)
                                {
                                    // A reply with no expiry refreshes licensing only if it
                                    // currently holds an expiry. A license that already has none
                                    // triggers no refresh.
                                    if (expiryDate == "Never" ||
                                        expiryDate == "0" ||
                                        string.IsNullOrWhiteSpace(expiryDate))
                                    {
                                        if (LicensingService.SuiteKeyData.HasExpiry)
                                        {
                                            LicensingService.UpdateExpiryViaActivation();
                                            ExpiryDateChanged?.Invoke(this, expiryDate);
                                        }
                                    }
                                    else
                                    {
                                        if (DateTime.TryParse(expiryDate, out var expiryDateTime))
                                        {
                                            // A bare calendar date parses to 00:00:00. Adding
                                            // 23:59:59 turns it into the last second of that day,
                                            // which is then compared with the stored activation
                                            // end date.
                                            expiryDateTime = expiryDateTime.Add(new TimeSpan(23, 59, 59));
                                            if (!LicensingService.SuiteKeyData.HasExpiry || LicensingService.SuiteKeyData.ActivationEndDate != expiryDateTime)
                                            {
                                                LicensingService.UpdateExpiryViaActivation();
                                                ExpiryDateChanged?.Invoke(this, expiryDate);
                                            }
                                        }
                                        else
                                        {
                                            // An unparseable expiry marks the upload as failed, so
                                            // the batch stays on disk for another attempt.
                                            ExpiryDateChanged?.Invoke(this, "Couldn't parse date");
                                            succeeded = false;
                                        }
                                    }
                                }
                            }

                            if (succeeded)
                            {
                                // This is the value the timer handler compares against the one-day
                                // minimum.
                                PlayerSettings.SystemUpdateData.LastLogTime = DateTime.Now;
                                await IO.File.DeleteAsync(SaveLogPath);
                                await IO.File.DeleteAsync(SaveDebugLogPath);

                                LogHost.Log(this).Info(
                                    $"\nPurged Event data");
                            }

                            return succeeded;
                        }
                        else
                        {
                            LogHost.Log(this).Info(
                                $"Log File does not exist, Path: {SaveLogPath}");

                            LicensingService.UpdateExpiryViaActivation();
                            return false;
                        }
                    }
                    catch (FormatException e)
                    {
                        // A FormatException deletes both log files, discarding the stored batch,
                        // and returns false.
                        LogHost.Log(this).Info(
                            $"\nError sending data: \n{e}");

                        await IO.File.DeleteAsync(SaveLogPath);
                        await IO.File.DeleteAsync(SaveDebugLogPath);

                        return false;
                    }
                    catch (HttpRequestException e)
                    {
                        // Network failures keep the file for a later attempt.
                        LogHost.Log(this).Info(
                            $"\nError sending data: \n{e}");

                        return false;
                    }
                    catch (TaskCanceledException e)
                    {
                        // A timeout from UploadTimeout surfaces as TaskCanceledException and also
                        // keeps the file.
                        LogHost.Log(this).Info(
                            $"\nError sending data: \n{e}");

                        return false;
                    }
                    catch (Exception e)
                    {
                        // Unexpected exceptions are also reported through Logger before being
                        // logged here.
                        Logger.LogError(e, true);

                        LogHost.Log(this).Info(
                            $"\nError sending data: \n{e}");

                        return false;
                    }
                    finally
                    {
                        // Runs on every path that entered the try, including the early returns, so
                        // the flag is cleared and both semaphores are released.
                        savingOrSendingData = false; // Set flag indicating saving or sending is complete

                        LogHost.Log(this).Info(
                            $"\nFinally");

                        asyncSaveLock.Release();
                        asyncSendLock.Release();
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// Builds the system snapshot sent with Upgrade events. The processor and video card
        /// collectors return partial or empty lists instead of throwing, and WindowsRelease falls
        /// back to 0 when ReleaseId is missing or not numeric.
        /// </summary>
        public SystemModel GetConfigData()
        {
            ComputerInfo computerInfo = new ComputerInfo();
            var systemInfo = new SystemModel()
            {
                ReactivBuild = GetReactivVersion(),
                MachineName = Environment.MachineName,
                TotalPhysicalMemory = computerInfo.TotalPhysicalMemory,
                AvailablePhysicalMemory = computerInfo.AvailablePhysicalMemory,
                TotalVirtualMemory = computerInfo.TotalVirtualMemory,
                AvailableVirtualMemory = computerInfo.AvailableVirtualMemory,
                InstalledUICulture = computerInfo.InstalledUICulture,
                OSVersion = Environment.OSVersion.VersionString,
                WindowsRelease = int.TryParse(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", 0).ToString(), out var releaseId) ? releaseId : 0,
                ClrVersion = Environment.Version.ToString(),
                Is64Bit = Environment.Is64BitOperatingSystem.ToString(),
                ComputerID = ServiceManager.Windows.WindowsID,
                SerialNumber = GetSerialNumber(),
                Displays = GetDisplaysInfo(),
                Touches = GetTouchDevices(),
                Processors = ProcessorInfo(),
                VideoCards = VideoCardsInfo()
            };

            return systemInfo;
        }

        /// <summary>
        /// Expects exactly two parts separated by a colon, with an integer first part. It returns
        /// true only when that part is 1 and the whole string equals this machine's WindowsID. For
        /// example, "1:abc" matches only a WindowsID of "1:abc", while "0:abc" or "abc" give false.
        /// </summary>
        public bool IsSpecifiedMachine(string windowsID)
        {
            string[] windowsIDArray = windowsID.Split(':');
            if (windowsIDArray.Length != 2)
                return false;

            if (int.TryParse(windowsIDArray[0], out int hostState))
                return hostState == 1 && string.Compare(ServiceManager.Windows.WindowsID, windowsID) == 0;

            return false;
        }

        public Task<TrialKeyResult> SendForTrialKey(
            ActivationDialogViewModel.ActivationModels activationData)
        {
            return Task.Run(async () =>
            {
                try
                {
                    string vendor = string.Empty;

                    // The vendor comes from the SKU flags, and the first match wins. No match
                    // leaves an empty string.
                    if (AppInfo.Instance.IsNewlineSku)
                        vendor = "Newline";
                    else if (AppInfo.Instance.IsRicohSku)
                        vendor = "Ricoh";
                    else if (AppInfo.Instance.IsFTISku)
                        vendor = "FTI";

                    var trialData = Newtonsoft.Json.JsonConvert.SerializeObject(
                        new TrialData 
                        { 
                            ProductEncoded = productID, 
                            Email = activationData.UserInfo.ContactEmail,
                            FirstName = activationData.UserInfo.ContactFirstName, 
                            LastName = activationData.UserInfo.ContactLastName, 
                            ComputerID = ServiceManager.Windows.WindowsID,
                            Vendor = vendor,
                            ReactivBuild = GetReactivVersion()
                        }
                    );

                    var spireFileContent = Encoding.UTF8.GetBytes(trialData);

                    using var byteContent = new ByteArrayContent(spireFileContent);
                    byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using var client = new HttpClient();

                    using var cancelToken = new CancellationTokenSource(UploadTimeout);

                    using HttpResponseMessage response = await client.PostAsync(trialLicenseUrl, byteContent, cancelToken.Token);
                    // The body is read and decoded before the status is checked. A non-200 reply
                    // that still carries a valid token sets TrialKey but returns Invalid.
                    var rawResponse = await response.Content.ReadAsStringAsync();

                    // Extract the trial key from the response
                    TrialKeyResponseModel parsedTrialKey = DecryptTrialKeyResponse(rawResponse); 

                    // A token that fails validation gives KeyDecryptError. A valid token with a
                    // blank key gives TrialKeyEmptyError and leaves TrialKey untouched.
                    if (parsedTrialKey != null)
                    {
                        if (!string.IsNullOrWhiteSpace(parsedTrialKey.Key))
                            activationData.GetKeyViewModel.TrialKey = parsedTrialKey.Key;
                        else
                            return TrialKeyResult.TrialKeyEmptyError;
                    }
                    else
                        return TrialKeyResult.KeyDecryptError;

                    return response.StatusCode == HttpStatusCode.OK
                        ? TrialKeyResult.Valid
                        : TrialKeyResult.Invalid;
                }
                catch
                {
                    // Any exception, including a timeout, gives FailedToConnect.
                    return TrialKeyResult.FailedToConnect;
                }
            });
        }

        /// <summary>
        /// Posts the signed current key to the e-mail endpoint and returns true only on status 200.
        /// The response body is read but not inspected, and any exception gives false.
        /// </summary>
        public Task<bool> EmailLicenseKey()
        {
            return Task.Run(async () =>
            {
                try
                {
                    var trialData = Newtonsoft.Json.JsonConvert.SerializeObject(
                        new KeyRequest { ProductKeyEncoded = EncryptKey(TheKey) }
                    );

                    var spireFileContent = Encoding.UTF8.GetBytes(trialData);

                    using var byteContent = new ByteArrayContent(spireFileContent);
                    byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using var client = new HttpClient();

                    using var cancelToken = new CancellationTokenSource(UploadTimeout);

                    using HttpResponseMessage response = await client.PostAsync(emailKeyUrl, byteContent, cancelToken.Token);
                    var rawResponse = await response.Content.ReadAsStringAsync();

                    return response.StatusCode == HttpStatusCode.OK;
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Sends the hardware serial number and the EDID of the display selected in the dialog,
        /// with the vendor fixed. A missing selection throws inside the try and so returns
        /// FailedToConnect.
        /// </summary>
        public Task<TrialKeyResult> SendForMivatixTrialKey(
            ActivationDialogViewModel.ActivationModels activationData)
        {
            return Task.Run(async () =>
            {
                try
                {
                    var edid = GetEDID(activationData.CouponInfo.SelectedDisplay.Edid);
                    var trialData = Newtonsoft.Json.JsonConvert.SerializeObject(
                        new TrialData 
                        { 
                            ProductEncoded = productID, 
                            Email = activationData.UserInfo.ContactEmail,
                            FirstName = activationData.UserInfo.ContactFirstName,
                            LastName = activationData.UserInfo.ContactLastName, 
                            ComputerID = ServiceManager.Windows.WindowsID,
                            SerialNumber = activationData.CouponInfo.HardwareSerialNumber,
                            EDID = edid,
                            Vendor = "Optoma"
                        }
                    );

                    var spireFileContent = Encoding.UTF8.GetBytes(trialData);


                    using var byteContent = new ByteArrayContent(spireFileContent);
                    byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using var client = new HttpClient();

                    using var cancelToken = new CancellationTokenSource(UploadTimeout);

                    using HttpResponseMessage response = await client.PostAsync(trialLicenseUrl, byteContent, cancelToken.Token);

                    // Any status other than 200 returns Invalid without reading the body.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var rawResponse = await response.Content.ReadAsStringAsync();
                        // "already logged" is a substring test. The invalid-serial error must
                        // match the whole body exactly; any other body falls through to token
                        // decoding, where text that is not a token gives KeyDecryptError.
                        if (rawResponse.Contains("already logged"))
                            return TrialKeyResult.AlreadyExists;
                        else if (rawResponse == "{\"error\":\"Serial Number is Invalid\"}")
                        {
                            return TrialKeyResult.Invalid;
                        }
                        else
                        {
                            // Extract the trial key from the response
                            TrialKeyResponseModel parsedTrialKey = DecryptTrialKeyResponse(rawResponse);

                            if (parsedTrialKey != null)
                            {
                                if (!string.IsNullOrWhiteSpace(parsedTrialKey.Key))
                                    activationData.GetKeyViewModel.TrialKey = parsedTrialKey.Key;
                                else
                                    return TrialKeyResult.TrialKeyEmptyError;
                            }
                            else
                                return TrialKeyResult.KeyDecryptError;

                            return TrialKeyResult.Valid;
                        }
                    }
                    else
                        return TrialKeyResult.Invalid;
                }
                catch (Exception e)
                {
                    LogHost.Default.Error(e, e.Message, "SendForOptomaTrialKey");
                    return TrialKeyResult.FailedToConnect;
                }
            }); 
        }

        /// <summary>
        /// Converts numeric and boolean EDID fields with ToString, so the portal receives every
        /// value as a string.
        /// </summary>
        private EdidData GetEDID(Fennedor.Helpers.Screen.ScreenEdid display)
        {
            return new EdidData 
            {
                Loaded = display.Loaded.ToString(),
                ModelName = display.ModelName,
                SerialNumber = display.SerialNumber,
                VendorCode = display.VendorCode,
                ManufacturerProductCode = display.ManufacturerProductCode.ToString(),
                VendorName = display.VendorName,
                Digital = display.Digital.ToString(),
                SyncOnGreen = display.SyncOnGreen.ToString(),
                CompositeSync = display.CompositeSync.ToString(),
                Physical = display.Physical.ToString()
            };
        }

        /// <summary>
        /// Deletes only the encrypted batch. The debug copy is left in place.
        /// </summary>
        public Task PurgeLogsAsync()
        {
            return Task.Run(async () =>
            {
                if (IO.File.Exists(SaveLogPath))
                {
                    await IO.File.DeleteAsync(SaveLogPath);
                }
            });
        }

        public string GetBaseLicensePortalURL()
        {
            // Removes the api/events suffix, leaving the portal root with its trailing slash.
            return loggingUrl.Replace("api/events", String.Empty);
        }

        #region Static Functions
        /// <summary>
        /// Compares the stored application version with the running assembly's file version. When
        /// they differ, it records an upgrade event with both values. A Windows change or a version
        /// change also records a system snapshot and triggers an upload.
        /// </summary>
        private Task CheckUpdate()
        {
            return Task.Run(async () =>
            {
                // A null stored version counts as empty, so the first run records an upgrade from
                // "" to the current build.
                var oldReactivVersion = this.PlayerSettings.SystemUpdateData.ReactivVersion ?? string.Empty;
                var newVersion = GetReactivVersion();

                if (oldReactivVersion != newVersion)
                {
                    var reactivUpgrade = new Dictionary<string, string>
                    {
                        { "OldVersion", oldReactivVersion },
                        { "NewVersion", newVersion }
                    };
                    await SaveEventAsync(EventLogType.ReactivUpgrade,
                        reactivUpgrade,
                        TheKey);
                }

                // The stored version has not been changed yet, so the version test matches the one
                // above. A Windows update alone is also enough to enter this branch.
                if (this.PlayerSettings.SystemUpdateData.IsWindowsUpdated() ||
                    this.PlayerSettings.SystemUpdateData.ReactivVersion != newVersion)
                {
                    // Storing the new version means the next startup finds no difference and
                    // records no upgrade.
                    Fennedor.Helpers.UIThreadHelper.Run(() =>
                    {
                        this.PlayerSettings.SystemUpdateData.ReactivVersion = newVersion;
                    });

                    await LogSystemUpgradeAsync();
                    await SendData(TheKey, false);
                }
            });
        }

        private Task SaveEventAsync(EventLogType eventType, string key)
        {
            // Records the event with an empty string as its data, signed with TheKey.
            return SaveEventAsync(eventType, string.Empty, TheKey);
        }

        /// <summary>
        /// Appends one event to the encrypted batch. With a blank key nothing is written. The file
        /// is read, checked, extended and rewritten as a whole under the save semaphore. Failures
        /// are logged and swallowed, so the returned task completes normally.
        /// </summary>
        private Task SaveEventAsync<T>(EventLogType eventType, T dataToSave, string key)
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                return Task.Run(() =>
                {
                    try
                    {
                        // A synchronous wait inside Task.Run, so a pending SendData holds up saves
                        // on a pool thread.
                        asyncSaveLock.Wait();
                        // The token is compared against stored events. It depends only on the key
                        // because EncryptKey signs a payload holding nothing but the key, so the
                        // same key yields the same token.
                        var token = EncryptKey(key);

                        var eventList = new List<object>();

                        if (IO.File.Exists(SaveLogPath))
                        {
                            try
                            {
                                var oldData = IO.File.ReadAllText(SaveLogPath);
                                var rawData = Crypto.Decrypt(oldData);

                                var eventData = Newtonsoft.Json.JsonConvert
                                    .DeserializeObject<List<Dictionary<string, object>>>(rawData);

                                // If any stored event carries a different token, or the file
                                // cannot be read or parsed, the file is deleted and the new list
                                // starts with just this event.
                                if (VerifyData(eventData, token))
                                {
                                    eventList.AddRange(eventData);
                                }
                                else
                                {
                                    ServiceManager.FileIO.DeleteFile(SaveLogPath);
                                    IO.Unmanaged.DeleteFile(SaveLogPath);
                                }
                            }
                            catch
                            {
                                ServiceManager.FileIO.DeleteFile(SaveLogPath);
                                IO.Unmanaged.DeleteFile(SaveLogPath);
                            }
                        }

                        // A post-increment, so the event takes the current value. For example, an
                        // index of 41 stamps the event with 41 and leaves the setting at 42.
                        int newIndex = PlayerSettings.EventLogIndex++;
                        var newEvent = new Dictionary<string, object>()
                        {
                            { "ProductKeyEncoded", token },
                            { "ReactivBuild", GetReactivVersion() },
                            { "DateTime", DateTime.Now.ToUniversalString("dd/MM/yyyy HH:mm:ss") },
                            { "EventType", ResolveEventTypeString(eventType) },
                            { "Data", dataToSave },
                            { "Index", newIndex }
                        };

                        eventList.Add(newEvent);

                        var encryptedData = Crypto.Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(eventList));
                        // The whole list is re-encrypted and rewritten on every save, so each
                        // write costs more as pending events build up.
                        IO.Unmanaged.WriteAllText(SaveLogPath, encryptedData);
                        // If the debug write throws, the main file has already been written but
                        // the catch below skips PlayerSettings.Save, so the index increment is not
                        // persisted.
                        RecordDebugData(newEvent);

                        // Save the increment to the player settings
                        PlayerSettings.Save();
                    }
                    catch (Exception e)
                    {
                        LogHost.Log(this).Info(e,
                            "Save Event Logging Error: ");

                        Logger.LogMessage("Save Event Logging Error");
                    }
                    finally
                    {
                        asyncSaveLock.Release();
                    }
                });
            }
            else
            {
                return Task.CompletedTask;
            }
        }

        #region Helper Functions
        /// <summary>
        /// Builds an HMAC-SHA256-signed JWT whose only claim is ProductKey. It has no time-based
        /// claims, which is what lets SaveEventAsync compare tokens as strings.
        /// </summary>
        private static string EncryptKey(string key)
        {
            var pkeySecret = "<PRODUCT_KEY_SECRET_PLACEHOLDER>";
            var credentials = new SigningCredentials(new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(pkeySecret)), SecurityAlgorithms.HmacSha256);
            var header = new JwtHeader(credentials);
            var payload = new JwtPayload
            {
                { "ProductKey", key }
            };

            var secToken = new JwtSecurityToken(header, payload);
            var handler = new JwtSecurityTokenHandler();
            var tokenString = handler.WriteToken(secToken);

            return tokenString;
        }

        /// <summary>
        /// Validates the reply's signature with the same secret, with issuer and audience checks
        /// turned off, and maps the payload onto TrialKeyResponseModel. Any failure is logged and
        /// returns null, which the callers turn into KeyDecryptError.
        /// </summary>
        private static TrialKeyResponseModel DecryptTrialKeyResponse(string token)
        {
            try
            {
                var pkeySecret = "<PRODUCT_KEY_SECRET_PLACEHOLDER>";
                var key = Encoding.ASCII.GetBytes(pkeySecret);

                var handler = new JwtSecurityTokenHandler();

                var validationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = false,
                    ValidateAudience = false
                };


                var claims = handler.ValidateToken(token, validationParameters, out var tokenSecure);

                // The second dot-separated segment of the validated token's string form is
                // deserialized as the response model.
                var json = tokenSecure.ToString().Split('.')[1];

                return JsonConvert.DeserializeObject<TrialKeyResponseModel>(json);
            }
            catch (Exception e)
            {
                LogHost.Default.Error(e, "Decrypt TrialKey Response: " + e.Message, "DecryptTrialKeyResponse");
                return null;
            }
        }

        /// <summary>
        /// Produces the EventType string for stored events. All thirteen enum members are mapped.
        /// An unmapped value throws, and SaveEventAsync catches the exception, so that event is
        /// dropped and logged.
        /// </summary>
        private string ResolveEventTypeString(EventLogType eventType)
        {
            var stringRep = "";

            switch (eventType)
            {
                case EventLogType.Activation:
                    stringRep = "Activation";
                    break;
                case EventLogType.FailedActivation:
                    stringRep = "FailedActivation";
                    break;
                case EventLogType.Deactivation:
                    stringRep = "Deactivation";
                    break;
                case EventLogType.FailedDeactivation:
                    stringRep = "FailedDeactivation";
                    break;
                case EventLogType.Startup:
                    stringRep = "Startup";
                    break;
                case EventLogType.Close:
                    stringRep = "Close";
                    break;
                case EventLogType.OnPresentationEnd:
                    stringRep = "OnPresentationEnd";
                    break;
                case EventLogType.Huddle:
                    stringRep = "Huddle";
                    break;
                case EventLogType.Crash:
                    stringRep = "Crash";
                    break;
                case EventLogType.Upgrade:
                    stringRep = "Upgrade";
                    break;
                case EventLogType.ReactivUpgrade:
                    stringRep = "ReactivUpgrade";
                    break;
                case EventLogType.ScreenRecord:
                    stringRep = "ScreenRecord";
                    break;
                case EventLogType.Ping:
                    stringRep = "Ping";
                    break;
            }

            if (string.IsNullOrWhiteSpace(stringRep))
                throw new Exception("Event Enum not implemented");

            return stringRep;
        }

        /// <summary>
        /// Every stored event must carry the given token, and an empty list passes. An event
        /// without ProductKeyEncoded throws KeyNotFoundException, which SaveEventAsync treats as an
        /// unreadable file.
        /// </summary>
        private bool VerifyData(List<Dictionary<string, object>> eventList, string token)
        {
            foreach (var item in eventList)
            {
                var value = item["ProductKeyEncoded"] as string;

                if (value != token) return false;
            }
            return true;
        }

        private void RecordDebugData(Dictionary<string, object> newEvent)
        {
            debugLock.EnterWriteLock();
            try
            {
                // Only test builds keep the debug copy. It is plain JSON, read, appended to and
                // rewritten under the write lock.
                if (AppInfo.Instance.IsTestSku)
                {
                    var eventList = new List<object>();
                    if (IO.File.Exists(SaveDebugLogPath))
                    {
                        var eventData = Newtonsoft.Json.JsonConvert
                        .DeserializeObject<List<Dictionary<string, object>>>(
                            IO.File.ReadAllText(SaveDebugLogPath));

                        eventList.AddRange(eventData);
                    }

                    eventList.Add(newEvent);

                    var data = Newtonsoft.Json.JsonConvert.SerializeObject(eventList);
                    IO.Unmanaged.WriteAllText(SaveDebugLogPath, data);
                }
            }
            finally
            {
                debugLock.ExitWriteLock();
            }
        }
        #endregion Helper Functions

        /// <summary>
        /// The string written to the log comes from ResolveEventTypeString, not from these
        /// attributes.
        /// </summary>
        private enum EventLogType
        {
            [JsonProperty("Activation")] Activation,

            [JsonProperty("FailedActivation")] FailedActivation,

            [JsonProperty("Deactivation")] Deactivation,

            [JsonProperty("FailedDeactivation")] FailedDeactivation,

            [JsonProperty("Startup")] Startup,

            [JsonProperty("Close")] Close,

            [JsonProperty("OnPresentationEnd")] OnPresentationEnd,

            [JsonProperty("Huddle")] Huddle,

            [JsonProperty("ScreenRecord")] ScreenRecord,

            [JsonProperty("Crash")] Crash,

            [JsonProperty("Upgrade")] Upgrade,

            [JsonProperty("ReactivUpgrade")] ReactivUpgrade,

            [JsonProperty("Ping")] Ping
        }
        /// <summary>
        /// The key is kept in memory only in encrypted form. A blank or whitespace value stores
        /// null, and every read decrypts it again.
        /// </summary>
        public string TheKey
        {
            get { return _TheKey is null ? null : Crypto.Decrypt(_TheKey); }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) _TheKey = null;
                else _TheKey = Crypto.Encrypt(value);
            }
        }

        /// <summary>
        /// Asks an external lookup service for the public address and strips newlines from the
        /// reply. If that fails, it returns the first IPv4 address of the local host, or an empty
        /// string if there is none.
        /// </summary>
        private static string GetIPAddress()
        {
            try
            {
                var HttpWebRequest = new WebClient();
                return HttpWebRequest.DownloadString("http://icanhazip.com").Replace("\n", "");
            }
            catch
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Adds one entry per Win32_Processor instance. Any exception, such as a property with a
        /// null value, stops the loop and returns the entries collected so far.
        /// </summary>
        private List<ProcessorModel> ProcessorInfo()
        {
            var processorsModel = new List<ProcessorModel>();
            try
            {
                using (var cpuClass = new ManagementClass("Win32_Processor"))
                {
                    var moc = cpuClass.GetInstances();
                    var properties = cpuClass.Properties;

                    foreach (var mo in moc)
                    {
                        ProcessorModel processor = new ProcessorModel
                        {
                            MaxClockSpeed = mo.Properties["MaxClockSpeed"].Value.ToString(),
                            ProcessorName = mo.Properties["Name"].Value.ToString(),
                            NumberOfEnabledCore = mo.Properties["NumberOfEnabledCore"].Value.ToString(),
                            CpuCaption = mo.Properties["Caption"].Value.ToString(),
                            PowerManagementSupported = mo.Properties["PowerManagementSupported"].Value.ToString()
                        };

                        processorsModel.Add(processor);
                    }
                }
            }
            catch
            {
            }
            return processorsModel;
        }

        /// <summary>
        /// Works the same way for Win32_VideoController: a failure returns the cards read before
        /// it.
        /// </summary>
        private List<VideoCardModel> VideoCardsInfo()
        {
            var videoCardModel = new List<VideoCardModel>();
            try
            {
                using (var videoCard = new ManagementClass("Win32_VideoController"))
                {
                    var moc = videoCard.GetInstances();
                    var properties = videoCard.Properties;

                    foreach (var mo in moc)
                    {
                        VideoCardModel videoCards = new VideoCardModel
                        {
                            Name = mo.Properties["Name"].Value.ToString(),
                            DriverVersion = mo.Properties["DriverVersion"].Value.ToString()
                        };

                        videoCardModel.Add(videoCards);
                    }
                }
            }
            catch
            {
            }
            return videoCardModel;
        }

        /// <summary>
        /// Result of the GPU check. AllGpus lists every adapter seen, and Message is set only on a
        /// mismatch or a failure.
        /// </summary>
        public class GpuConfigResult
        {
            public bool HasMismatch { get; set; }
            public string ActiveGpuName { get; set; }
            public string DedicatedGpuName { get; set; }
            public string Message { get; set; }
            public List<(string Name, bool IsIntegrated, bool IsActive)> AllGpus { get; set; }
        }

        /// <summary>
        /// Flags a machine whose display runs from an integrated adapter while a dedicated adapter
        /// has no output. Failures never throw; they are reported through Message.
        /// </summary>
        public static GpuConfigResult CheckGpuDisplayConfiguration()
        {
            var result = new GpuConfigResult
            {
                HasMismatch = false,
                AllGpus = new List<(string Name, bool IsIntegrated, bool IsActive)>()
            };

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                {
                    string integratedGpuName = null;
                    string dedicatedGpuName = null;
                    string activeGpuName = null;

                    // An adapter counts as active when its current horizontal resolution is above
                    // zero. It is classed as integrated or dedicated by substrings of its name,
                    // and a name may match neither class.
                    foreach (var gpu in searcher.Get())
                    {
                        var name = gpu["Name"]?.ToString() ?? "Unknown";
                        var currentHRes = gpu["CurrentHorizontalResolution"];
                        var availability = gpu["Availability"]?.ToString();

                        // GPU is actively driving a display if it has valid resolution
                        bool isActive = currentHRes != null && Convert.ToInt32(currentHRes) > 0;

                        // Classify GPU type by name
                        bool isIntegrated = name.Contains("Intel") ||
                                           (name.Contains("AMD") && (name.Contains("Vega") || name.Contains("Radeon Graphics"))) ||
                                           name.Contains("Microsoft Basic");

                        // Name matching is case-sensitive, so an adapter whose name uses different
                        // casing falls into neither class.
                        bool isDedicated = name.Contains("NVIDIA") ||
                                          name.Contains("GeForce") ||
                                          name.Contains("Quadro") ||
                                          name.Contains("RTX") ||
                                          (name.Contains("AMD") && (name.Contains("RX") || name.Contains("Radeon Pro")));

                        result.AllGpus.Add((name, isIntegrated, isActive));

                        // In each case the last matching adapter in enumeration order wins.
                        if (isActive)
                            activeGpuName = name;

                        if (isIntegrated && isActive)
                            integratedGpuName = name;

                        if (isDedicated && !isActive)
                            dedicatedGpuName = name;
                    }

                    result.ActiveGpuName = activeGpuName;

                    // Mismatch: active display is on integrated GPU, but dedicated GPU exists with no display
                    if (integratedGpuName != null && dedicatedGpuName != null)
                    {
                        // For example, an integrated adapter at 1920 pixels wide plus a dedicated
                        // adapter reporting no resolution sets the mismatch. Two active adapters,
                        // or a dedicated adapter alone, do not.
                        result.HasMismatch = true;
                        result.DedicatedGpuName = dedicatedGpuName;
                        result.Message =
                            $"Display is connected to integrated GPU ({integratedGpuName}) but dedicated GPU ({dedicatedGpuName}) " +
                            $"exists without display output. This can cause DirectX rendering issues. " +
                            $"Connect display cable to the dedicated GPU port instead.";
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure HasMismatch stays false, and AllGpus holds only the adapters
                // read before the error.
                result.Message = $"GPU configuration check failed: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Returns the SerialNumber of the first Win32_BaseBoard instance. No instance, or any
        /// error, gives an empty string.
        /// </summary>
        public static string GetSerialNumber()
        {
            try
            {
                using (var serialClass = new ManagementClass("Win32_BaseBoard"))
                {
                    var moc = serialClass.GetInstances();
                    var properties = serialClass.Properties;

                    foreach (var mo in moc)
                    {
                        return mo["SerialNumber"].ToString();
                    }
                }
            }
            catch (Exception)
            {
                return  "";
            }
            return  "";
        }
        private static List<TouchModel> GetTouchDevices()
        {
            // Touch devices are reported only for IWB SKUs. Other SKUs get an empty list without
            // querying devices.
            if (!AppInfo.Instance.IsIwbSku)
                return new List<TouchModel>();

            return GetShadowSenseDevices();
        }

        /// <summary>
        /// One entry per device known to ServiceManager, with the version turned into text.
        /// </summary>
        private static List<TouchModel> GetShadowSenseDevices()
        {
            var touches = new List<TouchModel>();
            foreach (var device in ServiceManager.ShadowSenseDevices.Devices)
            {
                TouchModel touch = new TouchModel()
                {
                    Manufacturer = device.Manufacturer,
                    Model = device.DeviceName,
                    DriverVersion = device.DeviceVersion.ToString(),
                    SerialNumber = device.SerialNumber
                };

                touches.Add(touch);
            }

            return touches;
        }

        /// <summary>
        /// One entry per screen, combining DPI and bit depth with the EDID identity and physical
        /// size.
        /// </summary>
        private static List<DisplayModel> GetDisplaysInfo()
        {
            var displayInfo = new List<DisplayModel>();
            foreach (var screen in Fennedor.Helpers.Screen.AllScreens)
            {
                DisplayModel display = new DisplayModel
                {
                    BitsPerPixel = screen.BitsPerPixel,
                    DpiX = screen.Dpi.X,
                    DpiY = screen.Dpi.Y,
                    ManufacturerProductCode = (ushort)screen.Edid.ManufacturerProductCode,
                    ModelName = screen.Edid.ModelName,
                    SerialNumber = screen.Edid.SerialNumber,
                    VendorCode = screen.Edid.VendorCode,
                    VendorName = screen.Edid.VendorName,
                    Width = screen.Edid.Physical.Width,
                    Height = screen.Edid.Physical.Height,
                    Edid = screen.Edid,
                };

                displayInfo.Add(display);
            }
            return displayInfo;
        }

        private static string GetReactivVersion()
        {
            // The executing assembly's file version. It is stamped on every event and compared by
            // CheckUpdate against the stored version.
            return FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        #endregion Static Functions
    }
}
