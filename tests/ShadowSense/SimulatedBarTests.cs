/*
 * Each test plugs a simulated bar with a random serial and chosen firmware version, then opens it
 * through a fresh library service. It drives the bar through the device interface and checks
 * values read back, or counters and typed text the simulated bar records. Disposables are ordered
 * device first and service after, and the bars are unplugged last. Tests sharing the SimulatedBus
 * collection run one at a time against the shared bus.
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
using ShadowSense.Events;
using ShadowSense.Models;
using ShadowSense.Services;
using Xunit;

namespace Fennedor.Tests.ShadowSense
{
    /// <summary>
    /// The library against a simulated sensor bar: discovery, the request queue and its
    /// handlers, the input report parsers and the observables run as in the program.
    /// </summary>
    [Collection("SimulatedBus")]
    public class SimulatedBarTests : IDisposable
    {
        private readonly List<SimulatedDevice> plugged = new List<SimulatedDevice>();
        private readonly List<IDisposable> disposables = new List<IDisposable>();

        /// <summary>
        /// Defaults to firmware 11.20; older versions are used to test refusals.
        /// </summary>
        private (SimulatedSensorBar bar, IShadowSenseDevice device) OpenBar(int major = 11, int minor = 20)
        {
            var bar = new SimulatedSensorBar("T" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(), major, minor);
            SimulatedBus.Plug(bar);
            plugged.Add(bar);
            var service = new ShadowSenseService(Path.GetTempPath());
            disposables.Add(service);
            var device = service.GetDevice(bar.DevicePath, true);
            Assert.NotNull(device);
            // Inserted at the front so the device is disposed before the service that opened it.
            disposables.Insert(0, device);
            return (bar, device);
        }

        public void Dispose()
        {
            foreach (var d in disposables) d.Dispose();
            foreach (var d in plugged) SimulatedBus.Unplug(d);
        }

        [Fact]
        public void DiscoveryFindsBarAndOpenDeviceStreamsTouches()
        {
            var (bar, device) = OpenBar();

            var info = ShadowSenseDetect.FindHidDeviceInfo(bar.DevicePath);
            Assert.Equal(bar.SerialNumber, info.SerialNumber);
            Assert.Equal(new ShadowSenseVersion(11, 20), info.DeviceVersion);
            Assert.True(device.IsOpen);

            // The task subscribes before the touch is simulated, so the first report cannot be
            // missed; it faults after 5 seconds.
            var touch = device.TouchReportObservable.FirstAsync().Timeout(TimeSpan.FromSeconds(5)).ToTask();
            bar.Touch(0, 0.5, 0.25);
            // Result blocks until the first touch report arrives or the timeout faults the task.
            var received = touch.Result;

            Assert.Equal(TouchState.TouchDown, received.State);
            // Coordinates are compared within two decimal places, not exactly.
            Assert.Equal(0.5, received.X, 2);
            Assert.Equal(0.25, received.Y, 2);
        }

        [Fact]
        public async Task ConfigurationWrittenIsReadBack()
        {
            var (bar, device) = OpenBar();

            // Set answers with an acknowledge state, and get returns the stored byte in Data.
            Assert.Equal(AcknowledgeState.Ok, (await device.SetSeparationThresholdAsync(17)).State);
            Assert.Equal((byte)17, (await device.GetSeparationThresholdAsync()).Data);

            var stylus = new StylusData { StylusEnable = true, StylusMinimumArea = 12, StylusMaximumArea = 340, EraserEnable = true, EraserMaximumArea = 900, StylusPalmRejectionRadius = 55 };
            Assert.True((await device.WriteStylusDataAsync(stylus)).Successful);
            var readStylus = (await device.ReadStylusDataAsync()).Data;
            Assert.Equal(340, readStylus.StylusMaximumArea);
            Assert.Equal(900, readStylus.EraserMaximumArea);
            Assert.Equal(55, readStylus.StylusPalmRejectionRadius);

            Assert.True((await device.SetMouseDeadbandAsync(3)).Successful);
            Assert.True((await device.SetWindowsTouchPipeEnableAsync(true)).Successful);
            var modes = (await device.ReadTouchModesDataAsync()).Data;
            // A deadband set as the integer 3 reads back as the double 3.0.
            Assert.Equal(3.0, modes.MouseDeadband);
            Assert.True(modes.WindowsTouchPipeEnable);

            var mask = new ScreenMask { Top = 1.5, Left = 2.25, Bottom = 97.5, Right = 99 };
            Assert.Equal(AcknowledgeState.Ok, device.SetScreenMask(mask));
            Assert.Equal(AcknowledgeState.Ok, device.GetScreenMask(out var readMask));
            // The fractional edges must read back exactly, each compared with plain equality.
            Assert.Equal(new[] { 1.5, 2.25, 97.5, 99 }, new[] { readMask.Top, readMask.Left, readMask.Bottom, readMask.Right });
        }

        [Fact]
        public async Task SerialRevisionRebootAndResetCalibration()
        {
            // 11.21 is used so the revision string check shows both parts of the version.
            var (bar, device) = OpenBar(11, 21);

            Assert.Equal(bar.SerialNumber, (await device.GetSerialNumberAsync()).Data);
            Assert.Equal("11.21", (await device.GetRevisionNumberAsync()).Data);

            Assert.True((await device.SetCalibrationPeriodAsync(9)).Successful);
            Assert.True((await device.ResetCalibrationAsync()).Successful);
            Assert.Equal(1, bar.CalibrationResets);
            // The period set to 9 reads back as 0 after the reset, and the bar counts one reset.
            Assert.Equal((byte)0, (await device.GetCalibrationPeriodAsync()).Data);

            Assert.True((await device.RebootAsync()).Successful);
            Assert.Equal(1, bar.Reboots);
        }

        [Fact]
        public void ComPassThroughTypesTextOnTheBar()
        {
            var (bar, device) = OpenBar();
            var text = "Hello, bar";

            // Synchronous write returning the acknowledge state; the simulated bar collects
            // keyboard payload bytes into TypedText.
            var state = device.WriteComPassThroughData(new ComPassThroughData
            {
                PacketType = ComPassThroughPacketType.Keyboard,
                KeyboardModifier = ComPassThroughKeyboardModifier.None,
                Payload = Encoding.ASCII.GetBytes(text).ToList(),
            });

            Assert.Equal(AcknowledgeState.Ok, state);
            Assert.Equal(text, bar.TypedText);
        }

        [Fact]
        public void RequestsTheDeviceCannotTakeAreRefused()
        {
            // Firmware older than the pass-through's is refused before anything is sent.
            var (oldBar, oldDevice) = OpenBar(11, 10);
            // A single byte, 65, is enough, since TypedText staying empty shows nothing reached
            // the bar.
            var data = new ComPassThroughData { PacketType = ComPassThroughPacketType.Keyboard, Payload = new List<byte> { 65 } };
            Assert.Equal(AcknowledgeState.OperationNotSupported, oldDevice.WriteComPassThroughData(data));
            Assert.Equal(string.Empty, oldBar.TypedText);

            // A payload over the report's limit fails validation.
            var (bar, device) = OpenBar();
            var tooLong = new ComPassThroughData { PacketType = ComPassThroughPacketType.Keyboard, Payload = Enumerable.Repeat((byte)65, ComPassThroughData.MaxPayloadSize + 1).ToList() };
            // The 11.20 bar supports the pass-through, so the oversize payload yields Fail rather
            // than OperationNotSupported.
            Assert.Equal(AcknowledgeState.Fail, device.WriteComPassThroughData(tooLong));

            // A write the bar answers with NAK fails once the retries are used up.
            bar.RefuseWrites = true;
            Assert.Equal(AcknowledgeState.Fail, device.SetWaterRejectAmount(3));
        }
    }
}
