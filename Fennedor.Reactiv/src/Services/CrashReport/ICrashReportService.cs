using System;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Shows the crash report for an exception the app could not handle (registered by the Bootstrapper).
    /// </summary>
    public interface ICrashReportService
    {
        Task ShowExceptionAsync(Exception exception);
    }
}
