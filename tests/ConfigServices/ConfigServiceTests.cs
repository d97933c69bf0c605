/*
 * Drives the config service through the ConfigServiceHost fixture. Each test sends a command
 * string with a payload through host.Send and gets the reply text back, usually "true" or "false".
 * It then checks the side effect in the scratch folders the host points the service at: the
 * registry folder, the OsHost command log or files under Scratch. xUnit creates the fixture once
 * for the class, so environment variables, registry entries and the port stay changed for later
 * tests, whatever order they run in. Payloads are JSON, and plain strings such as paths go through
 * JsonConvert so backslashes and quotes arrive escaped.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Fennedor.Services.Models;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Internal.Models.ServerData;
using Fennedor.Tests.ElevatedPrivilegesHelper;
using Xunit;
using ZetaIpc.Runtime.Server;

namespace Fennedor.Tests.ConfigServices
{
    public class ConfigServiceTests : IClassFixture<ConfigServiceHost>
    {
        private readonly ConfigServiceHost host;

        public ConfigServiceTests(ConfigServiceHost host)
        {
            this.host = host;
        }

        [Fact]
        public void AfterAnotherInstallTheServiceAnswersTheNewPort()
        {
            // The ping below is sent after Reinstall, so it passes only if the service answers on
            // the newly assigned port, not the one read here.
            var oldPort = host.IpcPort;

            host.Reinstall();

            Assert.NotEqual(oldPort, host.IpcPort);
            Assert.Equal("true", host.Send("Config::Ping:"));
        }

        [Fact]
        public void DeleteItemRemovesAFile()
        {
            var file = Path.Combine(host.Scratch, "EventLog.zip");
            File.WriteAllText(file, "log");

            Assert.Equal("true", host.Send("Windows::DeleteItem:" + Newtonsoft.Json.JsonConvert.SerializeObject(file)));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SetEnvironmentVariableIsFoundByCheck()
        {
            // The first check expects "false", so it relies on nothing earlier in this process
            // having set this variable; after the set, the same name and value must check "true".
            Assert.Equal("false", host.Send("Windows::CheckEnvironmentVariable:{\"VariableName\":\"REACTIV_HOME\",\"VariableValue\":\"/opt/reactiv\"}"));

            Assert.Equal("true", host.Send("Windows::SetEnvironmentVariable:{\"VariableName\":\"REACTIV_HOME\",\"VariableValue\":\"/opt/reactiv\"}"));

            Assert.Equal("true", host.Send("Windows::CheckEnvironmentVariable:{\"VariableName\":\"REACTIV_HOME\",\"VariableValue\":\"/opt/reactiv\"}"));
        }

        [Fact]
        public void ShutdownAsksTheHostForShutdownExe()
        {
            // The option travels as the enum's integer value. The reply only says the request was
            // taken, so the command line actually issued is read back from the commands.log the
            // host keeps under OsHost.
            Assert.Equal("true", host.Send("Windows::WinShutDown:{\"Option\":" + (int)SignOutEnum.ShutDown + ",\"WaitSeconds\":30,\"Comment\":\"bye\"}"));

            Assert.Contains("shutdown.exe -s -t 30 -d p:0:0 -c \"bye\"", File.ReadAllText(Path.Combine(host.OsHost, "commands.log")));
        }

        [Fact]
        public void MiracastOverTheLanIsAllowedThroughTheElevatedHelper()
        {
            // With false, the elevated helper sets the infrastructure projection policy to 1. The
            // helper's own p2p test with "true" writes 0, so the two paths set opposite values.
            Assert.Equal("true", host.Send("Windows::LaunchWirelessDisplay:false"));

            Assert.Equal("1", MiracastPolicyTests.ReadPolicyValue(host.Registry, "AllowProjectionToPcOverInfrastructure"));
        }

        [Fact]
        public void KeyboardInstallRegistersTheNetworkServiceUninstallRemovesIt()
        {
            // The scratch registry keeps each key as a folder path of lowercase segments ending in
            // values.xml, so the service entry's presence is a file check.
            var service = Path.Combine(host.Registry, "LocalMachine", "system", "currentcontrolset", "services", "reactiv_networkservice", "values.xml");

            Assert.Equal("true", host.Send("Keyboard::Install:"));
            Assert.Contains("Fennedor.Services.NetworkServices.exe</value>", File.ReadAllText(service));

            Assert.Equal("true", host.Send("Keyboard::Uninstall:"));
            Assert.False(File.Exists(service));
        }

        [Fact]
        public void HandledAutomationRequestReachesTheApp()
        {
            var config = Path.Combine(host.Scratch, "stage", "mediaConfig.json");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "[{\"Id\":7,\"Description\":\"Welcome\"}]");
            // An IpcServer on host.AppPort takes the app's place, collecting every request and
            // answering "true". The BlockingCollection lets the test wait for a request that
            // arrives on another thread.
            var received = new BlockingCollection<string>();
            using (var app = new IpcServer())
            {
                app.ReceivedRequest += (s, e) => { received.Add(e.Request); e.Response = "true"; };
                app.Start(host.AppPort);

                // The staged config holds item 7, so the POST below for Id 7 asks for a known
                // item.
                Assert.Equal("true", host.Send("Config::AutomationConfigFile:" + Newtonsoft.Json.JsonConvert.SerializeObject(config)));
                using (var web = new WebClient())
                {
                    web.Headers[HttpRequestHeader.ContentType] = "application/json";
                    web.UploadString($"http://127.0.0.1:{host.AutomationPort}/api/media/add", "POST", "{\"Id\":7}");
                }

                // Forwarding from HTTP to the app happens off this thread, so the test waits up to
                // 20 seconds. The message is JSON whose Data field is itself a JSON string, hence
                // the second parse.
                Assert.True(received.TryTake(out string message, TimeSpan.FromSeconds(20)));
                var data = JObject.Parse(message);
                Assert.Equal((int)ReactivAppEnum.AutomationRequest, (int)data["DataType"]);
                var request = JObject.Parse((string)data["Data"]);
                Assert.Equal("/api/media/add", (string)request["Path"]);
                Assert.Equal(7, (int)request["Id"]);
                Assert.True((bool)request["Success"]);
            }
        }

        [Fact]
        public void LockScreenImageCoversAScreenOfAnotherShape()
        {
            // A 16:9 picture on a 5:4 screen: scaled to cover the screen, the sides cut off.
            var background = Path.Combine(host.Scratch, "wide.png");
            using (var picture = new Bitmap(1920, 1080))
            {
                using (var g = Graphics.FromImage(picture)) g.Clear(Color.White);
                picture.Save(background, ImageFormat.Png);
            }
            var saved = Path.Combine(host.Scratch, "lockscreen.jpg");
            // Cover scaling, worked through: the width factor is 1280/1920 ≈ 0.667 and the height
            // factor is 1024/1080 ≈ 0.948. Covering takes the larger, giving about 1820×1024, so
            // roughly 270 pixels are cut from each side.
            var info = new LockScreenModel { BackgroundImagePath = background, ScreenWidth = 1280, ScreenHeight = 1024, BitsPerPixel = 96, SavePath = saved };

            Assert.Equal("true", host.Send("Windows::SetLockScreenImage:" + Newtonsoft.Json.JsonConvert.SerializeObject(info)));

            using (var image = new Bitmap(saved))
            {
                Assert.Equal((1280, 1024), (image.Width, image.Height));
                // The source is plain white, so a bright red channel at y 1000 of 1024 shows the
                // picture reaches the bottom edge; scaling by the smaller factor would make the
                // picture only 720 pixels high.
                Assert.True(image.GetPixel(640, 1000).R > 200, "the bottom of the screen is not covered by the picture");
            }
        }
    }
}
