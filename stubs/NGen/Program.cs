// Stand-in for ngen.exe (the .NET native image generator, Windows only). It takes the same command
// lines the installer sends ("install <file> ...", "uninstall <file> ...", "/queue pause|continue"),
// checks that the named assembly exists, and appends each call with its result to
// <FENNEDOR_OSHOST_DIR or temp/fennedor-oshost>/ngen.log. No native images are made.
using System;
using System.IO;
using System.Linq;

namespace NGen
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var dir = Environment.GetEnvironmentVariable("FENNEDOR_OSHOST_DIR");
            if (string.IsNullOrWhiteSpace(dir)) dir = Path.Combine(Path.GetTempPath(), "fennedor-oshost");
            Directory.CreateDirectory(dir);

            int exitCode = Run(args, out string result);
            var line = string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)) + " => " + result;
            // Several copies may run at once: a lock file made with CreateNew (atomic) lets one
            // write at a time.
            var log = Path.Combine(dir, "ngen.log");
            var lockFile = log + ".lock";
            for (int attempt = 0; ; attempt++)
            {
                FileStream held;
                try
                {
                    held = new FileStream(lockFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                catch (IOException) when (attempt < 1000)
                {
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
                using (held)
                {
                    File.AppendAllText(log, line + Environment.NewLine);
                }
                File.Delete(lockFile);
                break;
            }
            Console.WriteLine(result);
            return exitCode;
        }

        private static int Run(string[] args, out string result)
        {
            if (args.Length == 0)
            {
                result = "usage";
                return 1;
            }

            switch (args[0].ToLowerInvariant())
            {
                case "/queue":
                    result = args.Length > 1 ? "queue " + args[1] : "queue";
                    return 0;
                case "install":
                case "uninstall":
                    if (args.Length < 2 || !File.Exists(args[1]))
                    {
                        result = "error: file not found";
                        return 1;
                    }
                    result = args[0].ToLowerInvariant() == "install" ? "installed" : "uninstalled";
                    return 0;
                default:
                    result = "error: unknown action";
                    return 1;
            }
        }
    }
}
