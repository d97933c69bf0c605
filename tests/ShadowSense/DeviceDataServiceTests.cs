/*
 * Checks DeviceDataService against throwaway media folders from MediaFolder, each with one version
 * folder, 11.20, holding a device layout (FRAME.xml), a minimal settings file (FRAME_config.xml)
 * and a malformed one (BROKEN_config.xml). The first three tests open such a folder with the
 * subfolder name "Media" before asking for data. A request for version 12.0 reaches the 11.20
 * files, and one for 10.0 does not. The last two tests use DeviceSettings alone: one copies region
 * touch limits into a profile, and the other checks that a clone shares no port data or button
 * list with its source.
 */
using System.IO;
using ShadowSense;
using ShadowSense.Models;
using ShadowSense.Services;
using Xunit;

namespace Fennedor.Tests.ShadowSense
{
    public class DeviceDataServiceTests
    {
        /// <summary>
        /// Two SensorBar elements and Columns="2" give the two counts the tests read back; a second
        /// copy of the text with 3 columns tells one folder from another.
        /// </summary>
        private const string Layout =
            "<Device xmlns=\"urn:mtdiagnostic_app\" Type=\"Frame\" Revision=\"11.20\" Rows=\"1\" Columns=\"2\">" +
            "<SensorBar Id=\"0\"><Camera Id=\"0\"><Led Id=\"0\" Value=\"200\" Visible=\"true\"/></Camera></SensorBar>" +
            "<SensorBar Id=\"1\"/></Device>";

        private static string MediaFolder()
        {
            var root = Path.Combine(Path.GetTempPath(), "ssmedia-" + Path.GetRandomFileName());
            // The folder name is the version: 11.20 lies below the 12.0 most tests ask for and
            // above the 10.0 that must fail.
            var version = Directory.CreateDirectory(Path.Combine(root, "Media", "11.20")).FullName;
            File.WriteAllText(Path.Combine(version, "FRAME_config.xml"), "<Device xmlns=\"urn:mtdiagnostic_app\" />");
            File.WriteAllText(Path.Combine(version, "FRAME.xml"), Layout);
            // The element is never closed, so the file exists but can't be parsed, which separates
            // the Exception state from FileNotFound.
            File.WriteAllText(Path.Combine(version, "BROKEN_config.xml"), "<Device xmlns=\"urn:mtdiagnostic_app\"><oops");
            return root;
        }

        [Fact]
        public void LoadsTheNewestMediaNotNewerThanAsked()
        {
            var service = new DeviceDataService();
            Assert.True(service.Open(MediaFolder(), "Media").Successful);

            var result = service.GetDeviceConfiguration("FRAME", new ShadowSenseVersion(12, 0));

            Assert.True(result.Successful);
            Assert.Equal(2, result.Data.SensorBars.Count);
            Assert.Equal(2, result.Data.Columns);
        }

        [Fact]
        public void MissingOlderOrBrokenFilesFail()
        {
            var service = new DeviceDataService();
            service.Open(MediaFolder(), "Media");

            // OTHER has no file at all, FRAME at 10.0 finds only a newer folder, and BROKEN finds
            // a file it cannot read.
            Assert.Equal(DataServiceState.FileNotFound, service.GetDeviceSettings("OTHER", new ShadowSenseVersion(12, 0)).State);
            Assert.Equal(DataServiceState.FileNotFound, service.GetDeviceSettings("FRAME", new ShadowSenseVersion(10, 0)).State);
            Assert.Equal(DataServiceState.Exception, service.GetDeviceSettings("BROKEN", new ShadowSenseVersion(12, 0)).State);
        }

        [Fact]
        public void OpenedAgainOnAnotherFolderServesThatFolder()
        {
            var service = new DeviceDataService();
            service.Open(MediaFolder(), "Media");
            Assert.Equal(2, service.GetDeviceConfiguration("FRAME", new ShadowSenseVersion(12, 0)).Data.Columns);

            var other = MediaFolder();
            // Only the second folder says 3 columns, so reading 3 afterwards shows that the second
            // Open replaced the first folder and nothing stale was served.
            File.WriteAllText(Path.Combine(other, "Media", "11.20", "FRAME.xml"), Layout.Replace("Columns=\"2\"", "Columns=\"3\""));
            Assert.True(service.Open(other, "Media").Successful);

            Assert.Equal(3, service.GetDeviceConfiguration("FRAME", new ShadowSenseVersion(12, 0)).Data.Columns);
        }

        [Fact]
        public void ProfileSettingsKeepTheRegionTouchLimits()
        {
            // Four different values, so a swapped or dropped region shows up as a mismatch in the
            // array compared below.
            var settings = new DeviceSettings { Region1TouchesAllowed = 1, Region2TouchesAllowed = 2, Region3TouchesAllowed = 3, Region4TouchesAllowed = 4 };

            var profile = settings.GetProfileSettings(DeviceProfile.Default);

            Assert.Equal(new byte[] { 1, 2, 3, 4 },
                new[] { profile.Region1TouchesAllowed, profile.Region2TouchesAllowed, profile.Region3TouchesAllowed, profile.Region4TouchesAllowed });
        }

        [Fact]
        public void EditingACloneLeavesTheOriginal()
        {
            var settings = new DeviceSettings();

            // A nested object's field and a list are both changed, so a copy that shared either
            // with the original fails one of the two asserts.
            var clone = settings.Clone();
            clone.PortData.Port1.Enable = true;
            clone.VirtualButtonDataList.Add(new VirtualButtonData { Id = 1 });

            Assert.False(settings.PortData.Port1.Enable);
            Assert.Empty(settings.VirtualButtonDataList);
        }
    }
}
