using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Tests.InstallerExe;
using ZetaIpc.Runtime.Client;

namespace Fennedor.Tests.ConfigServices
{
    /// <summary>
    /// Runs the configuration service under mono-service with a scratch registry: the installer's -i
    /// writes its IPC port and the app's port, a setting points the automation server at a free loopback port.
    /// </summary>
    public sealed class ConfigServiceHost : IDisposable
    {
        private Process process;

        public ConfigServiceHost()
        {
            Scratch = ProgramRunner.NewScratchFolder();
            Registry = Path.Combine(Scratch, "registry");
            OsHost = Path.Combine(Scratch, "oshost");
            AutomationPort = ProgramRunner.FreePort();
            ProgramRunner.WriteValues(Registry, @"software\fennedor\reactiv\services",
                $"<value name=\"AutomationPort\" type=\"int\">{AutomationPort}</value>",
                "<value name=\"AutomationListenOnAllInterfaces\" type=\"int\">0</value>");
            InstallAndStart();
        }

        /// <summary>Stops the service, runs -i again (new ports) and starts it, as an upgrade does.</summary>
        public void Reinstall()
        {
            Dispose();
            // A killed mono-service leaves its lock file, which stops the next start.
            File.Delete(Path.Combine(Scratch, "service.lock"));
            InstallAndStart();
        }

        private void InstallAndStart()
        {
            InstallerTests.RunInstaller(Scratch, "-i");
            IpcPort = int.Parse(ProgramRunner.ReadValue(Registry, AppPortInfo.AppPortsPath, AppPortInfo.ConfigServicesPortName));
            AppPort = int.Parse(ProgramRunner.ReadValue(Registry, AppPortInfo.AppPortsPath, AppPortInfo.ReactivPortName));

            // Mono keeps HKEY_CURRENT_USER under $HOME/.mono/registry.
            process = ProgramRunner.StartService("Fennedor.Services.ConfigServices.exe", Registry, Path.Combine(Scratch, "service.lock"), ("HOME", Scratch),
                ("FENNEDOR_OSHOST_DIR", OsHost), ("FENNEDOR_SCM_DIR", Path.Combine(Scratch, "scm")), ("FENNEDOR_POWERSHELL", ProgramRunner.OutputPath("WindowsShell.exe")));

            var until = DateTime.UtcNow.AddSeconds(60);
            while (Send("Config::Ping:") != "true")
            {
                if (process.HasExited || DateTime.UtcNow > until)
                {
                    Dispose();
                    throw new TimeoutException("The configuration service did not answer Ping");
                }
                Thread.Sleep(250);
            }
        }

        public string Scratch { get; }
        public string Registry { get; }
        public string OsHost { get; }
        public int IpcPort { get; private set; }
        public int AppPort { get; private set; }
        public int AutomationPort { get; }

        /// <summary>Sends one "Service::Command:json" message the way IpcManager does; null when unreachable.</summary>
        public string Send(string message)
        {
            try
            {
                var client = new IpcClient { Timeout = 20000 };
                client.Initialize(IpcPort);
                return client.Send(message);
            }
            catch (WebException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
