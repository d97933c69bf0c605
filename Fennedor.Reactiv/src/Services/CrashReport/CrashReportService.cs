using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;
using Fennedor.ViewModels;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Shows unhandled exceptions in the crash window. The first exception opens the window with
    /// a new crash report (extra data from the callback given at construction, the email
    /// addresses and the log file); later exceptions are added to the same report. Closing the
    /// window sends the report and ends the application (CrashReportViewModel, CrashView).
    /// </summary>
    public partial class CrashReportService : IEnableLogger
    {
        private readonly Func<List<Tuple<string, string>>> extraDataProvider;
        private readonly object sync = new object();
        private ReplaySubject<Exception> exceptions;

        public CrashReportService(Func<List<Tuple<string, string>>> extraDataProvider)
        {
            this.extraDataProvider = extraDataProvider;
        }

        public CrashReportEmail Email { get; set; }

        public string LogFile { get; set; }

        /// <summary>
        /// The report of this run, once the first exception has been shown.
        /// </summary>
        public CrashReportViewModel Report { get; private set; }

        public Task ShowExceptionAsync(Exception exception)
        {
            return UIThreadHelper.RunAsync(() =>
            {
                bool open = false;
                lock (sync)
                {
                    if (exceptions == null)
                    {
                        exceptions = new ReplaySubject<Exception>();
                        open = true;
                    }
                }

                exceptions.OnNext(exception);

                if (open)
                {
                    List<Tuple<string, string>> extraData = null;
                    try
                    {
                        extraData = extraDataProvider?.Invoke();
                    }
                    catch (Exception e)
                    {
                        this.Log().Warn(e, "Extra crash data could not be collected");
                    }

                    Report = new CrashReportViewModel(exceptions, Email, extraData ?? new List<Tuple<string, string>>(), LogFile);
                    var view = new CrashView(new CrashViewModel(Report));
                    view.Show();
                    view.Activate();
                }
            });
        }
    }
}
