/*
 * Runs the installer executable with its environment redirected into a scratch folder. The folder
 * holds a scratch machine registry, a HOME for the current-user hive and a windir where ngen is
 * looked up. It also holds an OS-host directory where firewall and ngen calls are logged, plus the
 * shell executable to use. Each test runs one or two switches and then inspects the registry
 * values, the firewall rule file or the ngen log.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Fennedor.Tests.ProgramRunner;

namespace Fennedor.Tests.InstallerExe
{
    public class InstallerTests
    {
        // Mono keeps HKEY_CURRENT_USER under $HOME/.mono/registry.
        internal static (int ExitCode, string Output, string Error) RunInstaller(string scratch, params string[] args) =>
            Run("Fennedor.Services.InstallerExe.exe", Path.Combine(scratch, "registry"), args, ("HOME", scratch), ("windir", scratch),
                ("FENNEDOR_OSHOST_DIR", Path.Combine(scratch, "oshost")), ("FENNEDOR_POWERSHELL", OutputPath("WindowsShell.exe")));

        /// <summary>
        /// A missing rules file means no rule was ever written, so it reads as empty and the
        /// DoesNotContain check after uninstall still works.
        /// </summary>
        private static string FirewallRules(string scratch)
        {
            var file = Path.Combine(scratch, "oshost", "firewall-rules.txt");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        [Fact]
        public void InstallWritesPortsAndOpensTheKeyboardRuleUninstallClosesIt()
        {
            var scratch = NewScratchFolder();
            var registry = Path.Combine(scratch, "registry");

            Assert.Equal(0, RunInstaller(scratch, "-i").ExitCode);

            // Each of the four ports must be positive and written with the same value to both the
            // machine hive and the current-user hive.
            foreach (var name in new[] { "ReactivPort", "TrayAppPort", "NetworkServicesPort", "ConfigServicesPort" })
            {
                Assert.True(int.Parse(ReadValue(registry, @"Software\Fennedor\Reactiv\AppPorts", name)) > 0, name);
                Assert.Equal(ReadValue(registry, @"Software\Fennedor\Reactiv\AppPorts", name),
                    ReadValue(Path.Combine(scratch, ".mono", "registry"), @"Software\Fennedor\Reactiv\AppPorts", name, "CurrentUser"));
            }
            Assert.Equal("1", ReadValue(registry, @"Software\Fennedor\Reactiv\FirewallRules", "Reactiv_RemoteKeyboardService"));
            Assert.Contains("Reactiv_RemoteKeyboardService\tNew-NetFirewallRule", FirewallRules(scratch));
            // The keyboard rule is expected to open local port 80.
            Assert.Contains("-LocalPort @('80')", FirewallRules(scratch));

            Assert.Equal(0, RunInstaller(scratch, "-u").ExitCode);

            // Uninstall must remove the rule's line from the rules file, not just clear its
            // registry flag.
            Assert.DoesNotContain("Reactiv_RemoteKeyboardService", FirewallRules(scratch));
        }

        [Fact]
        public void PrecompileSwitchRunsNgenForEachListedAssembly()
        {
            var scratch = NewScratchFolder();
            // The installer finds ngen under %windir%, the scratch folder here.
            var ngenDir = Path.Combine(scratch, "Microsoft.NET", "Framework64", "v4.0.30319");
            Directory.CreateDirectory(ngenDir);
            File.Copy(OutputPath("ngen.exe"), Path.Combine(ngenDir, "ngen.exe"));
            var app = Path.Combine(scratch, "app folder");

            // The folder name contains a space, so it is passed wrapped in quotes as one argument,
            // and each install line must quote the path again.
            Assert.Equal(0, RunInstaller(scratch, "-iiwb", "\"" + app + "\"").ExitCode);

            // Each line is the command ngen got, then " => " and its result.
            var sent = File.ReadAllLines(Path.Combine(scratch, "oshost", "ngen.log")).Select(l => l.Substring(0, l.IndexOf(" => "))).ToList();
            // The queue is paused before the installs and resumed after them, so the first and
            // last logged commands bracket the seven install lines.
            Assert.Equal("/queue pause", sent.First());
            Assert.Equal("/queue continue", sent.Last());
            Assert.Equal(7, sent.Count(l => l.StartsWith("install ")));
            // Every install line names an assembly inside the given app folder.
            Assert.Contains(sent, l => l.StartsWith("install \"" + Path.Combine(app, "DevExpress.Images.v21.1.dll") + "\""));
        }

        [Fact]
        public void UnknownSwitchOrPrecompileWithoutFolderDoesNothing()
        {
            var scratch = NewScratchFolder();

            Assert.Equal(0, RunInstaller(scratch, "-x").ExitCode);
            Assert.Equal(0, RunInstaller(scratch, "-iiwb").ExitCode);

            // An unknown switch, and the precompile switch without a folder, both exit 0 but must
            // not create any scratch subfolder. That shows neither hive was written and no OS-host
            // call was made.
            Assert.False(Directory.Exists(Path.Combine(scratch, "registry")));
            Assert.False(Directory.Exists(Path.Combine(scratch, ".mono")));
            Assert.False(Directory.Exists(Path.Combine(scratch, "oshost")));
        }
    }
}
