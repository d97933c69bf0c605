/*
 * Runs the network service as a separate process and tests it from both sides. HTTP requests go to
 * its keyboard web page, as a phone's browser would send them, and IPC commands go to its service
 * port, as the app sends them. The fixture's IpcServer queues every report the service makes to
 * the app, and each test waits for its own report with NextAppMessage. One fixture instance serves
 * all tests in the class, so users, lists and settings written by one test remain for the next.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Fennedor.Services.Models;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.Enums;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Internal.Models.ServerData;
using Fennedor.Services.Tools.Models;
using Xunit;
using ZetaIpc.Runtime.Client;
using ZetaIpc.Runtime.Server;

namespace Fennedor.Tests.NetworkServices
{
    /// <summary>
    /// Runs the network service under mono-service with a scratch registry that points its web
    /// page at 127.0.0.1 and free ports, and listens in the app's place for what it reports.
    /// </summary>
    public sealed class NetworkServiceFixture : IDisposable
    {
        /// <summary>
        /// The service process, killed in Dispose.
        /// </summary>
        private readonly Process service;
        private readonly IpcServer appListener = new IpcServer();

        public string Registry { get; } = ProgramRunner.NewScratchFolder();
        public string DataRoot { get; } = ProgramRunner.NewScratchFolder();
        public int WebPort { get; } = ProgramRunner.FreePort();
        public int ServicePort { get; } = ProgramRunner.FreePort();
        public int AppPort { get; } = ProgramRunner.FreePort();
        /// <summary>
        /// Every report from the service, in arrival order. NextAppMessage throws away messages it
        /// does not want, so a report skipped by one test is gone for later ones.
        /// </summary>
        public BlockingCollection<ReactivAppReturnData> AppMessages { get; } = new BlockingCollection<ReactivAppReturnData>();
        public HttpClient Http { get; } = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        public string TypedTextFile => Path.Combine(DataRoot, "typed.txt");
        /// <summary>
        /// Every page route hangs under this URL on the loopback web port; the page embeds the same
        /// URL as its baseUrl.
        /// </summary>
        public string BaseUrl => $"http://127.0.0.1:{WebPort}/Reactiv/";

        public NetworkServiceFixture()
        {
            // The services key gives the web address, page port and data folder, and the app ports
            // key gives the service's own IPC port and the app's, all in the scratch registry.
            ProgramRunner.WriteValues(Registry, @"software\fennedor\reactiv\services",
                "<value name=\"IPAddress\" type=\"string\">127.0.0.1</value>",
                $"<value name=\"KeyboardPort\" type=\"int\">{WebPort}</value>",
                $"<value name=\"DataRoot\" type=\"string\">{DataRoot}</value>");
            ProgramRunner.WriteValues(Registry, @"software\fennedor\reactiv\appports",
                $"<value name=\"NetworkServicesPort\" type=\"int\">{ServicePort}</value>",
                $"<value name=\"ReactivPort\" type=\"int\">{AppPort}</value>");

            // Each report is deserialized into the queue and answered with serialized true, so the
            // service sees its delivery succeed.
            appListener.ReceivedRequest += (sender, args) =>
            {
                AppMessages.Add(Serialization.Deserialize<ReactivAppReturnData>(args.Request, null));
                args.Response = Serialization.Serialize(true);
                args.Handled = true;
            };
            // Listening starts before the service is launched, so even its first report finds the
            // app port open.
            appListener.Start(AppPort);

            service = ProgramRunner.StartService("Fennedor.Services.NetworkServices.exe", Registry, Path.Combine(DataRoot, "service.lock"),
                ("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(DataRoot, "eventlog")),
                // a sensor bar on the ShadowSense stand-in's simulated bus, logging what is typed through it
                ("SHADOWSENSE_SIMULATED_BAR", "SIM0001:11.20"), ("SHADOWSENSE_SIMULATED_BAR_TEXT", TypedTextFile));

            // Startup counts as done only when the page answers "Pinged" and the IPC ping returns
            // true. Both are polled every 300 ms for up to 40 seconds. A fixture whose constructor
            // throws is never disposed, so it disposes itself before throwing, also when the
            // process exits early.
            var deadline = DateTime.Now.AddSeconds(40);
            while (!(Get("ping?userName=x") == "Pinged" && Send<bool>(KeyboardEnum.Ping, "", false)))
            {
                if (DateTime.Now > deadline || service.HasExited)
                {
                    Dispose();
                    throw new TimeoutException("The network service did not start.");
                }
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Returns the body text, or null when the request fails, gets an error status or times
        /// out; .Result wraps those failures in AggregateException.
        /// </summary>
        public string Get(string route)
        {
            try
            {
                return Http.GetStringAsync(BaseUrl + route).Result;
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        /// <summary>Sends a command to the service port the way the app's IpcManager.NetworkService does.</summary>
        internal RES Send<RES>(KeyboardEnum command, object payload, RES defaultRes)
        {
            try
            {
                // A new client is made for every call with a 10-second timeout. The wire format is
                // the command name, a colon and the JSON payload, Base64-encoded; for example,
                // Title_Set with "Board 7" sends the Base64 of Title_Set:"Board 7". The JSON reply
                // is read into RES, falling back to the default.
                var client = new IpcClient { Timeout = 10000 };
                client.Initialize(ServicePort);
                return Serialization.Deserialize(client.Send(DataConverter.Base64Encode($"{command}:{Serialization.Serialize(payload)}")), defaultRes);
            }
            catch (WebException)
            {
                // A WebException from the send turns into the caller's default, which the startup
                // loop relies on while the service is not yet listening.
                return defaultRes;
            }
        }

        /// <summary>
        /// Takes messages in 500 ms waits for up to 20 seconds until one has the given type and
        /// passes match, returning null on timeout.
        /// </summary>
        public ReactivAppReturnData NextAppMessage(ReactivAppEnum type, Func<ReactivAppReturnData, bool> match = null)
        {
            var deadline = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < deadline)
            {
                if (AppMessages.TryTake(out var message, 500) && message?.DataType == type && (match == null || match(message)))
                    return message;
            }
            return null;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process has already exited between the
            // check and the call, and that case is ignored.
            try { if (!service.HasExited) service.Kill(); } catch (InvalidOperationException) { }
            service.WaitForExit(10000);
            appListener.Dispose();
            Http.Dispose();
        }
    }

    public class NetworkServiceTests : IClassFixture<NetworkServiceFixture>
    {
        private readonly NetworkServiceFixture service;

        public NetworkServiceTests(NetworkServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void KeyboardPageIsServedWithItsOwnAddress()
        {
            // The page is expected to embed the exact base URL it was requested at.
            var page = service.Get("");
            Assert.Contains($"var baseUrl = \"{service.BaseUrl}\";", page);
            Assert.Contains("upload/files", page);
            // the sensor bar is found, so the text tab is offered and opened first
            Assert.Contains("setTextInput();\n", page);
            Assert.Contains("$(\"#tabs\").tabs({ active: 1 });", page);
        }

        [Fact]
        public void SignedInUserIsListedAndReported()
        {
            // the service drops a sign-in that comes while it still records the previous request,
            // so the page's requests are repeated as a phone does
            List<KeyboardUserModel> listed;
            var deadline = DateTime.Now.AddSeconds(20);
            do
            {
                Assert.NotNull(service.Get("signin?userName=Ann"));
                Thread.Sleep(200);
                // Each round signs in again and then asks the service for its user list, stopping
                // when Ann appears or 20 seconds pass.
                listed = service.Send(KeyboardEnum.UserList_Get, "", new List<KeyboardUserModel>());
            }
            while (!listed.Any(u => u.Name == "Ann") && DateTime.Now < deadline);

            Assert.Contains("Ann", listed.Select(u => u.Name));
            // The app must also receive a UserListChanged report whose list includes Ann; earlier
            // reports without her are skipped.
            Assert.NotNull(service.NextAppMessage(ReactivAppEnum.UserListChanged,
                m => Serialization.Deserialize<List<KeyboardUserModel>>(m.Data).Any(u => u.Name == "Ann")));
        }

        [Fact]
        public void TextFromThePageReachesTheAppOnlyFromASignedInName()
        {
            // without a user name the page is served again and nothing is passed on
            Assert.Contains("<html>", service.Get("api?t=ignored"));
            // With a user name the text is passed on; the space is escaped so the query string
            // stays valid.
            Assert.NotNull(service.Get("api?userName=Bob&t=" + Uri.EscapeDataString("hello there")));

            var text = Serialization.Deserialize<UploadedTextModel>(service.NextAppMessage(ReactivAppEnum.TextUploaded).Data);
            Assert.Equal("hello there", text.TextSent);
            Assert.Equal("Bob", text.UserName);

            // and it is typed into the touch frame through the sensor bar
            var deadline = DateTime.Now.AddSeconds(15);
            // Typing through the bar finishes after the report, so the file is polled for up to 15
            // seconds. "ignored" must not appear, because the request without a name was not
            // passed on.
            while (!(File.Exists(service.TypedTextFile) && File.ReadAllText(service.TypedTextFile).Contains("hello there")) && DateTime.Now < deadline)
                Thread.Sleep(300);
            Assert.Contains("hello there", File.ReadAllText(service.TypedTextFile));
            Assert.DoesNotContain("ignored", File.ReadAllText(service.TypedTextFile));
        }

        [Fact]
        public void UploadedFileLandsInTheUploadFolderAndIsReported()
        {
            var body = new ByteArrayContent(Encoding.UTF8.GetBytes("meeting notes"));
            // The file name starts with an escaped "../". The test expects it stored as notes.txt
            // directly inside the reported folder, which lies under the data root's upload path.
            var result = service.Http.PostAsync(service.BaseUrl + "upload/files?userName=Cy&fileName=..%2Fnotes.txt", body).Result;
            Assert.True(result.IsSuccessStatusCode);

            var upload = Serialization.Deserialize<FileUploadModel>(service.NextAppMessage(ReactivAppEnum.FileUploaded).Data);
            Assert.Equal("Cy", upload.UserName);
            Assert.StartsWith(Path.Combine(service.DataRoot, "Fennedor", "Uploads", "UploadDir"), upload.RootFolder);
            Assert.Equal("meeting notes", File.ReadAllText(Path.Combine(upload.RootFolder, "notes.txt")));
        }

        [Fact]
        public void ListedFileIsServedOnlyOnceTheAppApprovesIt()
        {
            var source = Path.Combine(service.DataRoot, "report.txt");
            File.WriteAllText(source, "quarterly");
            // Size 9 is the length of "quarterly".
            var node = new FileDownloadDataModel { ID = 2, Name = "report.txt", Data = new FileDownloadDataModel.DataClass { IsFile = true, Path = source, Size = 9 } };
            service.Send(KeyboardEnum.DownloadList_Set, new List<FileDownloadDataModel> { node }, false);

            Assert.Contains("report.txt", service.Get("download/filelist.json?userName=Di"));
            // The file is already listed, but until the app approves it a download gets 404.
            Assert.Equal(HttpStatusCode.NotFound, service.Http.GetAsync(service.BaseUrl + "download/downloadfiles?userName=Di&f=report.txt").Result.StatusCode);

            // The POST is left running while the test reads the app's report and sends the
            // approval; its reply, read afterwards, names the approved file.
            var request = service.Http.PostAsync(service.BaseUrl + "download/filerequest.txt?userName=Di",
                new StringContent(Serialization.Serialize(new List<FileDownloadDataModel> { node })));
            var asked = Serialization.Deserialize<FileDownloadRequestModel>(service.NextAppMessage(ReactivAppEnum.DownloadFileList).Data);
            Assert.Equal("Di", asked.UserName);
            service.Send(KeyboardEnum.DownloadApprovedList_Set, asked.Files, false);

            Assert.Equal("report.txt", request.Result.Content.ReadAsStringAsync().Result);
            // After approval the same download returns the file's contents.
            Assert.Equal("quarterly", service.Get("download/downloadfiles?userName=Di&f=report.txt"));
        }

        [Fact]
        public void SettingsCommandIsKeptInTheRegistry()
        {
            // The new title shows on the page at once, but the registry write lands later, so
            // values.xml is polled for up to 15 seconds.
            Assert.True(service.Send(KeyboardEnum.Title_Set, "Board 7", false));
            Assert.Contains("<title>Board 7</title>", service.Get(""));

            var values = Path.Combine(service.Registry, "LocalMachine", "software", "fennedor", "reactiv", "services", "values.xml");
            var deadline = DateTime.Now.AddSeconds(15);
            while (!File.ReadAllText(values).Contains("Board 7") && DateTime.Now < deadline) Thread.Sleep(300);
            Assert.Contains("Board 7", File.ReadAllText(values));
        }
    }
}
