/*
 * A wizard page that, on each activation, asks the device-upgrade service for upgrade info on the
 * current touch frame and stores the result on DeviceInfo. ScanStatus drives the page. Four
 * read-only properties are derived from it: Scanning, plus whether Exit, Back and Next are
 * enabled. Navigation is therefore blocked while a scan runs, and Next opens only after a
 * successful scan. After each scan the page also records whether any listed device reports a
 * downgrade. The reactive subscriptions are collected in one composite disposable, which is
 * released on dispose.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using ShadowSense.Upgrade;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Fennedor.Helpers;
using Splat;
using System.Threading.Tasks;

namespace FWInstaller.ViewModels
{
    public class SensorBarViewModel : WizardPageViewModel
    {
        /// <summary>
        /// Makes Dispose release the disposables only on its first call.
        /// </summary>
        bool disposed = false;

        readonly ObservableAsPropertyHelper<bool> canPressExit;
        readonly ObservableAsPropertyHelper<bool> canPressBack;
        readonly ObservableAsPropertyHelper<bool> canPressNext;
        public override bool CanPressExit => canPressExit.Value;
        public override bool CanPressBack => canPressBack.Value;
        public override bool CanPressNext => canPressNext.Value;

        readonly ObservableAsPropertyHelper<bool> scanning;
        public bool Scanning => scanning.Value;

        SensorBarScanStatus scanStatus;
        public SensorBarScanStatus ScanStatus { get => scanStatus; private set => this.RaiseAndSetIfChanged(ref scanStatus, value); }

        /// <summary>
        /// Reset and recomputed after a scan only when the upgrade info has a device list;
        /// otherwise it keeps its previous value.
        /// </summary>
        bool downgradeDetected;
        public bool DowngradeDetected { get => downgradeDetected; set => this.RaiseAndSetIfChanged(ref downgradeDetected, value); }

        [Obsolete("Use only for designer support")]
        public SensorBarViewModel() : this(null)
        { }

        readonly CompositeDisposable disposables = new CompositeDisposable();

        public SensorBarViewModel(WizardViewModel wzvm)
            : base(wzvm, PackIconKind.USBPlugOutline, "TabName_SelectMasterSlaves")
        {
            // Resolved once at construction, and the same instance is used by every activation's
            // scan.
            var dfu = Locator.Current.GetService<IShadowSenseDeviceDFU>();

            // Each derived property is delivered on the main thread scheduler, and its
            // subscription is added to disposables so Dispose ends it.
            this.WhenAnyValue(x => x.ScanStatus, s => s == SensorBarScanStatus.Scanning)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.Scanning, out scanning)
                .DisposeWith(disposables);

            // Back is only valid if we aren't actively scanning
            this.WhenAnyValue(x => x.ScanStatus, s => s != SensorBarScanStatus.Scanning)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.CanPressBack, out canPressBack)
                .DisposeWith(disposables);

            // Next is only valid if we are successfully connected
            this.WhenAnyValue(x => x.ScanStatus, s => s == SensorBarScanStatus.Success)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.CanPressNext, out canPressNext)
                .DisposeWith(disposables); ;

            // Exit is only valid if we aren't actively scanning
            this.WhenAnyValue(x => x.ScanStatus, s => s != SensorBarScanStatus.Scanning)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.CanPressExit, out canPressExit)
                .DisposeWith(disposables);

            // The deactivation disposable is added to d only after the awaited scan has finished.
            this.WhenActivated(async (d) =>
            {
                // kick off the scan for sensor bars
                await ProcessScanForSensorBars(dfu);

                Disposable
                    .Create(() => { /* handle deactivation */ })
                    .DisposeWith(d);
            });
        }

        // Scan for SensorBars
        private Task ProcessScanForSensorBars(IShadowSenseDeviceDFU dfu)
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                // set the scan status to scanning while we are trying to discover the sensor bar
                ScanStatus = SensorBarScanStatus.Scanning;

                // set the upgrade info if we don't already have it
                var upgradeInfo = DeviceInfo.UpgradeInfo;
                // A placeholder carrying the two allow flags is stored first, so DeviceInfo holds
                // upgrade info even when the scan fails.
                if (upgradeInfo == null)
                {
                    upgradeInfo = new UpgradeInfo
                    {
                        AllowMismatch = DeviceInfo.AllowMismatch,
                        AllowNoCommunication = DeviceInfo.AllowNoCommunication
                    };
                    DeviceInfo.UpgradeInfo = upgradeInfo;
                }

                // get the upgrade info from the dfu
                var result = await dfu.GetUpgradeInfoAsync(DeviceInfo.CurrentTouchFrame.DevicePath, false);
                if (result.Successful)
                {
                    // On success the returned info replaces the placeholder, and the allow flags
                    // are applied to it again from DeviceInfo.
                    upgradeInfo = result.UpgradeInfo;
                    upgradeInfo.AllowMismatch = DeviceInfo.AllowMismatch;
                    upgradeInfo.AllowNoCommunication = DeviceInfo.AllowNoCommunication;

                    DeviceInfo.UpgradeInfo = upgradeInfo;

                    // Scan success!
                    ScanStatus = SensorBarScanStatus.Success;
                }
                else
                {
                    // Scan failure
                    ScanStatus = SensorBarScanStatus.Failure;
                }

                // After a failure, upgradeInfo is still the earlier or placeholder info, so the
                // downgrade check runs against that object.
                if (upgradeInfo.Devices != null)
                {
                    DowngradeDetected = false;
                    // Stops at the first device reporting Downgrade. For example, if the second of
                    // three devices reports it, the flag becomes true and the third is never
                    // checked.
                    foreach (var device in upgradeInfo.Devices)
                    {
                        if (device.UpgradeStatus == UpgradeStatus.Downgrade)
                        {
                            DowngradeDetected = true;
                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Releases this page's subscriptions once, then always defers to the base class so it can
        /// clean up its own state.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
