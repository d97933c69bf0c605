namespace Fennedor.Reactiv.Services
{
    public partial class CrashReportService : ICrashReportService
    {
    }
}
