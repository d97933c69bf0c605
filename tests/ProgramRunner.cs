using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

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

        /// <summary>Reads a value of a key (in HKLM unless another hive is named) from Mono's registry files; null when absent.</summary>
        public static string ReadValue(string registry, string key, string name, string hive = "LocalMachine")
        {
            var file = Path.Combine(registry, hive, key.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar), "values.xml");
            if (!File.Exists(file)) return null;
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        private static ProcessStartInfo Mono(string arguments, string registryPath, (string Name, string Value)[] environment)
        {
            var psi = new ProcessStartInfo("mono", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            foreach (var (name, value) in environment) psi.EnvironmentVariables[name] = value;
            return psi;
        }

        public static (int ExitCode, string Output, string Error) Run(string exe, string registryPath, string[] args, params (string, string)[] environment)
        {
            using (var process = Process.Start(Mono("\"" + OutputPath(exe) + "\" " + string.Join(" ", args), registryPath, environment)))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(exe); }
                process.WaitForExit();
                return (process.ExitCode, output.Result, error.Result);
            }
        }

        /// <summary>Starts a service program under mono-service; its output is read and dropped.</summary>
        public static Process StartService(string exe, string registryPath, string lockFile, params (string, string)[] environment)
        {
            var process = Process.Start(Mono($"/usr/lib/mono/4.5/mono-service.exe -d:\"{OutputPath("")}\" -l:\"{lockFile}\" {exe}", registryPath, environment));
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }
    }
}
