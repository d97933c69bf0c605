using System.Threading.Tasks;
using Fennedor.Helpers;

namespace Fennedor.Interfaces
{
    /// <summary>
    /// The licence portal's event log, as the crash report and the log upload use it.
    /// </summary>
    public interface ILicensePortalProxy
    {
        Task LogCrashAsync(CrashReportData crashData);

        /// <summary>Uploads the collected event log data; true when it was sent.</summary>
        Task<bool> SendData(bool useLocal = false);
    }
}
