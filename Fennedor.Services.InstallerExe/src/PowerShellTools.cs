/*
 * Runs a PowerShell script in a new in-process instance and reports success as the absence of
 * errors.
 */
using System.Management.Automation;

namespace Fennedor.Services.InstallerExe
{
    public class PowerShellTools
    {
        public static bool RunPsCommand(string script)
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.AddScript(script);
                powerShell.Invoke();
                // Script output is discarded; exceptions from Invoke are not caught here.
                return !powerShell.HadErrors;
            }
        }

    }
}
