/*
 * Keeps at most one ShadowSense bar open and publishes it, with two capability flags, as
 * change-notifying properties. Insert, remove and refresh notifications from the library are
 * merged, throttled and turned into RefreshAsync calls. The constructor starts the library if it
 * is not running and runs one refresh itself. A one-slot semaphore makes overlapping refreshes run
 * one after another, so two calls never open bars at the same time.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ShadowSense;
using ShadowSense.Services;
using Splat;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Follows the ShadowSense bars attached in normal (HID) mode through the ShadowSense
    /// library's service and keeps the first one open. Register() (called at start on IWB SKUs,
    /// before ServiceManager.Init) puts the library's IShadowSenseService into Splat, where the
    /// Windows-services facade finds it too.
    /// </summary>
    public class ShadowSenseDeviceService : ReactiveObject, IShadowSenseDeviceService, IEnableLogger, IDisposable
    {
        private readonly IShadowSenseService shadowSenseService;
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly SemaphoreSlim refreshLock = new SemaphoreSlim(1, 1);

        public static void Register()
        {
            // An IShadowSenseService registered earlier stays in place. The lazy singleton creates
            // the library service only when it is first resolved.
            if (Locator.Current.GetService<IShadowSenseService>() == null)
            {
                Locator.CurrentMutable.RegisterLazySingleton<IShadowSenseService>(() => new ShadowSenseService());
            }
        }

        public ShadowSenseDeviceService()
            : this(Locator.Current.GetService<IShadowSenseService>())
        {
        }

        public ShadowSenseDeviceService(IShadowSenseService shadowSenseService)
        {
            this.shadowSenseService = shadowSenseService;
            // Without a service, no events are followed and no refresh runs, so Device stays null
            // and both flags stay false.
            if (shadowSenseService == null)
            {
                this.Log().Warn("No ShadowSense service registered; no touch bar is followed");
                return;
            }

            // A burst of notifications less than 500 ms apart gives a single refresh, 500 ms after
            // the last one.
            Observable.Merge(
                    shadowSenseService.DeviceInsertedObservable.Select(_ => true),
                    shadowSenseService.DeviceRemovedObservable.Select(_ => true),
                    shadowSenseService.DeviceRefreshObservable.Select(_ => true))
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(async _ => await RefreshAsync())
                .DisposeWith(disposables);

            if (!shadowSenseService.Running)
            {
                shadowSenseService.Start();
            }

            // The first refresh is not awaited, so the constructor returns before any bar is
            // opened.
            _ = RefreshAsync();
        }

        private bool shadowSenseDetected;
        public bool ShadowSenseDetected
        {
            get => shadowSenseDetected;
            private set => this.RaiseAndSetIfChanged(ref shadowSenseDetected, value);
        }

        private bool keyboardServiceSupported;
        public bool KeyboardServiceSupported
        {
            get => keyboardServiceSupported;
            private set => this.RaiseAndSetIfChanged(ref keyboardServiceSupported, value);
        }

        private IShadowSenseDevice device;
        public IShadowSenseDevice Device
        {
            get => device;
            private set => this.RaiseAndSetIfChanged(ref device, value);
        }

        /// <summary>
        /// Opens the first attached bar (keeping the open one while it is still attached) and
        /// updates the flags.
        /// </summary>
        public async Task RefreshAsync()
        {
            await refreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var infos = shadowSenseService.HidDevices?.ToList() ?? new System.Collections.Generic.List<ShadowSenseDeviceInfo>();
                var current = Device;

                // The open bar is kept while its path is still listed, compared ignoring case; any
                // other bar that appears is not opened.
                bool currentStillAttached = current != null && current.IsOpen &&
                    infos.Any(i => string.Equals(i.DevicePath, current.DevicePath, StringComparison.OrdinalIgnoreCase));

                if (!currentStillAttached)
                {
                    current = null;
                    // Bars are tried in the order listed. An exception, or a bar that does not
                    // come back open, moves on to the next one; if none opens, current is null.
                    foreach (var info in infos)
                    {
                        try
                        {
                            current = await shadowSenseService.GetDeviceAsync(info.DevicePath, true).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            this.Log().Warn(e, "ShadowSense bar could not be opened: " + info.DevicePath);
                        }
                        if (current != null && current.IsOpen)
                            break;
                        current = null;
                    }
                }

                Device = current;
                ShadowSenseDetected = current != null;
                // True only when the bar reports ComPassThroughData support; a null Device or
                // Supports gives false.
                KeyboardServiceSupported = current?.Supports?.ComPassThroughData == true;
            }
            catch (Exception e)
            {
                // Any failure in listing or opening clears the device and both flags together.
                this.Log().Error(e, "ShadowSense bars could not be listed");
                Device = null;
                ShadowSenseDetected = false;
                KeyboardServiceSupported = false;
            }
            finally
            {
                refreshLock.Release();
            }
        }

        public void Dispose()
        {
            // Ends the throttled event subscription.
            disposables.Dispose();
        }
    }
}
