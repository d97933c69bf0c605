/*
 * Hosts the tray application's lifetime from construction to exit. It checks for an update at once
 * and again on every UpdatePollingInterval tick. It also starts a background task that runs an IPC
 * server on TrayAppSettings.IpcPort. RequestHandler splits each request into a command and a
 * payload, then passes it to the kiosk mode, update, tray menu or O365 calendar services and
 * writes a serialized reply. About once a second the same task closes a background process and
 * starts kiosk mode when the config service changes from not running to running. The loop ends
 * when ThreadExit fires or the executable file disappears; kiosk mode is then stopped and the
 * context's thread is ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Fennedor.Services.Models;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.Enums.Config;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Internal.Settings;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Settings;
using Fennedor.Services.Tools.Web_Proxy;
using Fennedor.Services.TrayApp.Helpers;
using Fennedor.Services.TrayApp.Services;
using ZetaIpc.Runtime.Server;

namespace Fennedor.Services.TrayApp
{
    /// <summary>
    ///   Provides a TrayAppContext for tray application.
    /// </summary>
    /// <remarks>
    ///   Acts as an ApplicationContext for the tray application.
    /// </remarks>
    public class TrayAppContext : ApplicationContext
    {
        #region Private Fields

        /// <summary>
        /// Shared singleton menu; RequestHandler writes its visibility, name and version from IPC
        /// commands.
        /// </summary>
        private readonly TrayAppMenu TrayAppMenu = TrayAppMenu.Instance;
        /// <summary>
        /// Loop flag for the background task: set true once the IPC server has started and cleared
        /// by ThreadExit, and the polling loop leaves when it is false.
        /// </summary>
        private bool runTrayApp;
        /// <summary>
        /// Captured once at construction so the polling loop can stop as soon as the executable
        /// file no longer exists on disk.
        /// </summary>
        private readonly string trayAppLocation;

        /// <summary>
        /// Period between automatic update checks. It is read when the timer is created in the
        /// constructor, so a change only affects contexts constructed afterwards.
        /// </summary>
        public static TimeSpan UpdatePollingInterval = TimeSpan.FromHours(1);
        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        ///   Initializes a new instance of the <see cref="TrayAppContext" /> class.
        /// </summary>
        public TrayAppContext()
        {
            trayAppLocation = ExePath;

            //Executes when this thread is closed/exited
            ThreadExit += (sender, e) =>
            {
                // Clearing the flag lets the background loop finish its current pass and leave,
                // which then stops kiosk mode.
                runTrayApp = false;
            };

            // Runs one check immediately, because Observable.Interval first fires only after a
            // full interval (one hour by default).
            AutoUpdate();

            // Each tick repeats the check; AutoUpdate does nothing while an update is already in
            // progress.
            Observable.Interval(UpdatePollingInterval).Subscribe(x => {
                AutoUpdate();
            });

            // The server and the polling loop run on a thread-pool task, so the constructor
            // returns without waiting and the message loop can start.
            Task.Factory.StartNew(async () =>
            {
                using (var server = new IpcServer())
                {
                    // The handler is attached before Start so that no request is received without
                    // it.
                    server.ReceivedRequest += RequestHandler;

                    server.Start(TrayAppSettings.IpcPort);                    

                    // Set only after the server is listening; if ThreadExit clears it later, the
                    // loop condition ends the loop.
                    runTrayApp = true;
                    do
                    {
                        // Called on every pass, roughly once a second, before the delay.
                        KioskModeTools.Instance.CloseReactivBackgroundProcess();

                        await Task.Delay(1000);

                        // Edge detection: kiosk mode starts only on a change from false to true,
                        // not on every pass while the service stays running.
                        // ConfigServiceIsRunning starts false, so a service that is already
                        // running at startup triggers StartKiosk on the first pass.
                        var wasRunning = ConfigServiceIsRunning;
                        ConfigServiceIsRunning = ConfigSettings.IsRunning;
                        if (!wasRunning && ConfigServiceIsRunning)
                        {
                            StartKiosk();
                        }
                    } while (runTrayApp && File.Exists(trayAppLocation));
                }

                // Runs once the loop has ended and the server has been disposed, whichever
                // condition ended the loop.
                KioskModeTools.Instance.StopKioskMode();

                // Ends the ApplicationContext's message loop, which also raises ThreadExit.
                ExitThread();
            });
            
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Exe location
        /// </summary>
        public static string ExePath => Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Last observed config service state, written only by the polling loop; the private setter
        /// keeps outside code from changing it.
        /// </summary>
        public static bool ConfigServiceIsRunning { get; private set; }

        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// Requests the handler, shutdown, logoff, etc,.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The args.</param>
        private void RequestHandler(object sender, ReceivedRequestEventArgs args)
        {
            // Each handled command sets args.Response to a serialized value. If an exception is
            // thrown, it is logged, Response is left as it was, and the request is still marked
            // handled.
            try
            {
                // GetCommand returns the command and its still-serialized payload; each case
                // deserializes the payload to its own type.
                var (cmd, value) = IpcManager.TrayApp.GetCommand(args.Request);
                switch (cmd)
                {
                    case TrayAppEnum.SendSettings:
                        // The settings are forwarded to the config service first and then applied
                        // locally, so the stored config and the running kiosk state agree.
                        var kioskSettings = Serialization.Deserialize<KioskModeModel>(value, null);

                        //Send settings to reactiv service
                        IpcManager.ConfigService.TrayApp.SendMessage<bool, KioskModeModel>(TrayAppConfigEnum.SaveConfig, kioskSettings, false);

                        // Start Kiosk mode if enabled and Reactiv service exist
                        if (kioskSettings.KioskMode && File.Exists(kioskSettings.ReactivFilePath))
                        {
                            // Kiosk mode needs both the flag and an existing file at
                            // ReactivFilePath. Otherwise it is stopped, so a missing file turns
                            // kiosk mode off even when the flag is set.
                            KioskModeTools.Instance.StartKioskMode(kioskSettings.ReactivFilePath);
                        }
                        else
                        {
                            KioskModeTools.Instance.StopKioskMode();
                        }

                        args.Response = Serialization.Serialize(true);
                        break;
                    case TrayAppEnum.TrayAppIsRunning:
                        args.Response = Serialization.Serialize(true);
                        break;
                    case TrayAppEnum.ShutDown:
                        // Application.Exit only tells the message loops to close, so the reply
                        // below is still written.
                        Application.Exit();
                        args.Response = Serialization.Serialize(true);

                        break;
                    case TrayAppEnum.SetVersion:
                        var version = Serialization.Deserialize<string>(value, null);
                        AppUpdateService.Instance.Version = version;
                        args.Response = Serialization.Serialize(true);

                        break;
                    case TrayAppEnum.SetUpdateSettings:
                        var updateSettings = Serialization.Deserialize<AppUpdateModel>(value, null);
                        AppUpdateService.Instance.SetUpdateSettings(updateSettings);
                        args.Response = Serialization.Serialize(true);

                        break;
                    case TrayAppEnum.CheckForUpdate:
                        // UpdateFound and NoUpdateSet reply with the info object. Any other status
                        // replies with the status name when an update file name is known, and with
                        // the info object otherwise.
                        var status = AppUpdateService.Instance.CheckForUpdate(out var info);
                        if ((status == AppUpdateCheckStatus.UpdateFound) || (status == AppUpdateCheckStatus.NoUpdateSet))
                        {
                            args.Response = Serialization.Serialize(info);
                        }
                        else
                        {
                            if (AppUpdateService.Instance.UpdateFileName != null)
                            {
                                // The download path is rebuilt from DownloadLocation and
                                // UpdateFileName. If CheckForAlreadyDownloadedUpdate reports a
                                // file there, that file is deleted before the status is sent.
                                AppUpdateService.Instance.DownloadFile = Path.Combine(AppUpdateService.Instance.DownloadLocation, AppUpdateService.Instance.UpdateFileName);
                                if (AppUpdateService.CheckForAlreadyDownloadedUpdate(AppUpdateService.Instance.DownloadFile))
                                {
                                    try
                                    {
                                        if (File.Exists(AppUpdateService.Instance.DownloadFile))
                                        {
                                            File.Delete(AppUpdateService.Instance.DownloadFile);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed delete is logged but does not stop the status
                                        // reply.
                                        Logger.Config.LogError(ex, true);
                                    }
                                }

                                args.Response = Serialization.Serialize(status.ToString());
                            }
                            else
                            {
                                args.Response = Serialization.Serialize(info);
                            }
                        }

                        break;
                    case TrayAppEnum.StartUpdateDownload:
                        // The reply is the Started or NotStarted enum value rather than a bool.
                        if (AppUpdateService.Instance.StartUpdateAsync())
                        {
                            args.Response = Serialization.Serialize(TrayAppEnum.Started);
                        }
                        else
                        {
                            args.Response = Serialization.Serialize(TrayAppEnum.NotStarted);
                        }

                        break;
                    case TrayAppEnum.GetDownloadProgress:
                        // A progress query made while no check has run triggers AutoUpdate first,
                        // so the status sent reflects a fresh check.
                        if (AppUpdateService.Instance.DownloadStatus == DownloadStatusEnum.NoCheck)
                        {
                            AutoUpdate();
                        }
                        args.Response = Serialization.Serialize(new UploadStatusModel() { Status = AppUpdateService.Instance.DownloadStatus, Progress = AppUpdateService.Instance.CurrentProgress });

                        break;
                    case TrayAppEnum.ShowTray:
                        var showTrayModel = Serialization.Deserialize<ShowTrayModel>(value, null);

                        // All three tray fields come from one model, so visibility and labels
                        // change together.
                        TrayAppMenu.Visible = showTrayModel.Visible;
                        TrayAppMenu.ReactivName = showTrayModel.ReactivName;
                        TrayAppMenu.ReactivVersion = showTrayModel.ReactivVersion;

                        args.Response = Serialization.Serialize(true);

                        break;
                    case TrayAppEnum.SetReactivName:
                        TrayAppMenu.ReactivName = Serialization.Deserialize<string>(value, null);
                        args.Response = Serialization.Serialize(true);

                        break;
                    case TrayAppEnum.KioskOff:
                        KioskModeTools.Instance.StopKioskMode();
                        args.Response = Serialization.Serialize(true);

                        break;
                    case TrayAppEnum.Logoff:
                        //Do not logoff user on windows
                        args.Response = Serialization.Serialize(true);

                        break;
                    case TrayAppEnum.O365BoardSignIn:
                        var signInRequest = Serialization.Deserialize<CalendarSignInRequest>(value, null);
                        // .Result waits synchronously, so the reply is held until sign-in
                        // completes. A failure in the task is thrown here and logged by the catch
                        // below.
                        var signInResult = O365BoardService.Instance
                            .SignIn(signInRequest.Email, signInRequest.HWnd, signInRequest.UseSystemBrowser)
                            .Result;

                        args.Response = Serialization.Serialize(signInResult);

                        break;
                    case TrayAppEnum.ForgetAccounts:
                        var emails = Serialization.Deserialize<List<string>>(value, null);
                        O365BoardService.Instance.ForgetAccounts(emails);
                        args.Response = Serialization.Serialize(true);

                        break;
                    case TrayAppEnum.O365BoardEvents_Get:
                        var eventsRequest = Serialization.Deserialize<CalendarEventsRequestModel>(value, null);
                        // Waits synchronously for the events; the reply carries whatever the
                        // service returns.
                        var eventsResponse = O365BoardService.Instance.GetEvents(eventsRequest).Result;
                        args.Response = Serialization.Serialize(eventsResponse);

                        break;
                    case TrayAppEnum.CalendarList_Get:
                        var calendarRequest = Serialization.Deserialize<CalendarRequestModel>(value, null);
                        // Same blocking pattern as the other calendar commands.
                        var calendarGroups = O365BoardService.Instance.GetCalendarList(calendarRequest).Result;
                        args.Response = Serialization.Serialize(calendarGroups);

                        break;
                    case TrayAppEnum.ShowNotification:
                        var trayMessage = Serialization.Deserialize<string>(value, null);
                        TrayAppMenu.ShowNotification(trayMessage);
                        args.Response = Serialization.Serialize(true);
                        break;
                }
            }
            catch (Exception e)
            {
                // Errors from deserialization, IPC or the services are logged here and are not
                // returned to the caller.
                Logger.Config.LogError(e, true);
            }
            finally
            {
                // Tell the service we handled the request
                args.Handled = true;
            }
        }

        /// <summary>
        /// Asks the config service for the current Reactiv path. Kiosk mode starts there only if
        /// the stored kiosk flag is true and the file exists; otherwise nothing changes.
        /// </summary>
        private static void StartKiosk()
        {
            var path = IpcManager.ConfigService.Reactiv.SendMessage(ReactivConfigEnum.GetCurrentVersionPath, string.Empty);
            if (IpcManager.ConfigService.TrayApp.SendMessage(TrayAppConfigEnum.KioskMode_Get, false) && File.Exists(path))
            {
                KioskModeTools.Instance.StartKioskMode(path);
            }
        }

        /// <summary>
        /// Auto Update Reactiv Tray App
        /// </summary>
        private static void AutoUpdate()
        {
            // Skips both the check and the menu reset while an update is running, so neither the
            // timer nor GetDownloadProgress starts a second one.
            if (!AppUpdateService.UPDATE_IN_PROGRESS)
            {
                if (AppUpdateService.Instance.CheckForUpdate(out _) == AppUpdateCheckStatus.UpdateFound)
                {
                    // Its bool result is not used here; callers follow progress through
                    // GetDownloadProgress.
                    AppUpdateService.Instance.StartUpdateAsync();
                }
                else
                {
                    // Any status other than UpdateFound clears the update-available indicator in
                    // the menu.
                    TrayAppMenu.Instance.ShowUpdateAvailable(false, false);
                }
            }
        }

        #endregion Private Methods
    }
}
