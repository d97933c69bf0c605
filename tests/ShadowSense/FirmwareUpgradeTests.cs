/*
 * Each test plugs a simulated bar at 11.20, opens the library service and a DFU service whose
 * media callback reports two slaves, and builds a DfuSe upgrade file in the temp folder. A test
 * opens the file, asks for an upgrade plan for the bar's path, and launches it. It then waits for
 * whichever of the complete or error observables fires first. Teardown unplugs every bus device
 * carrying the bar's serial, not only the object plugged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using HidLibrary.Simulation;
using ShadowSense;
using ShadowSense.Services;
using ShadowSense.Upgrade;
using Xunit;

namespace Fennedor.Tests.ShadowSense
{
    /// <summary>
    /// Firmware upgrade of a simulated bar through IShadowSenseDeviceDFU: detach into DFU mode,
    /// erase, download, verify, leave DFU mode, and the bar back in normal mode.
    /// </summary>
    [Collection("SimulatedBus")]
    public class FirmwareUpgradeTests : IDisposable
    {
        private readonly SimulatedSensorBar bar;
        private readonly ShadowSenseService service;
        private readonly ShadowSenseDeviceDFU dfu;

        public FirmwareUpgradeTests()
        {
            bar = new SimulatedSensorBar("U" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(), 11, 20);
            SimulatedBus.Plug(bar);
            service = new ShadowSenseService(Path.GetTempPath());
            // Two slaves from the media callback plus the master give the three devices the first
            // test expects in the plan.
            dfu = new ShadowSenseDeviceDFU(service, name => Task.FromResult(new GetNumberOfSlavesFromMediaAsyncResult(2)));
        }

        public void Dispose()
        {
            dfu.Dispose();
            service.Dispose();
            foreach (var device in SimulatedBus.Devices.Where(d => d.SerialNumber == bar.SerialNumber)) SimulatedBus.Unplug(device);
        }

        /// <summary>A DfuSe file: master image (alternate 0) and slave image (alternate 1).</summary>
        private static string UpgradeFile(string targetName, int major, int minor)
        {
            // Alternate 0 is a 2500-byte master image carrying the version. Alternate 1 is 700
            // bytes counting 0 to 255 and wrapping.
            var targets = new[]
            {
                (alt: (byte)0, data: SimulatedDfuDevice.FirmwareImage(major, minor, 2500)),
                (alt: (byte)1, data: Enumerable.Range(0, 700).Select(i => (byte)i).ToArray()),
            };
            var file = new List<byte>();
            // File prefix: the DfuSe signature, format version 1, four size bytes left zero, then
            // the target count.
            file.AddRange(Encoding.ASCII.GetBytes("DfuSe"));
            file.Add(1);
            file.AddRange(new byte[4]);
            file.Add((byte)targets.Length);
            foreach (var (alt, data) in targets)
            {
                // Target prefix: the signature, alternate, a named flag of 1 and a zero-padded
                // 255-byte name. The target size adds the 8-byte element header to the data, e.g.
                // 8 + 700 = 708 for the slave, followed by an element count of 1.
                file.AddRange(Encoding.ASCII.GetBytes("Target"));
                file.Add(alt);
                file.AddRange(BitConverter.GetBytes(1u));
                var name = new byte[255];
                Encoding.ASCII.GetBytes(targetName).CopyTo(name, 0);
                file.AddRange(name);
                file.AddRange(BitConverter.GetBytes((uint)(8 + data.Length)));
                file.AddRange(BitConverter.GetBytes(1u));
                // The single element carries a load address and its length, then the image bytes.
                file.AddRange(BitConverter.GetBytes(0x08000000u));
                file.AddRange(BitConverter.GetBytes((uint)data.Length));
                file.AddRange(data);
            }
            // The suffix carries the version as major and minor bytes, e.g. 12.1 gives 0x0C01. The
            // product, vendor and DFU fields, the UFD signature and a suffix length of 16 follow.
            file.AddRange(BitConverter.GetBytes((ushort)((major << 8) | minor)));
            file.AddRange(BitConverter.GetBytes((ushort)0xDF11));
            file.AddRange(BitConverter.GetBytes((ushort)0x0483));
            file.AddRange(BitConverter.GetBytes((ushort)0x011A));
            file.AddRange(Encoding.ASCII.GetBytes("UFD"));
            file.Add(16);
            var bytes = file.ToArray();
            // The CRC covers every byte written before it and is appended last, so any later
            // change to the file breaks it.
            file.AddRange(BitConverter.GetBytes(global::ShadowSense.Upgrade.UpgradeFile.Crc32(bytes, 0, bytes.Length)));
            var path = Path.Combine(Path.GetTempPath(), "ssfw-" + Path.GetRandomFileName() + ".dfu");
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        private Task<object> Outcome()
        {
            // Merges completion and error into one object-typed stream so a test can await
            // whichever comes first and check its type. ToTask subscribes at once, so calling this
            // before LaunchUpgradeAsync catches an event raised during the launch. After 30
            // seconds the task faults.
            return dfu.UpgradeCompleteObservable.Select(c => (object)c)
                .Merge(dfu.UpgradeErrorObservable.Select(e => (object)e))
                .FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();
        }

        [Fact]
        public async Task UpgradeFileForTheBarUpgradesItToTheNewVersion()
        {
            var opened = await dfu.OpenUpgradeFileAsync(UpgradeFile("SSB12345678", 12, 1));
            Assert.True(opened.Successful);
            Assert.Equal(new ShadowSenseVersion(12, 1), opened.TargetVersion);

            var info = await dfu.GetUpgradeInfoAsync(bar.DevicePath, false);
            Assert.True(info.Successful);
            // The master plus the two slaves reported by the media callback.
            Assert.Equal(3, info.UpgradeInfo.Devices.Count);
            Assert.All(info.UpgradeInfo.Devices, d => Assert.Equal(UpgradeStatus.Upgrade, d.UpgradeStatus));

            var steps = new List<UpgradeProgressEventArgs>();
            // The progress subscription lives only for the upgrade and is disposed with the using
            // block.
            using (dfu.UpgradeProgressObservable.Subscribe(steps.Add))
            {
                var outcome = Outcome();
                await dfu.LaunchUpgradeAsync(info.UpgradeInfo);
                var complete = Assert.IsType<UpgradeCompleteEventArgs>(await outcome);

                Assert.Equal(100, steps.Last().BatchPercentage);
                Assert.Contains(steps, s => s.StepActivity.StartsWith("Dnload block"));
                // The version is read back from the device path the completion reports, showing
                // the bar came back in normal mode at 12.1.
                Assert.Equal(new ShadowSenseVersion(12, 1), ShadowSenseDetect.FindHidDeviceInfo(complete.DevicePath).DeviceVersion);
            }
        }

        [Fact]
        public async Task OtherTargetsAreRefusedUnlessAllowedAndDowngradesShown()
        {
            await dfu.OpenUpgradeFileAsync(UpgradeFile("OTHERFRAME1", 11, 10));
            var info = (await dfu.GetUpgradeInfoAsync(bar.DevicePath, false)).UpgradeInfo;
            // 11.10 is below the bar's 11.20, so the plan marks a downgrade.
            Assert.Equal(UpgradeStatus.Downgrade, info.Devices[0].UpgradeStatus);

            var outcome = Outcome();
            await dfu.LaunchUpgradeAsync(info);
            var error = Assert.IsType<UpgradeErrorEventArgs>(await outcome);
            // With this target name and no mismatch allowed, the launch fails at CheckForDfuDevice
            // before any slave is detached.
            Assert.Equal(UpgradeRequest.CheckForDfuDevice, error.FailedRequest);
            Assert.Null(bar.DetachedSlave);

            // The same plan relaunched with mismatches allowed goes through and leaves the bar at
            // 11.10.
            info.AllowMismatch = true;
            outcome = Outcome();
            await dfu.LaunchUpgradeAsync(info);
            var complete = Assert.IsType<UpgradeCompleteEventArgs>(await outcome);
            Assert.Equal(new ShadowSenseVersion(11, 10), ShadowSenseDetect.FindHidDeviceInfo(complete.DevicePath).DeviceVersion);
        }

        [Fact]
        public async Task FrameWithoutMediaConfigurationGetsNoPlan()
        {
            // A default media result gives no slave count, so the plan fails at GetDFUSlaveInfo.
            using (var noMedia = new ShadowSenseDeviceDFU(service, name => Task.FromResult(new GetNumberOfSlavesFromMediaAsyncResult())))
            {
                await noMedia.OpenUpgradeFileAsync(UpgradeFile("SSB12345678", 12, 1));

                var info = await noMedia.GetUpgradeInfoAsync(bar.DevicePath, false);

                Assert.False(info.Successful);
                Assert.Equal(UpgradeRequest.GetDFUSlaveInfo, info.FailedRequest);
            }
        }

        [Fact]
        public async Task DamagedUpgradeFileIsNotOpened()
        {
            var path = UpgradeFile("SSB12345678", 12, 1);
            var bytes = File.ReadAllBytes(path);
            // Prefix 11 bytes plus target header 274 plus element header 8 puts byte 300 at index
            // 7 of the master image. Flipping it leaves the stored CRC unmatched.
            bytes[300] ^= 0xFF;
            File.WriteAllBytes(path, bytes);

            Assert.False((await dfu.OpenUpgradeFileAsync(path)).Successful);
        }
    }
}
