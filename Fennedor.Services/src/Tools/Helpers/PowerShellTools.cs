/*
 * Runs PowerShell script text in-process, either reporting only whether it succeeded or capturing
 * its output as lines of text.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.Generic;

namespace Fennedor.Services.Tools.Helpers
{
    public class PowerShellTools
    {
        public static bool RunPsCommand(string script)
        {
            using (PowerShell ps = PowerShell.Create()) {
                ps.AddScript(script);
                ps.Invoke();
                // Output objects are discarded; the result is false when anything was written to
                // the error stream.
                return !ps.HadErrors;
            }
        }

        public static List<string> RunDosCommand(string script)
        {
            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();

            var pipeline = runspace.CreatePipeline();
            pipeline.Commands.AddScript(script);
            // Piping through Out-String renders every object as text. The loop below drops
            // carriage returns and splits on line feeds, so "a\r\nb\r\n" yields "a", "b" and a
            // trailing "".
            pipeline.Commands.Add("Out-String");

            var psOutput = pipeline.Invoke();
            runspace.Close();

            var lines = new List<string>();
            foreach (var output in psOutput) {
                var outputLines = output.ToString().Replace("\r", "").Split('\n');
                lines.AddRange(outputLines);
            }

            return lines;
        }
    }
}
