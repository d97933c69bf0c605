/*
 * Tests the automation HTTP server in-process. Each test starts a server on a free loopback port
 * with its own copy of a three-item media config, then sends requests through a small
 * HttpWebRequest helper. It checks status codes, JSON bodies and the static events raised by the
 * media services. Because those services and events are static, each server start first empties
 * the active media, and each test unsubscribes its handlers in finally. That way one test's
 * counters do not pick up another test's events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using MilaFen.Core.Events;
using MilaFen.Core.Hosting;
using MilaFen.Core.Models;
using MilaFen.Core.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fennedor.Tests.MilaFenCore
{
    // The services and events are static: every test here runs in this one class, one after another.
    public class AutomationServerTests
    {
        /// <summary>
        /// Item 1 carries ClearOnStart and sub-ids 1 and 2, while items 2 and 3 are plain; the
        /// status reply's ConfigItems counts these three.
        /// </summary>
        private const string Config = @"[
  { ""Id"": 1, ""Description"": ""Show"", ""ClearOnStart"": true,
    ""SubIdMappings"": [ { ""SubId"": 1, ""Description"": ""A"" }, { ""SubId"": 2, ""Description"": ""B"" } ] },
  { ""Id"": 2, ""Description"": ""Video"" },
  { ""Id"": 3, ""Description"": ""Logo"" }
]";

        /// <summary>
        /// Wraps one started server with the config path it read and its base URL; a using block
        /// around it disposes the HTTP server at the end of the test.
        /// </summary>
        private sealed class Server : IDisposable
        {
            public readonly AutomationHttpServer Http = new AutomationHttpServer();
            public readonly string ConfigPath;
            public readonly string BaseUrl;

            public Server(string configFile, Action<AutomationServerOptions> configure = null)
            {
                ConfigPath = configFile;
                var port = ProgramRunner.FreePort();
                BaseUrl = $"http://127.0.0.1:{port}";

                // Listening is kept to loopback; configure runs after these defaults, so a test
                // can change any option, such as the API key, before Start.
                var options = new AutomationServerOptions { Port = port, ConfigFile = configFile, ListenOnAllInterfaces = false };
                configure?.Invoke(options);
                // The active media set is static, so whatever an earlier test left active is
                // emptied before this server starts.
                MediaEventService.ClearActiveCacheSilently();
                Http.Start(options);
            }

            /// <summary>
            /// Returns the status code with the parsed body, or null for an empty body; a body,
            /// when given, is sent as UTF-8 JSON with an explicit length.
            /// </summary>
            public (int Status, JObject Body) Send(string method, string path, string body = null, string apiKey = null)
            {
                var request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
                request.Method = method;
                request.Timeout = 10000;
                if (apiKey != null) request.Headers["X-Api-Key"] = apiKey;
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/json";
                    request.ContentLength = bytes.Length;
                    using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse error) { response = error; }
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var text = reader.ReadToEnd();
                    return ((int)response.StatusCode, text.Length == 0 ? null : JObject.Parse(text));
                }
            }

            public void Dispose()
            {
                Http.Dispose();
            }
        }

        private static Server StartWithConfig(Action<AutomationServerOptions> configure = null)
        {
            // A GUID-named folder per test keeps one test's file edits and reloads away from every
            // other test's config.
            var folder = Path.Combine(Path.GetTempPath(), "milafen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "mediaConfig.json");
            File.WriteAllText(file, Config);
            return new Server(file, configure);
        }

        /// <summary>
        /// Sorted, so comparisons do not depend on the order in which the server lists active
        /// items.
        /// </summary>
        private static int[] ActiveIds(Server server)
        {
            var ids = new List<int>();
            foreach (var item in (JArray)server.Send("GET", "/api/media/active").Body["Data"]) ids.Add((int)item["Id"]);
            ids.Sort();
            return ids.ToArray();
        }

        [Fact]
        public void PingAndStatusAnswer()
        {
            using var server = StartWithConfig();
            var ping = server.Send("GET", "/api/ping/");
            Assert.Equal(200, ping.Status);
            Assert.True((bool)ping.Body["Success"]);

            var status = server.Send("GET", "/api/status");
            Assert.Equal(200, status.Status);
            // ConfigItems counts the loaded entries: three for Config.
            Assert.Equal(3, (int)status.Body["Data"]["ConfigItems"]);
        }

        [Fact]
        public void AddShowsMediaAndClearOnStartItemHidesTheOthers()
        {
            using var server = StartWithConfig();
            var added = new List<string>();
            var cleared = 0;
            EventHandler<MediaEvent> onAdded = (s, e) => added.Add(e.ToString());
            EventHandler onCleared = (s, e) => cleared++;
            ElnoViaEvents.MediaAdded += onAdded;
            ElnoViaEvents.AllMediaCleared += onCleared;
            try
            {
                Assert.Equal(200, server.Send("POST", "/api/media/add", "{\"Id\":2}").Status);
                Assert.Equal(200, server.Send("POST", "/api/media/add", "{\"Id\":3}").Status);
                Assert.Equal(new[] { 2, 3 }, ActiveIds(server));

                // Item 1 has ClearOnStart, so adding it clears 2 and 3 first. Exactly one clear
                // event fires and only item 1 stays active. The added list also shows how each
                // event formats its id and sub-id.
                Assert.Equal(200, server.Send("POST", "/api/media/add", "{\"Id\":1,\"SubId\":2}").Status);
                Assert.Equal(new[] { 1 }, ActiveIds(server));
                Assert.Equal(1, cleared);
                Assert.Equal(new[] { "ID:2", "ID:3", "ID:1 SubId:2" }, added);
            }
            finally
            {
                ElnoViaEvents.MediaAdded -= onAdded;
                ElnoViaEvents.AllMediaCleared -= onCleared;
            }
        }

        [Fact]
        public void RemoveHidesOneAndClearHidesAll()
        {
            using var server = StartWithConfig();
            var removed = new List<int>();
            var cleared = 0;
            EventHandler<MediaEvent> onRemoved = (s, e) => removed.Add(e.Id);
            EventHandler onCleared = (s, e) => cleared++;
            ElnoViaEvents.MediaRemoved += onRemoved;
            ElnoViaEvents.AllMediaCleared += onCleared;
            try
            {
                server.Send("POST", "/api/media/add", "{\"Id\":2}");
                server.Send("POST", "/api/media/add", "{\"Id\":3}");

                // Removing an active item raises MediaRemoved with its id; removing it again
                // returns 404 because it is no longer active.
                Assert.Equal(200, server.Send("POST", "/api/media/remove", "{\"Id\":2}").Status);
                Assert.Equal(new[] { 2 }, removed);
                Assert.Equal(new[] { 3 }, ActiveIds(server));
                Assert.Equal(404, server.Send("POST", "/api/media/remove", "{\"Id\":2}").Status);

                // Clear takes an empty body and raises AllMediaCleared once for everything active.
                Assert.Equal(200, server.Send("POST", "/api/media/clear", "").Status);
                Assert.Equal(1, cleared);
                Assert.Empty(ActiveIds(server));
            }
            finally
            {
                ElnoViaEvents.MediaRemoved -= onRemoved;
                ElnoViaEvents.AllMediaCleared -= onCleared;
            }
        }

        [Fact]
        public void ReloadReadsTheEditedFileAndKeepsTheOldConfigOnBadJson()
        {
            using var server = StartWithConfig();
            var failures = new List<string>();
            Action<string, string> onFailed = (path, reason) => failures.Add(path);
            MediaLookupService.ConfigParseFailed += onFailed;
            try
            {
                // Three items before the edit; the reload must then replace them with the file's
                // single item 7.
                Assert.Equal(3, ((JArray)server.Send("GET", "/api/config/items").Body["Data"]).Count);

                File.WriteAllText(server.ConfigPath, "[ { \"Id\": 7, \"Description\": \"New\" } ]");
                Assert.Equal(200, server.Send("POST", "/api/config/reload", "").Status);
                Assert.Equal(7, (int)server.Send("GET", "/api/config/items").Body["Data"][0]["Id"]);

                // The file is cut off mid-object, so reload answers 500 and raises
                // ConfigParseFailed with the file path. The config loaded before, holding item 7,
                // stays in use, as the add that follows shows.
                File.WriteAllText(server.ConfigPath, "[ { \"Id\": ");
                Assert.Equal(500, server.Send("POST", "/api/config/reload", "").Status);
                Assert.Contains(server.ConfigPath, failures);
                Assert.Equal(200, server.Send("POST", "/api/media/add", "{\"Id\":7}").Status);
            }
            finally
            {
                MediaLookupService.ConfigParseFailed -= onFailed;
            }
        }

        [Fact]
        public void FirstStartWithBareFileNameWritesLoadsAndWatchesTheDefaults()
        {
            // The current directory is process-wide, so the old one is restored in finally, after
            // the server's using at the end of the try block has disposed it.
            var folder = Path.Combine(Path.GetTempPath(), "milafen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var previous = Directory.GetCurrentDirectory();
            var reloaded = new ManualResetEventSlim();
            EventHandler onReloaded = (s, e) => reloaded.Set();
            Directory.SetCurrentDirectory(folder);
            MediaLookupService.ConfigReloaded += onReloaded;
            try
            {
                // A bare file name is resolved against the current directory. No file exists there
                // yet, so reading back three items shows the server wrote its defaults and loaded
                // them.
                using var server = new Server("mediaConfig.json");
                Assert.Equal(3, ((JArray)server.Send("GET", "/api/config/items").Body["Data"]).Count);

                // Renaming one description changes the file on disk, and the watcher must raise
                // ConfigReloaded within 20 seconds.
                File.WriteAllText(Path.Combine(folder, "mediaConfig.json"), Config.Replace("\"Logo\"", "\"Logo 2\""));
                Assert.True(reloaded.Wait(TimeSpan.FromSeconds(20)), "the watcher did not reload the edited file");
            }
            finally
            {
                MediaLookupService.ConfigReloaded -= onReloaded;
                Directory.SetCurrentDirectory(previous);
            }
        }

        [Fact]
        public void BadRequestsGetTheirErrorCodes()
        {
            using var server = StartWithConfig();
            // An unknown Id, and an unknown SubId of a known item, both give 404, while an empty
            // or malformed body gives 400. Unknown routes give 404, and route matching is
            // case-sensitive, so the uppercase ping is not found. None of these may leave anything
            // active.
            Assert.Equal(404, server.Send("POST", "/api/media/add", "{\"Id\":99}").Status);
            Assert.Equal(404, server.Send("POST", "/api/media/add", "{\"Id\":1,\"SubId\":9}").Status);
            Assert.Equal(400, server.Send("POST", "/api/media/add", "").Status);
            Assert.Equal(400, server.Send("POST", "/api/media/add", "{not json").Status);
            Assert.Equal(404, server.Send("GET", "/api/nothing").Status);
            Assert.Equal(404, server.Send("GET", "/API/PING").Status);
            Assert.Empty(ActiveIds(server));
        }

        [Fact]
        public void ApiKeyIsCheckedWhereRequired()
        {
            // With RequireApiKeyOnPosts, a POST with no key or a wrong key gets 401, while a GET
            // is still answered without one.
            using var server = StartWithConfig(o => { o.ApiKey = "secret"; o.RequireApiKeyOnPosts = true; });
            Assert.Equal(401, server.Send("POST", "/api/media/add", "{\"Id\":2}").Status);
            Assert.Equal(401, server.Send("POST", "/api/media/add", "{\"Id\":2}", "wrong").Status);
            Assert.Equal(200, server.Send("GET", "/api/media/active").Status);
            Assert.Equal(200, server.Send("POST", "/api/media/add", "{\"Id\":2}", "secret").Status);
        }

        [Fact]
        public void PreflightAllowsTheApiKeyHeader()
        {
            using var server = StartWithConfig(o => { o.ApiKey = "secret"; o.RequireApiKeyOnPosts = true; });
            // A browser's preflight before a cross-origin POST carrying the key.
            var request = (HttpWebRequest)WebRequest.Create(server.BaseUrl + "/api/media/add");
            request.Method = "OPTIONS";
            request.Timeout = 10000;
            request.Headers["Origin"] = "http://panel.example";
            request.Headers["Access-Control-Request-Method"] = "POST";
            // Header names are sent lowercase and comma-separated, as browsers send them. The
            // reply is split, trimmed and lowercased, so spacing and case in
            // Access-Control-Allow-Headers do not matter.
            request.Headers["Access-Control-Request-Headers"] = "content-type,x-api-key";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // The preflight itself is answered 200 without any API key, even though the POST
                // it precedes needs one.
                Assert.Equal(200, (int)response.StatusCode);
                var allowed = new List<string>();
                foreach (var name in (response.Headers["Access-Control-Allow-Headers"] ?? string.Empty).Split(',')) allowed.Add(name.Trim().ToLowerInvariant());
                Assert.Contains("content-type", allowed);
                Assert.Contains("x-api-key", allowed);
            }
        }
    }
}
