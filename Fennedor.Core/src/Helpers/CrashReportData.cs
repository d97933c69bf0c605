/*
 * Holds the data of a crash report and renders it as a simple HTML page. ToString writes a heading
 * with the id, then one table per present section through Table and Row, which HTML-encode every
 * name and value and turn line breaks into <br/>. The companion classes carry the contact,
 * computer, product, exception and log parts, plus the addresses and subject of the report mail.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Text;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Everything a crash report carries. It is serialized to JSON as the mail attachment, and
    /// ToString gives the HTML body of the report mail.
    /// </summary>
    public class CrashReportData
    {
        public string CrashId { get; set; }

        /// <summary>
        /// Free name/value pairs, shown in an "Extra data" table in list order.
        /// </summary>
        public List<Tuple<string, string>> ExtraData { get; set; }

        public CrashReportContactData Contact { get; set; }

        public CrashReportComputerData Computer { get; set; }

        public CrashReportProductData Product { get; set; }

        public ObservableCollection<CrashReportExceptionData> Exceptions { get; set; }

        public ObservableCollection<CrashReportLogData> LogEntries { get; set; }

        /// <summary>
        /// The report as an HTML page: id, contact, product, computer, extra data, exceptions and
        /// log entries, each as a table; missing parts are left out.
        /// </summary>
        public override string ToString()
        {
            var html = new StringBuilder();
            html.Append("<html><body>");
            // A null id leaves the heading as "Crash report " with nothing after it, because
            // Encode turns null into empty text.
            html.Append("<h2>Crash report ").Append(Encode(CrashId)).Append("</h2>");

            if (Contact != null)
            {
                // The "u" pattern is the universal sortable form, yyyy-MM-dd HH:mm:ss followed by
                // Z, applied to the timestamp as stored.
                Table(html, "Contact", new[]
                {
                    Row("Timestamp", Contact.Timestamp.ToString("u")),
                    Row("Name", Contact.Name),
                    Row("Email", Contact.Email),
                    Row("Description", Contact.Description),
                });
            }

            if (Product != null)
            {
                Table(html, "Product", new[]
                {
                    Row("Name", Product.Name),
                    Row("Title", Product.Title),
                    Row("Product", Product.Product),
                    Row("Company", Product.Company),
                    Row("Description", Product.Description),
                    Row("Assembly version", Product.AssemblyVersion),
                    Row("File version", Product.FileVersion),
                    Row("Product version", Product.ProductVersion),
                    Row("Executable type", Product.ExeType.ToString()),
                    Row("Location", Product.Location),
                    Row("Obfuscated", Product.Obfuscated.ToString()),
                });
            }

            if (Computer != null)
            {
                Table(html, "Computer", new[]
                {
                    Row("Machine name", Computer.MachineName),
                    Row("OS version", Computer.OSVersion),
                    Row("64-bit OS", Computer.Is64Bit.ToString()),
                    Row("Runtime version", Computer.Version),
                    Row("User domain", Computer.UserDomainName),
                    Row("User name", Computer.UserName),
                });
            }

            // An empty list is left out just like a null one, so no table ever appears with only a
            // heading.
            if (ExtraData != null && ExtraData.Count > 0)
            {
                var rows = new List<string>();
                foreach (var item in ExtraData)
                {
                    // A null pair gives a row with an empty name and value instead of throwing.
                    rows.Add(Row(item?.Item1, item?.Item2));
                }
                Table(html, "Extra data", rows);
            }

            if (Exceptions != null)
            {
                // Each exception gets its own table, in collection order.
                foreach (var exception in Exceptions)
                {
                    // Stack trace lines are joined with newlines, which Encode renders as <br/>,
                    // so a three-line trace shows as three lines in one cell.
                    Table(html, "Exception", new[]
                    {
                        Row("Type", exception.Type),
                        Row("Message", exception.Message),
                        Row("Source", exception.Source),
                        Row("HResult", exception.HResult.ToString()),
                        Row("Help link", exception.HelpLink),
                        Row("Stack trace", exception.StackTrace == null ? null : string.Join("\n", exception.StackTrace)),
                    });
                }
            }

            if (LogEntries != null && LogEntries.Count > 0)
            {
                var rows = new List<string>();
                foreach (var entry in LogEntries)
                {
                    // Each log row is headed by the time, to the second, and the level; the
                    // message lines are joined the same way as stack traces.
                    rows.Add(Row(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss") + " " + entry.LogLevel,
                        entry.Message == null ? null : string.Join("\n", entry.Message)));
                }
                Table(html, "Log", rows);
            }

            html.Append("</body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Encoding runs before the newline replacement, so the inserted &lt;br/&gt; tags survive
        /// while any markup in the data shows as text; for example "a&lt;b\nc" becomes
        /// "a&amp;lt;b&lt;br/&gt;c".
        /// </summary>
        private static string Encode(string value) => WebUtility.HtmlEncode(value ?? string.Empty).Replace("\n", "<br/>");

        /// <summary>
        /// Names go in a left- and top-aligned header cell, so multi-line values stay next to their
        /// label.
        /// </summary>
        private static string Row(string name, string value)
            => "<tr><th align=\"left\" valign=\"top\">" + Encode(name) + "</th><td>" + Encode(value) + "</td></tr>";

        /// <summary>
        /// Rows arrive already encoded by Row, so only the title is encoded here.
        /// </summary>
        private static void Table(StringBuilder html, string title, IEnumerable<string> rows)
        {
            html.Append("<h3>").Append(Encode(title)).Append("</h3><table>");
            foreach (var row in rows)
            {
                html.Append(row);
            }
            html.Append("</table>");
        }
    }

    public class CrashReportContactData
    {
        public DateTime Timestamp { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        /// <summary>What the user wrote about the crash; empty unless entered.</summary>
        public string Description { get; set; } = string.Empty;
    }

    public class CrashReportComputerData
    {
        public string OSVersion { get; set; }

        public bool Is64Bit { get; set; }

        public string MachineName { get; set; }

        public string UserDomainName { get; set; }

        public string UserName { get; set; }

        /// <summary>Version of the runtime.</summary>
        public string Version { get; set; }
    }

    /// <summary>
    /// How the executable was built; the product table shows it by its enum name.
    /// </summary>
    public enum CrashExecutableType
    {
        AnyCPU,
        x86,
        x64,
    }

    public class CrashReportProductData
    {
        public string Name { get; set; }

        public CrashExecutableType ExeType { get; set; }

        public string AssemblyVersion { get; set; }

        public string ProductVersion { get; set; }

        public string FileVersion { get; set; }

        public string Location { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Company { get; set; }

        public string Product { get; set; }

        public bool Obfuscated { get; set; }
    }

    public class CrashReportExceptionData : ExceptionInfo
    {
    }

    public class CrashReportLogData
    {
        public DateTime Timestamp { get; set; }

        public Splat.LogLevel LogLevel { get; set; }

        /// <summary>The message, one entry per line.</summary>
        public string[] Message { get; set; }
    }

    /// <summary>
    /// A mail address with the name shown for it.
    /// </summary>
    public class CrashReportEmailAddress
    {
        public CrashReportEmailAddress(string address, string description)
        {
            Address = address;
            Description = description;
        }

        public string Address { get; }

        public string Description { get; }
    }

    /// <summary>
    /// Who a crash report mail comes from and goes to, and its subject.
    /// </summary>
    public class CrashReportEmail
    {
        public CrashReportEmailAddress From { get; set; }

        public CrashReportEmailAddress To { get; set; }

        public string Subject { get; set; }
    }
}
