using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Fennedor.Services.Models;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Xunit;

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
        public void IwbTrayAnswersUpdateChecksFromTheSourceItIsPointedAt()
        {
            using (var source = new UpdateSource())
            {
                var registry = ProgramRunner.NewScratchFolder();
                WriteValues(registry, @"software\fennedor\reactiv\services",
                    $"<value name=\"UpdateServerUrl\" type=\"string\">{source.Url}</value>");

                using (var tray = TrayProcess.Start("Fennedor.Services.TrayAppIWB.exe", registry))
                {
                    Assert.True(IpcManager.TrayApp.SendMessage(TrayAppEnum.SetVersion, "1.0.0.0", false));

                    // Newer on the server: the answer is the installer the version file names.
                    source.LatestVersion = "2.0.0.0";
                    Assert.Equal("Reactiv_Setup_2.0.0.0.exe", IpcManager.TrayApp.SendMessage<string>(TrayAppEnum.CheckForUpdate, null));

                    // Same version on the server: the answer is the check's status.
                    source.LatestVersion = "1.0.0.0";
                    Assert.Equal(AppUpdateCheckStatus.NoUpdateFound.ToString(), IpcManager.TrayApp.SendMessage<string>(TrayAppEnum.CheckForUpdate, null));

                    Assert.Contains("/iwb-release/version.xml", source.Requested);
                }
            }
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
            // live pid (this test's); its IPC port is pointed at a closed port.
            var scm = Path.Combine(registry, "scm");
            Directory.CreateDirectory(scm);
            File.WriteAllText(Path.Combine(scm, "Reactiv_ConfigurationService.lock"), Process.GetCurrentProcess().Id.ToString());
            WriteValues(registry, @"software\fennedor\reactiv\appports",
                $"<value name=\"ConfigServicesPort\" type=\"int\">{UpdateSource.FreePort()}</value>");

            // The "Reactiv app": notes each start and ends at once.
            var launches = Path.Combine(registry, "launches.txt");
            var app = Path.Combine(registry, "FakeReactiv.sh");
            File.WriteAllText(app, "#!/bin/sh\necho started >> '" + launches + "'\n");
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + app + "\"") { UseShellExecute = false }).WaitForExit();
            Func<int> started = () => File.Exists(launches) ? File.ReadAllLines(launches).Length : 0;

            using (TrayProcess.Start("Fennedor.Services.TrayAppIWB.exe", registry, ("FENNEDOR_SCM_DIR", scm)))
            {
                // The tray's once-a-second loop has to have seen the config service running first:
                // a kiosk loop started before that ends at once.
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

        private static void WriteValues(string registry, string key, params string[] values)
        {
            // Mono keeps each key as a folder (lower case) with a values.xml.
            var dir = Path.Combine(registry, "LocalMachine", key.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + string.Join("", values) + "</values>");
        }

        [Fact]
        public void CalendarListIsTheSignInErrorWhenSignInFails()
        {
            var registry = ProgramRunner.NewScratchFolder();
            // Sign-in authority: a closed loopback port (the plain sign-in stand-in: it never signs in).
            WriteValues(registry, @"software\fennedor\reactiv\services",
                $"<value name=\"O365Authority\" type=\"string\">https://127.0.0.1:{UpdateSource.FreePort()}/common</value>");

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
                Url = $"http://127.0.0.1:{FreePort()}/";
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public static int FreePort()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                return port;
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

                    Requested += context.Request.Url.AbsolutePath + "\n";
                    var xml = "<versioninformation><latestversion>" + LatestVersion + "</latestversion>" +
                              "<filename>Reactiv_Setup_" + LatestVersion + "</filename></versioninformation>";
                    var body = Encoding.UTF8.GetBytes(xml);
                    context.Response.StatusCode = context.Request.Url.AbsolutePath.EndsWith("/version.xml") ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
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
