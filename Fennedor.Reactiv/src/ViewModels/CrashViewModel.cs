using ReactiveUI;
using Fennedor.ViewModels;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The crash window's content: the crash report (base library CrashReportViewModel) that
    /// collects the exceptions, shows them and sends the report when the app is closed.
    /// </summary>
    public class CrashViewModel : ReactiveObject
    {
        public CrashViewModel(CrashReportViewModel report)
        {
            Report = report;
        }

        public CrashReportViewModel Report { get; }
    }
}
