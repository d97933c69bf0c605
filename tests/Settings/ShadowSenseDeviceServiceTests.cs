/*
 * Plugs a simulated sensor bar with a random serial onto the shared bus and builds the library
 * service on the temp folder. It wraps that service in the app's device service, then polls until
 * the bar is detected. Teardown disposes the app service before the library and unplugs the bars
 * last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using HidLibrary.Simulation;
using Fennedor.Reactiv.Services;
using ShadowSense.Services;
using Xunit;

namespace Fennedor.Tests.Settings
{
    /// <summary>
    /// The app's ShadowSense device service (keyboard pop-up status, OSD link) over the library
    /// and a simulated sensor bar.
    /// </summary>
    [Collection("SimulatedBus")]
    public class ShadowSenseDeviceServiceTests : IDisposable
    {
        private readonly List<SimulatedDevice> plugged = new List<SimulatedDevice>();
        private readonly List<IDisposable> disposables = new List<IDisposable>();

        private ShadowSenseDeviceService Start(int major, int minor)
        {
            var bar = new SimulatedSensorBar("S" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(), major, minor);
            SimulatedBus.Plug(bar);
            plugged.Add(bar);
            var library = new ShadowSenseService(Path.GetTempPath());
            disposables.Add(library);
            var service = new ShadowSenseDeviceService(library);
            // Inserted at the front so Dispose releases the device service before the library
            // service it wraps; later entries are disposed after it.
            disposables.Insert(0, service);
            return service;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(50);
            // Checks once more after the 10-second limit, so a condition met during the last 50 ms
            // sleep still passes.
            return condition();
        }

        [Fact]
        public void AttachedBarIsOpenedAndItsPassThroughReported()
        {
            var service = Start(11, 20);

            Assert.True(WaitFor(() => service.ShadowSenseDetected));
            Assert.True(service.Device.IsOpen);
            // An 11.20 bar is expected to report the keyboard service as supported.
            Assert.True(service.KeyboardServiceSupported);
        }

        public void Dispose()
        {
            foreach (var d in disposables) d.Dispose();
            foreach (var d in plugged) SimulatedBus.Unplug(d);
        }
    }
}
