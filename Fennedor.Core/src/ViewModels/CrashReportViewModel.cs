/*
 * Builds a crash report for the running program, collects exceptions into it, and sends it out
 * when the user closes the app. The constructor gathers machine, product and contact details into
 * one CrashReportData and subscribes to the exception stream; each exception adds entries to
 * Report.Exceptions and recomputes Report.CrashId. The CloseApplication command drives the ending:
 * it stops the subscription and renders HtmlReport. It then mails the report through SendGrid,
 * with the parsed log file and a JSON attachment, and passes it to a license portal proxy before
 * shutting the application down. OpenLogFile lets the user open the log file with its associated
 * program.
 */
using Newtonsoft.Json;
using ReactiveUI;
using SendGrid;
using SendGrid.Helpers.Mail;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using Fennedor.Interfaces;
using Fennedor.Services;
using Splat;

namespace Fennedor.ViewModels
{
    /// <summary>
    /// Disposing releases the exception subscription and both commands.
    /// </summary>
    public class CrashReportViewModel : ReactiveObject, IEnableLogger, IDisposable
    {
        // Web mail api key
        private const string apiKey = "YOUR_SENDGRID_API_KEY";

        // Cleanup
        private bool disposed = false;
        /// <summary>
        /// Owns the two commands created in the constructor, so one Dispose releases both.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        // Fields
        string appHasStoppedWorking;
        string toHelpUsDiagnose;
        string productName;
        CrashReportEmail email;
        CrashReportData report;
        /// <summary>
        /// Path read both by OpenLogFile and, at close time, by CreateCrashLogData.
        /// </summary>
        string logFile;
        string htmlReport;

        // Disposables
        private IDisposable exceptionDisp;

        /// <summary>
        /// The email argument must not be null, because Email.To.Description is read here. The
        /// entry assembly must also exist, because its Location is read directly before
        /// CreateCrashReportData runs. Report is built before the subscription starts, so
        /// ProcessException always has an Exceptions collection to add to.
        /// </summary>
        public CrashReportViewModel(IObservable<Exception> exceptionObs, CrashReportEmail email, List<Tuple<string, string>> extraData, string logFile)
        {
            // Passed in
            this.email = email;
            this.logFile = logFile;

            // Local
            productName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            // ProductName reads the field assigned just above, so the order of these two
            // statements matters.
            AppHasStoppedWorking = LocalLocalizationHelper.GetTextFormat("AppHasStoppedWorking", new object[] { ProductName });
            ToHelpUsDiagnose = LocalLocalizationHelper.GetTextFormat("ToHelpUsDiagnose", new object[] { Email.To.Description });

            // Report
            report = CreateCrashReportData(extraData);

            // Monitor exceptions
            exceptionDisp = exceptionObs.ObserveOn(RxApp.MainThreadScheduler).Subscribe(e => ProcessException(e));

            // Open the log file
            OpenLogFile = ReactiveCommand.Create(() =>
            {
                var file = LogFile;
                // A blank or missing path makes the command do nothing instead of failing.
                if (string.IsNullOrWhiteSpace(file))
                {
                    return;
                }

                if (!File.Exists(file))
                {
                    return;
                }

                try
                {
                    // UseShellExecute hands the path to the shell, which opens it with whatever
                    // program is associated with the file type. Any failure is swallowed.
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                }
                catch { }

            }).DisposeWith(disposables);

            // Close the application
            CloseApplication = ReactiveCommand.CreateFromTask(async () =>
            {
                // The command completes only when the whole close sequence has finished.
                await ProcessCloseApplication();
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Has xxx stopped working
        /// </summary>
        public string AppHasStoppedWorking
        {
            get { return appHasStoppedWorking; }
            // RaiseAndSetIfChanged raises a change notification only when the new value differs
            // from the old one; every property below follows the same pattern.
            set { this.RaiseAndSetIfChanged(ref appHasStoppedWorking, value); }
        }

        /// <summary>
        /// To help us diagnose this issue your crash report was automatically sent to the Fennedor server.
        /// </summary>
        public string ToHelpUsDiagnose
        {
            get { return toHelpUsDiagnose; }
            set { this.RaiseAndSetIfChanged(ref toHelpUsDiagnose, value); }
        }

        /// <summary>
        /// Product name
        /// </summary>
        public string ProductName
        {
            get { return productName; }
            set { this.RaiseAndSetIfChanged(ref productName, value); }
        }

        /// <summary>
        /// Report
        /// </summary>
        public CrashReportData Report
        {
            get { return report; }
            set { this.RaiseAndSetIfChanged(ref report, value); }
        }

        /// <summary>
        /// Email info
        /// </summary>
        public CrashReportEmail Email
        {
            get { return email; }
            set { this.RaiseAndSetIfChanged(ref email, value); }
        }

        /// <summary>
        /// The log file used
        /// </summary>
        public string LogFile
        {
            get { return logFile; }
            set { this.RaiseAndSetIfChanged(ref logFile, value); }
        }

        /// <summary>
        /// The html report
        /// </summary>
        public string HtmlReport
        {
            get { return htmlReport; }
            set { this.RaiseAndSetIfChanged(ref htmlReport, value); }
        }

        /// <summary>
        /// Open log file
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OpenLogFile { get; private set; }

        /// <summary>
        /// Close app
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CloseApplication { get; private set; }

        /// <summary>
        /// Uses email to send crash report
        /// </summary>
        private Task<bool> ProcessSendReportViaEmail()
        {
            // Runs the network work on the thread pool. Every failure becomes false rather than an
            // exception.
            return Task.Run(async () =>
            {
                bool success = false;
                try
                {
                    // Populate log
                    Report.LogEntries = CreateCrashLogData(LogFile);

                    // Send the mail
                    SendGridClient client = new SendGridClient(apiKey);

                    // Each address is used both as the mailbox and as its display name.
                    var from = new EmailAddress(Email.From.Address, Email.From.Address);
                    var to = new EmailAddress(Email.To.Address, Email.To.Address);
                    string subject = Email.Subject;
                    string html = HtmlReport;
                    // The plain-text body is empty, so the mail carries only the HTML built from
                    // Report.ToString().
                    var message = MailHelper.CreateSingleEmail(from, to, subject, string.Empty, html);

                    // Create attachment
                    string attachment = ConvertToAttachment(Report);
                    // The attachment content is the Base64 string from ConvertToAttachment,
                    // holding the indented JSON of the whole report, log entries included.
                    message.AddAttachment("crashinfo.json", attachment);

                    var response = await client.SendEmailAsync(message);
                    // Only HTTP 202 Accepted counts as sent; any other status, including 200,
                    // returns false.
                    success = response.StatusCode == HttpStatusCode.Accepted;
                }
                catch (Exception e)
                {
                    success = false;
                }

                return success;
            });

        }

        /// <summary>
        /// Uses event log to send crash report
        /// </summary>
        private async Task<bool> ProcessSendReportViaEventLog()
        {
            // The proxy is resolved from the Splat service locator. If nothing is registered, this
            // path reports false without trying.
            var proxy = Locator.Current.GetService<ILicensePortalProxy>();
            if (proxy == null)
            {
                return false;
            }

            try
            {
                // Sends the same Report object, so it already holds any LogEntries added by the
                // email step.
                await proxy.LogCrashAsync(Report);
            }
            catch (Exception e)
            {
                // Ignore
                return false;
            }

            return true;
        }

        /// <summary>
        /// This handles the process to close the application
        /// 1. Sends the crash-report to Fennedor through email attachment
        /// 2. Sends the crash-report to Fennedor Event log if App Server & License Server are on same computer.
        /// 3. Closes the application
        /// </summary>
        private Task ProcessCloseApplication()
        {
            // The sequence is handed to UIThreadHelper.RunAsync, and its returned task is what the
            // CloseApplication command awaits.
            return UIThreadHelper.RunAsync(async () =>
            {
                // Stop any exception monitoring
                exceptionDisp?.Dispose();
                // Unsubscribing first means no exception arriving later can change Report while it
                // is being rendered and sent.
                exceptionDisp = null;

                // Generate our final report
                HtmlReport = Report.ToString();

                // Send Report to Fennedor
                await ProcessSendReportViaEmail();
                // The email step runs first because it fills Report.LogEntries. Shutdown follows
                // whether either send succeeded or not.
                await ProcessSendReportViaEventLog();

                // Close the application
                Application.Current.Shutdown();
            });
        }

        /// <summary>
        /// A single exception has arrived for processing
        /// </summary>
        private void ProcessException(Exception exception)
        {
            // One exception can produce several entries, and all are appended to the shared
            // report.
            var infos = ExceptionHelper.GetExceptionInfo<CrashReportExceptionData>(exception);
            foreach (var info in infos)
            {
                Report.Exceptions.Add(info);
            }

            // Called after every exception, but the id depends only on the first entry, so later
            // exceptions leave a hashed id unchanged.
            GenerateCrashID();
        }

        /// <summary>
        /// Generate the crash id
        /// </summary>
        private void GenerateCrashID()
        {
            // Default if we cannot generate a unique id
            Report.CrashId = Guid.NewGuid().ToString();

            // If no hash can be built, the GUID set above remains the crash id.
            var exceptions = Report.Exceptions;
            if (exceptions != null)
            {
                if (exceptions.Count > 0)
                {
                    // Use the message and first stackframe straight from the first exception to generate a unique id for the crash
                    var builder = new StringBuilder();

                    var message = exceptions[0].Message;
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        builder.Append(message);
                    }

                    // The first exception's message and every frame are joined with no separator.
                    // For example, message "A" with frames "f1" and "f2" gives "Af1f2".
                    foreach (var frame in exceptions[0].StackTrace)
                    {
                        builder.Append(frame);
                    }

                    var uniqueId = builder.ToString();
                    if (!string.IsNullOrWhiteSpace(uniqueId))
                    {
                        try
                        {
                            // Formats the 32-bit hash as uppercase hex: 255 becomes "FF", and -1
                            // becomes "FFFFFFFF".
                            var hash = string.Format("{0:X}", uniqueId.GetHashCode());
                            Report.CrashId = hash;
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Create the crash report data
        /// </summary>
        public static CrashReportData CreateCrashReportData(List<Tuple<string, string>> extraData)
        {
            // The contact timestamp is taken now, in UTC, when the report is created, not when the
            // crash happens.
            return new CrashReportData
            {
                ExtraData = extraData,
                Contact = CreateCrashContactData(),
                Computer = CreateCrashComputerData(),
                Product = CreateCrashProductData(Assembly.GetEntryAssembly()),
                Exceptions = new ObservableCollection<CrashReportExceptionData>(),
            };
        }

        private static CrashReportContactData CreateCrashContactData()
        {
            return new CrashReportContactData
            {
                Timestamp = DateTime.UtcNow,
            };
        }

        private static CrashReportComputerData CreateCrashComputerData()
        {
            return new CrashReportComputerData
            {
                OSVersion = Environment.OSVersion.ToString(),
                Is64Bit = Environment.Is64BitOperatingSystem,
                MachineName = Environment.MachineName,
                UserDomainName = Environment.UserDomainName,
                UserName = Environment.UserName,
                Version = Environment.Version.ToString(),
            };
        }

        private static CrashReportProductData CreateCrashProductData(Assembly assembly)
        {
            // Without an assembly the report gets no product section.
            if (assembly == null)
            {
                return null;
            }

            var assemblyName = assembly.GetName();
            var fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location);

            // We need to get the type of the assembly
            assembly.ManifestModule.GetPEKind(out var peKind, out var machine);

            CrashExecutableType exeType;
            // An exact ILOnly value means AnyCPU. For example, ILOnly plus Required32Bit fails
            // this test, has no PE32Plus flag, and ends up as x86, while ILOnly plus PE32Plus is
            // x64.
            if (peKind == PortableExecutableKinds.ILOnly)
            {
                exeType = CrashExecutableType.AnyCPU;
            }
            else if ((peKind & PortableExecutableKinds.PE32Plus) == PortableExecutableKinds.PE32Plus)
            {
                exeType = CrashExecutableType.x64;
            }
            else
            {
                exeType = CrashExecutableType.x86;
            }

            return new CrashReportProductData
            {
                Name = assemblyName.Name,
                ExeType = exeType,
                AssemblyVersion = assemblyName.Version.ToString(),
                ProductVersion = fileVersion.ProductVersion.ToString(),
                FileVersion = fileVersion.FileVersion.ToString(),
                Location = assembly.Location ?? string.Empty,
                Title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? string.Empty,
                Description = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? string.Empty,
                Company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty,
                Product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty,
                Obfuscated = true,
            };
        }

        private static ObservableCollection<CrashReportLogData> CreateCrashLogData(string logFile)
        {
            // A blank path, a missing file or any read error yields null instead of an empty list.
            if (string.IsNullOrWhiteSpace(logFile))
            {
                return null;
            }

            if (!File.Exists(logFile))
            {
                return null;
            }

            // Keep only the entries since the latest start of logging
            var entries = new ObservableCollection<CrashReportLogData>();
            try
            {
                // FileShare.ReadWrite lets the file be read while another writer still has it
                // open.
                using (var fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var sr = new StreamReader(fs))
                    {
                        // Parse log file
                        CrashReportLogData data = null;
                        string accumulatedString = string.Empty;
                        // Reads to the end of the file. Each parsable line starts a new entry, and
                        // other lines extend the current one.
                        for (; ; )
                        {
                            string line = sr.ReadLine();
                            if (line == null)
                            {
                                break;
                            }

                            // Attempt to parse
                            if (ParseLogLine(line, out var timestamp, out var logLevel, out var message))
                            {
                                // If the log message has " is starting" this shows a valid new start of logging
                                if (message.Contains(" is starting..."))
                                {
                                    // Dropping earlier entries leaves only the run that began with
                                    // the last starting line; the starting line itself is kept,
                                    // because it is added just below.
                                    entries.Clear();
                                }

                                // Start capture new message
                                accumulatedString = (message ?? string.Empty);
                                data = new CrashReportLogData
                                {
                                    Timestamp = timestamp,
                                    LogLevel = logLevel,
                                    Message = ConvertStringTrace(accumulatedString),
                                };
                                entries.Add(data);
                            }
                            else
                            {
                                // Lines that come before the first parsable line have no entry to
                                // join and are discarded.
                                if (data != null)
                                {
                                    // Accumulate message
                                    accumulatedString += Environment.NewLine;
                                    accumulatedString += line;
                                    // The whole accumulated text is split again each time, so
                                    // Message always holds every line of the entry so far.
                                    data.Message = ConvertStringTrace(accumulatedString);
                                }
                            }
                        }
                    }
                }

                return entries;
            }
            catch (Exception e)
            {
                // A read failure discards everything parsed so far.
                return null;
            }
        }

        /// <summary>
        /// Expects "timestamp|level|message". Both the timestamp and the level must parse,
        /// otherwise the line counts as a continuation line.
        /// </summary>
        private static bool ParseLogLine(string line, out DateTime timestamp, out LogLevel logLevel, out string message)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                // PARSE: 2023-12-07 11:49:45|   INFO|Entry A
                var separatorA = line.IndexOf("|");
                if (separatorA >= 0)
                {
                    var separatorB = line.IndexOf("|", separatorA + 1);
                    if (separatorB >= 0)
                    {
                        // Attempt to parse
                        var tsParse = DateTime.TryParse(line.Substring(0, separatorA), out timestamp);
                        // Takes the text strictly between the two separators. For "T|L|App:  M",
                        // separatorA is 1 and separatorB is 3, so the length is 3 - 1 - 1 = 1 and
                        // the text is "L".
                        var logParse = Enum.TryParse<LogLevel>(line.Substring(separatorA + 1, separatorB - separatorA - 1), out logLevel);
                        if (tsParse && logParse)
                        {
                            // We are about to remove the prefix
                            var newMessage = line.Substring(separatorB + 1);
                            if (newMessage.StartsWith("App:  "))
                            {
                                // Six characters is the length of "App:  " (two trailing spaces),
                                // so "App:  M" becomes "M".
                                newMessage = newMessage.Substring(6);
                            }

                            message = newMessage;
                            return true;
                        }
                    }
                }
            }

            // The out values must be set on failure, and callers ignore them when false is
            // returned.
            timestamp = default(DateTime);
            logLevel = LogLevel.Debug;
            message = string.Empty;

            return false;
        }

        private static string[] ConvertStringTrace(string value)
        {
            // Splits on CR and on LF and drops empty pieces, so "a\r\n\r\nb" becomes ["a", "b"]:
            // blank lines are lost, and null gives an empty array.
            return value?.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries) ?? new string[] { };
        }

        /// <summary>
        /// Returns the report as Base64 of UTF-8 indented JSON, or null if serialization fails.
        /// </summary>
        private static string ConvertToAttachment(CrashReportData data)
        {
            try
            {
                using (var memStream = new MemoryStream())
                {
                    using (var streamWriter = new StreamWriter(memStream, Encoding.UTF8))
                    {
                        using (var jsonTextWriter = new JsonTextWriter(streamWriter))
                        {
                            // Null properties are left out of the JSON, for example LogEntries
                            // when no log file could be read.
                            var jsonSerializer = JsonSerializer.Create(new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                                Formatting = Formatting.Indented
                            });
                            jsonSerializer.Serialize(jsonTextWriter, data);
                        }
                    }

                    // Read after the writers are disposed, so all buffered text has been flushed
                    // into the stream.
                    var content = memStream.ToArray();
                    return Convert.ToBase64String(content);
                }
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Managed cleanup runs only when called from Dispose; the disposed flag makes repeated
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Cleanup
                    exceptionDisp?.Dispose();
                    exceptionDisp = null;

                    // Disposes OpenLogFile and CloseApplication.
                    disposables.Dispose();
                }

                disposed = true;
            }
        }

        ~CrashReportViewModel()
        {
            // Finalizer path: only marks the object disposed and leaves managed objects alone.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Managed cleanup is already done, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }
    }
}
