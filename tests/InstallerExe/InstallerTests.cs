using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Fennedor.Tests.InstallerExe
{
    public class InstallerTests
    {
        internal static (int ExitCode, string Output) RunInstaller(string scratch, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + ProgramRunner.OutputPath("Fennedor.Services.InstallerExe.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(scratch, "registry");
            // Mono keeps HKEY_CURRENT_USER under $HOME/.mono/registry.
            psi.EnvironmentVariables["HOME"] = scratch;
            psi.EnvironmentVariables["windir"] = scratch;
            psi.EnvironmentVariables["FENNEDOR_OSHOST_DIR"] = Path.Combine(scratch, "oshost");
            psi.EnvironmentVariables["FENNEDOR_POWERSHELL"] = ProgramRunner.OutputPath("WindowsShell.exe");
            using (var process = Process.Start(psi))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException("installer"); }
                return (process.ExitCode, output + error.Result);
            }
        }

        internal static string ReadValue(string scratch, string hive, string key, string name)
        {
            var root = hive == "CurrentUser" ? Path.Combine(scratch, ".mono", "registry") : Path.Combine(scratch, "registry");
            var file = Path.Combine(new[] { root, hive }.Concat(key.ToLowerInvariant().Split('\\')).Concat(new[] { "values.xml" }).ToArray());
            if (!File.Exists(file)) return null;
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        private static string FirewallRules(string scratch)
        {
            var file = Path.Combine(scratch, "oshost", "firewall-rules.txt");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        [Fact]
        public void InstallWritesPortsAndOpensTheKeyboardRuleUninstallClosesIt()
        {
            var scratch = ProgramRunner.NewScratchFolder();

            Assert.Equal(0, RunInstaller(scratch, "-i").ExitCode);

            foreach (var name in new[] { "ReactivPort", "TrayAppPort", "NetworkServicesPort", "ConfigServicesPort" })
            {
                Assert.True(int.Parse(ReadValue(scratch, "LocalMachine", @"Software\Fennedor\Reactiv\AppPorts", name)) > 0, name);
                Assert.Equal(ReadValue(scratch, "LocalMachine", @"Software\Fennedor\Reactiv\AppPorts", name),
                    ReadValue(scratch, "CurrentUser", @"Software\Fennedor\Reactiv\AppPorts", name));
            }
            Assert.Equal("1", ReadValue(scratch, "LocalMachine", @"Software\Fennedor\Reactiv\FirewallRules", "Reactiv_RemoteKeyboardService"));
            Assert.Contains("Reactiv_RemoteKeyboardService\tNew-NetFirewallRule", FirewallRules(scratch));
            Assert.Contains("-LocalPort @('80')", FirewallRules(scratch));

            Assert.Equal(0, RunInstaller(scratch, "-u").ExitCode);

            Assert.DoesNotContain("Reactiv_RemoteKeyboardService", FirewallRules(scratch));
        }

        [Fact]
        public void PrecompileSwitchRunsNgenForEachListedAssembly()
        {
            var scratch = ProgramRunner.NewScratchFolder();
            // The installer finds ngen under %windir%, the scratch folder here.
            var ngenDir = Path.Combine(scratch, "Microsoft.NET", "Framework64", "v4.0.30319");
            Directory.CreateDirectory(ngenDir);
            File.Copy(ProgramRunner.OutputPath("ngen.exe"), Path.Combine(ngenDir, "ngen.exe"));
            var app = Path.Combine(scratch, "app folder");

            Assert.Equal(0, RunInstaller(scratch, "-iiwb", "\"" + app + "\"").ExitCode);

            // Each line is the command ngen got, then " => " and its result.
            var sent = File.ReadAllLines(Path.Combine(scratch, "oshost", "ngen.log")).Select(l => l.Substring(0, l.IndexOf(" => "))).ToList();
            Assert.Equal("/queue pause", sent.First());
            Assert.Equal("/queue continue", sent.Last());
            Assert.Equal(7, sent.Count(l => l.StartsWith("install ")));
            Assert.Contains(sent, l => l.StartsWith("install \"" + Path.Combine(app, "DevExpress.Images.v21.1.dll") + "\""));
        }

        [Fact]
        public void UnknownSwitchOrPrecompileWithoutFolderDoesNothing()
        {
            var scratch = ProgramRunner.NewScratchFolder();

            Assert.Equal(0, RunInstaller(scratch, "-x").ExitCode);
            Assert.Equal(0, RunInstaller(scratch, "-iiwb").ExitCode);

            Assert.False(Directory.Exists(Path.Combine(scratch, "registry")));
            Assert.False(Directory.Exists(Path.Combine(scratch, ".mono")));
            Assert.False(Directory.Exists(Path.Combine(scratch, "oshost")));
        }
    }
}
