using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

// Tests start programs, servers and change process-wide state: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Fennedor.Tests
{
    /// <summary>Runs one of the suite's programs under Mono, with its own scratch registry.</summary>
    internal static class ProgramRunner
    {
        public static string OutputPath(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        public static string NewScratchFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "fennedor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Writes the values of an HKLM key (e.g. software\fennedor\reactiv\services) in Mono's registry files.</summary>
        public static void WriteValues(string registry, string key, params string[] values)
        {
            // Mono keeps each key as a folder (lower case) with a values.xml.
            var dir = Path.Combine(registry, "LocalMachine", key.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + string.Join("", values) + "</values>");
        }

        public static (int ExitCode, string Output, string Error) Run(string exe, string registryPath, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + OutputPath(exe) + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            using (var process = Process.Start(psi))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(exe); }
                process.WaitForExit();
                return (process.ExitCode, output.Result, error.Result);
            }
        }
    }
}
