using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Fennedor.Services.Models;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Xunit;
using static Fennedor.Tests.ProgramRunner;

namespace Fennedor.Tests.TrayApp
{
    /// <summary>
    /// Runs the tray apps (IWB on 1546, PRO on 1547: fixed by the programs, so these tests run one
    /// after another) as programs under Mono; the test run is already under xvfb-run. The update
    /// source the tray is pointed at is a loopback server serving the channel's version.xml.
    /// </summary>
    public class TrayAppTests
    {
        [Fact]
        public void IwbTrayFindsAndDownloadsAnUpdateFromTheSourceItIsPointedAt()
        {
            using (var source = new UpdateSource())
            {
                var registry = ProgramRunner.NewScratchFolder();
                WriteValues(registry, @"software\fennedor\reactiv\services",
                    $"<value name=\"UpdateServerUrl\" type=\"string\">{source.Url}</value>",
                    "<value name=\"UpdateServerAccountName\" type=\"string\">fennedor</value>",
                    "<value name=\"UpdateServerAccountKey\" type=\"string\">a2V5</value>");
                // A version of this run's own: the download folder is the machine's, shared by runs.
                var newer = "3.5.0." + new Random().Next(1, 60000);
                var installer = "Reactiv_Setup_" + newer + ".exe";
                var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennedor", "Updates");
                var failures = Path.Combine(updates, "UpdateFailures_" + newer + ".txt");
                try
                {
                    using (var tray = TrayProcess.Start("Fennedor.Services.TrayAppIWB.exe", registry))
                    {
                        // Newer on the server: the answer is the installer the version file names.
                        source.LatestVersion = newer;
                        Assert.Equal(installer, CheckForUpdateAsTheAppDoes(AppFileVersion));

                        // The download: fetched from the same source with the Blob client, then the
                        // signature check, which fails on Mono (the installer is not signed). Four
                        // attempts at this version failed before: this is the fifth and last.
                        File.WriteAllLines(failures, new[] { "1", "2", "3", "4" });
                        Assert.Equal(TrayAppEnum.Started, IpcManager.TrayApp.SendMessage(TrayAppEnum.StartUpdateDownload, TrayAppEnum.Yes, TrayAppEnum.NotStarted));
                        var until = DateTime.UtcNow.AddSeconds(90);
                        while (!(File.Exists(failures) && File.ReadAllText(failures).Contains("signature verification failed")) && DateTime.UtcNow < until)
                        {
                            Thread.Sleep(200);
                        }
                        Assert.Contains("/iwb-release/" + installer + "\n", source.Requested);
                        Assert.Contains("signature verification failed", File.ReadAllText(failures));
                        // The failed attempt leaves the app no finished download: reset, 0 %, no installer.
                        var progress = IpcManager.TrayApp.SendMessage<UploadStatusModel>(TrayAppEnum.GetDownloadProgress, null);
                        Assert.Equal((DownloadStatusEnum.Reset, 0, false), (progress.Status, progress.Progress, File.Exists(Path.Combine(updates, installer))));
                        // Five failed attempts at this version: updates are off.
                        Assert.Equal(TrayAppEnum.NotStarted, IpcManager.TrayApp.SendMessage(TrayAppEnum.StartUpdateDownload, TrayAppEnum.Yes, TrayAppEnum.Started));

                        // Same version on the server: the answer is the check's status.
                        Assert.Equal(AppUpdateCheckStatus.NoUpdateFound.ToString(), CheckForUpdateAsTheAppDoes(newer));
                    }
                }
                finally
                {
                    File.Delete(failures);
                    File.Delete(Path.Combine(updates, installer));
                }
            }
        }

        /// <summary>The app's file version (Reactiv.Suite.App AssemblyInfo).</summary>
        private const string AppFileVersion = "3.4.4.17";

        /// <summary>
        /// The messages the app's update check sends (Fennedor.Services.WindowsServices TrayAppService.CheckForUpdate, a WPF
        /// library the tests can't load): the app's version, then the check.
        /// </summary>
        private static string CheckForUpdateAsTheAppDoes(string appVersion)
        {
            IpcManager.TrayApp.SendMessage<bool, string>(TrayAppEnum.SetVersion, appVersion, false);
            return IpcManager.TrayApp.SendMessage<string>(TrayAppEnum.CheckForUpdate, AppUpdateCheckStatus.UnableToCheckForUpdate.ToString());
        }

        [Fact]
        public void ProTrayAnswersOnItsPortAndExitsOnShutDown()
        {
            var tray = TrayProcess.Start("Fennedor.Services.TrayAppPRO.exe", ProgramRunner.NewScratchFolder());
            try
            {
                // Past the first rounds of the tray's once-a-second loop, which also keeps its server.
                Thread.Sleep(2500);
                Assert.True(IpcManager.TrayApp.SendMessage(TrayAppEnum.ShutDown, false));
                Assert.True(tray.WaitForExit(15000));
            }
            finally
            {
                tray.Dispose();
            }
        }

        [Fact]
        public void KioskModeRestartsTheAppUntilKioskOff()
        {
            var registry = ProgramRunner.NewScratchFolder();
            // The config service counts as running for the SCM stand-in while its lock file holds a
            // live pid (this test's), written below; its IPC port is pointed at a closed port.
            var scm = Path.Combine(registry, "scm");
            Directory.CreateDirectory(scm);
            WriteValues(registry, @"software\fennedor\reactiv\appports",
                $"<value name=\"ConfigServicesPort\" type=\"int\">{FreePort()}</value>");

            // The "Reactiv app": notes each start and ends at once.
            var launches = Path.Combine(registry, "launches.txt");
            var app = Path.Combine(registry, "FakeReactiv.sh");
            File.WriteAllText(app, "#!/bin/sh\necho started >> '" + launches + "'\n");
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + app + "\"") { UseShellExecute = false }).WaitForExit();
            Func<int> started = () => File.Exists(launches) ? File.ReadAllLines(launches).Length : 0;

            using (TrayProcess.Start("Fennedor.Services.TrayAppIWB.exe", registry, ("FENNEDOR_SCM_DIR", scm)))
            {
                // Sent while the config service is not running: the kiosk loop ends at once, and a
                // later start still begins one.
                Assert.True(IpcManager.TrayApp.SendMessage(TrayAppEnum.SendSettings, new KioskModeModel { KioskMode = true, ReactivFilePath = app }, false));
                File.WriteAllText(Path.Combine(scm, "Reactiv_ConfigurationService.lock"), Process.GetCurrentProcess().Id.ToString());
                // The tray's once-a-second loop has to have seen the config service running.
                Thread.Sleep(2500);
                Assert.True(IpcManager.TrayApp.SendMessage(TrayAppEnum.SendSettings, new KioskModeModel { KioskMode = true, ReactivFilePath = app }, false));
                var until = DateTime.UtcNow.AddSeconds(20);
                while (started() < 2 && DateTime.UtcNow < until)
                {
                    Thread.Sleep(200);
                }
                Assert.True(started() >= 2, "the app was not started again after it ended");

                Assert.True(IpcManager.TrayApp.SendMessage(TrayAppEnum.KioskOff, false));
                var afterOff = started();
                Thread.Sleep(3000);
                Assert.Equal(afterOff, started());
            }
        }

        [Fact]
        public void CalendarListIsTheSignInErrorWhenSignInFails()
        {
            var registry = ProgramRunner.NewScratchFolder();
            // Sign-in authority: a closed loopback port (the plain sign-in stand-in: it never signs in).
            WriteValues(registry, @"software\fennedor\reactiv\services",
                $"<value name=\"O365Authority\" type=\"string\">https://127.0.0.1:{FreePort()}/common</value>");

            using (TrayProcess.Start("Fennedor.Services.TrayAppIWB.exe", registry))
            {
                var groups = IpcManager.TrayApp.SendMessage<List<CalendarGroupModel>, CalendarRequestModel>(
                    TrayAppEnum.CalendarList_Get, new CalendarRequestModel { EmailAddress = "board@example.org" }, null);

                var error = Assert.Single(groups);
                Assert.Equal("Error", error.Name);
                Assert.Equal("Sign In Failed", error.ID);
            }
        }

        private sealed class TrayProcess : IDisposable
        {
            private readonly Process process;

            private TrayProcess(Process process)
            {
                this.process = process;
            }

            public static TrayProcess Start(string exe, string registry, params (string Name, string Value)[] environment)
            {
                IpcManager.IsIWB = exe.Contains("IWB");
                var psi = new ProcessStartInfo("mono", "\"" + ProgramRunner.OutputPath(exe) + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
                psi.EnvironmentVariables["HOME"] = registry;
                foreach (var variable in environment)
                {
                    psi.EnvironmentVariables[variable.Name] = variable.Value;
                }
                var tray = new TrayProcess(Process.Start(psi));
                tray.process.OutputDataReceived += (s, e) => { };
                tray.process.ErrorDataReceived += (s, e) => { };
                tray.process.BeginOutputReadLine();
                tray.process.BeginErrorReadLine();

                var until = DateTime.UtcNow.AddSeconds(60);
                while (!IpcManager.TrayApp.SendMessage(TrayAppEnum.TrayAppIsRunning, false))
                {
                    if (tray.process.HasExited || DateTime.UtcNow > until)
                    {
                        tray.Dispose();
                        throw new TimeoutException(exe + " did not answer on its port");
                    }
                    Thread.Sleep(250);
                }
                return tray;
            }

            public bool WaitForExit(int milliseconds) => process.WaitForExit(milliseconds);

            public void Dispose()
            {
                if (!process.HasExited)
                {
                    IpcManager.TrayApp.SendMessage(TrayAppEnum.ShutDown, false);
                    if (!process.WaitForExit(10000))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                process.Dispose();
            }
        }

        /// <summary>Loopback stand-in for the update server: serves &lt;container&gt;/version.xml.</summary>
        private sealed class UpdateSource : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public UpdateSource()
            {
                // A host name: the Blob client takes an IP address for a path-style account.
                Url = $"http://localhost:{FreePort()}/";
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public string Url { get; }
            public volatile string LatestVersion = "1.0.0.0";
            public string Requested = string.Empty;

            private void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }

                    var path = context.Request.Url.AbsolutePath;
                    Requested += path + "\n";
                    var xml = "<versioninformation><latestversion>" + LatestVersion + "</latestversion>" +
                              "<filename>Reactiv_Setup_" + LatestVersion + "</filename></versioninformation>";
                    // The installer: bytes that carry no signature.
                    var isInstaller = path.EndsWith("/Reactiv_Setup_" + LatestVersion + ".exe");
                    var body = isInstaller ? new byte[4096] : Encoding.UTF8.GetBytes(xml);
                    context.Response.StatusCode = path.EndsWith("/version.xml") || isInstaller ? 200 : 404;
                    context.Response.ContentLength64 = body.Length;
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
