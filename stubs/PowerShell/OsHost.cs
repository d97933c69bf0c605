// Stand-in for the Windows side the suite's PowerShell scripts talk to (firewall, netsh, shutdown,
// ipconfig). State lives in a folder: FENNEDOR_OSHOST_DIR, else <temp>/fennedor-oshost.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    internal static class OsHost
    {
        private static readonly object Sync = new object();

        internal static string Folder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("FENNEDOR_OSHOST_DIR");
                if (string.IsNullOrWhiteSpace(dir))
                {
                    dir = Path.Combine(Path.GetTempPath(), "fennedor-oshost");
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Every statement asked of the host, one a line.</summary>
        internal static string LogPath => Path.Combine(Folder, "commands.log");

        /// <summary>Firewall rules, one a line: display name, then the rest of the New- call.</summary>
        internal static string RulesPath => Path.Combine(Folder, "firewall-rules.txt");

        /// <summary>Runs each ';'-separated statement; false when any of them wrote an error.</summary>
        internal static bool Run(string script, Collection<PSObject> output)
        {
            bool ok = true;
            lock (Sync)
            {
                foreach (var statement in SplitStatements(script ?? string.Empty))
                {
                    File.AppendAllText(LogPath, statement + Environment.NewLine);
                    ok &= RunStatement(statement, output);
                }
            }
            return ok;
        }

        private static bool RunStatement(string statement, Collection<PSObject> output)
        {
            var verb = statement.Split(' ')[0];
            switch (verb.ToLowerInvariant())
            {
                case "new-netfirewallrule":
                    {
                        var name = DisplayName(statement);
                        if (name == null) return false;
                        File.AppendAllText(RulesPath, name + "\t" + statement + Environment.NewLine);
                        output.Add(new PSObject(name));
                        return true;
                    }
                case "get-netfirewallrule":
                    {
                        var name = DisplayName(statement);
                        var found = ReadRules().Where(r => r.Name == name).ToList();
                        foreach (var rule in found) output.Add(new PSObject(rule.Name));
                        // The real cmdlet writes an error when no rule has that name.
                        return found.Count > 0;
                    }
                case "remove-netfirewallrule":
                    {
                        var name = DisplayName(statement);
                        var rules = ReadRules();
                        var kept = rules.Where(r => r.Name != name).Select(r => r.Line).ToList();
                        File.WriteAllLines(RulesPath, kept);
                        return kept.Count < rules.Count;
                    }
                default:
                    // netsh, shutdown.exe, ipconfig and the rest are recorded only.
                    return true;
            }
        }

        private static IEnumerable<string> SplitStatements(string script)
        {
            var parts = new List<string>();
            var current = new System.Text.StringBuilder();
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
            return File.ReadAllLines(RulesPath)
                .Where(l => l.Length > 0)
                .Select(l => (l.Split('\t')[0], l))
                .ToList();
        }
    }
}
