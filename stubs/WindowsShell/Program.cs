// Stand-in for the Windows PowerShell program, for the scripts the suite sends through the
// PowerShell stand-in (FENNEDOR_POWERSHELL=<path>/WindowsShell.exe). Called as
// "-NoProfile -NonInteractive -Command <script>". Every statement is appended to commands.log;
// the firewall cmdlets keep their rules in firewall-rules.txt; netsh, shutdown.exe, ipconfig and
// anything else are only recorded. Folder: FENNEDOR_OSHOST_DIR, else <temp>/fennedor-oshost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WindowsShell
{
    internal static class Program
    {
        private static string Folder;

        private static int Main(string[] args)
        {
            int at = Array.FindIndex(args, a => string.Equals(a, "-Command", StringComparison.OrdinalIgnoreCase));
            if (at < 0 || at + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: -Command <script>");
                return 1;
            }
            string script = string.Join(" ", args.Skip(at + 1));

            Folder = Environment.GetEnvironmentVariable("FENNEDOR_OSHOST_DIR");
            if (string.IsNullOrWhiteSpace(Folder)) Folder = Path.Combine(Path.GetTempPath(), "fennedor-oshost");
            Directory.CreateDirectory(Folder);

            // One script at a time: several callers may run at once.
            using (var mutex = new Mutex(false, "fennedor-oshost"))
            {
                mutex.WaitOne();
                try
                {
                    bool ok = true;
                    foreach (var statement in SplitStatements(script))
                    {
                        File.AppendAllText(Path.Combine(Folder, "commands.log"), statement + Environment.NewLine);
                        ok &= Run(statement);
                    }
                    return ok ? 0 : 1;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private static string RulesPath => Path.Combine(Folder, "firewall-rules.txt");

        private static bool Run(string statement)
        {
            switch (statement.Split(' ')[0].ToLowerInvariant())
            {
                case "new-netfirewallrule":
                    {
                        var name = DisplayName(statement);
                        if (name == null)
                        {
                            Console.Error.WriteLine("New-NetFirewallRule: -DisplayName is required");
                            return false;
                        }
                        File.AppendAllText(RulesPath, name + "\t" + statement + Environment.NewLine);
                        // Prints only the display name, where the real New-NetFirewallRule outputs
                        // the created rule object.
                        Console.WriteLine(name);
                        return true;
                    }
                case "get-netfirewallrule":
                    {
                        var name = DisplayName(statement);
                        // Matches the display name exactly and prints only that name, whereas the
                        // real Get-NetFirewallRule also takes wildcards in -DisplayName and
                        // outputs whole rule objects.
                        var found = ReadRules().Where(r => r.Name == name).ToList();
                        foreach (var rule in found) Console.WriteLine(rule.Name);
                        if (found.Count == 0)
                        {
                            Console.Error.WriteLine($"Get-NetFirewallRule: No rule found with DisplayName '{name}'");
                            return false;
                        }
                        return true;
                    }
                case "remove-netfirewallrule":
                    {
                        var name = DisplayName(statement);
                        var rules = ReadRules();
                        var kept = rules.Where(r => r.Name != name).Select(r => r.Line).ToList();
                        File.WriteAllLines(RulesPath, kept);
                        if (kept.Count == rules.Count)
                        {
                            Console.Error.WriteLine($"Remove-NetFirewallRule: No rule found with DisplayName '{name}'");
                            return false;
                        }
                        return true;
                    }
                default:
                    return true;
            }
        }

        private static IEnumerable<string> SplitStatements(string script)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            // Only single quotes are tracked, so a ';' inside double quotes ends a statement here,
            // where PowerShell keeps it in the string.
            bool quoted = false;
            foreach (char c in script)
            {
                if (c == '\'') quoted = !quoted;
                if (c == ';' && !quoted)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            parts.Add(current.ToString());
            return parts.Select(p => p.Trim()).Where(p => p.Length > 0);
        }

        private static string DisplayName(string statement)
        {
            var match = Regex.Match(statement, @"-DisplayName\s+'((?:[^']|'')*)'");
            return match.Success ? match.Groups[1].Value.Replace("''", "'") : null;
        }

        private static List<(string Name, string Line)> ReadRules()
        {
            if (!File.Exists(RulesPath)) return new List<(string, string)>();
            return File.ReadAllLines(RulesPath).Where(l => l.Length > 0).Select(l => (l.Split('\t')[0], l)).ToList();
        }
    }
}
