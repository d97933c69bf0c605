/*
 * Runs the firmware upgrade page. When activated, it subscribes to the DFU service's progress,
 * error and completion streams, marshals each event to the UI thread, and starts the upgrade
 * without awaiting it. Progress events update five display properties. An error or a completion
 * records an exit code and a result in DeviceInfo, clears Upgrading, and looks up the device again
 * at the path the event reports. Next becomes available once Upgrading is false, while Back and
 * Exit stay disabled throughout.
 */
using System;
using Splat;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Fennedor.Helpers;
using ShadowSense;
using ShadowSense.Services;
using ShadowSense.Upgrade;
using MaterialDesignThemes.Wpf;
using FWInstaller.Helpers;

namespace FWInstaller.ViewModels
{
    public class ProgressViewModel : WizardPageViewModel
    {
        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();
        private ObservableAsPropertyHelper<bool> canPressNext;
        private bool upgrading;

        /// <summary>
        /// The designer constructor fills in sample progress values so the view has content at
        /// design time.
        /// </summary>
        [Obsolete("Use only for designer support")]
        public ProgressViewModel() : this(null) {
            // Design time data
            BatchPercentage = 65;
            DeviceActivity = "Upgrading master";
            DevicePercentage = 35.23;
            StepActivity = "Erasing block 4 of 12";
            StepPercentage = 43.87;
        }
        public ProgressViewModel(WizardViewModel wvm) :
            base(wvm, PackIconKind.FileDocument, "TabName_UpgradeFirmware")
        {
            // Next is enabled only while no upgrade is running. It turns false when activation
            // sets Upgrading and true again once an error or completion event arrives.
            canPressNext = this.WhenAnyValue(x => x.Upgrading, u => !u)
                               .ObserveOn(RxApp.MainThreadScheduler)
                               .ToProperty(this, x => x.CanPressNext)
                               .DisposeWith(disposables);

            // All three event subscriptions belong to the activation scope and end on
            // deactivation.
            this.WhenActivated(d =>
            {
                var dfu = Splat.Locator.Current.GetService<IShadowSenseDeviceDFU>();
                var shadowSenseService = Splat.Locator.Current.GetService<IShadowSenseService>();
                // Upgrading is set before the handlers are attached and the upgrade is launched,
                // so Next is already disabled before any event can clear the flag.
                Upgrading = true;

                // Each progress report overwrites all five display values together.
                dfu.UpgradeProgressObservable.ObserveOn(RxApp.MainThreadScheduler)
                                             .Subscribe(p =>
                                             {
                                                 BatchPercentage = p.BatchPercentage;
                                                 DevicePercentage = p.DevicePercentage;
                                                 DeviceActivity = p.DeviceActivity;
                                                 StepPercentage = p.StepPercentage;
                                                 StepActivity = p.StepActivity;
                                             }).DisposeWith(d);

                dfu.UpgradeErrorObservable.ObserveOn(RxApp.MainThreadScheduler)
                                          .Subscribe(e =>
                                          {
                                              // The error path stores 31 and the completion path
                                              // stores 0, so the outcome is kept in
                                              // DeviceInfo.ExitCode alongside the result message.
                                              DeviceInfo.ExitCode = 31;
                                              string message;
                                              // A SlaveId of zero or more identifies a slave and
                                              // is shown one-based, so SlaveId 0 is reported as
                                              // slave 1. A negative SlaveId reports the error
                                              // against the master.
                                              if (e.SlaveId >= 0)
                                              {
                                                  message = LocalLocalizationHelper.GetTextFormat("ErrorUpgradingSlave", e.SlaveId + 1, e.DeviceErrorMessage);
                                              }
                                              else
                                              {
                                                  message = LocalLocalizationHelper.GetTextFormat("ErrorUpgradingMaster", e.DeviceErrorMessage);
                                              }

                                              DeviceInfo.SetUpgradeResults(ResultType.Error, message);
                                              Upgrading = false;
                                              // Replaces CurrentDevice with the device found at
                                              // the path the error event reports; the completion
                                              // handler does the same using the path from its own
                                              // event.
                                              DeviceInfo.CurrentDevice = shadowSenseService.GetDevice(e.DevicePath, false, ConnectionType.UB_100);
                                          }).DisposeWith(d);

                dfu.UpgradeCompleteObservable.ObserveOn(RxApp.MainThreadScheduler)
                                             .Subscribe(c =>
                                             {
                                                 DeviceInfo.ExitCode = 0;
                                                 DeviceInfo.SetUpgradeResults(ResultType.Success, LocalLocalizationHelper.GetText("UpgradeSuccessful"));
                                                 Upgrading = false;
                                                 DeviceInfo.CurrentDevice = shadowSenseService.GetDevice(c.DevicePath, true, ConnectionType.UB_100);
                                             }).DisposeWith(d);

                // Start upgrade thread
                dfu.LaunchUpgradeAsync(DeviceInfo.UpgradeInfo).Forget();

                Disposable.Create(() => { }).DisposeWith(d);
            });
        }

        /// <summary>
        /// Back and Exit stay disabled on this page in every state.
        /// </summary>
        public override bool CanPressBack => false;
        public override bool CanPressNext => canPressNext.Value;
        public override bool CanPressExit => false;

        public bool Upgrading
        {
            get => upgrading;
            private set => this.RaiseAndSetIfChanged(ref upgrading, value);
        }

        public double BatchPercentage
        {
            get => batchPercentage;
            private set => this.RaiseAndSetIfChanged(ref batchPercentage, value);
        }
        private double batchPercentage;

        public double DevicePercentage
        {
            get => devicePercentage;
            private set => this.RaiseAndSetIfChanged(ref devicePercentage, value);
        }
        private double devicePercentage;

        public string DeviceActivity
        {
            get => deviceActivity;
            private set => this.RaiseAndSetIfChanged(ref deviceActivity, value);
        }
        private string deviceActivity = string.Empty;

        public double StepPercentage
        {
            get => stepPercentage;
            private set => this.RaiseAndSetIfChanged(ref stepPercentage, value);
        }
        private double stepPercentage;

        public string StepActivity
        {
            get => stepActivity;
            private set => this.RaiseAndSetIfChanged(ref stepActivity, value);
        }
        private string stepActivity = string.Empty;

        /// <summary>
        /// Releases the constructor's CanPressNext subscription only once. Subscriptions made on
        /// activation are released through the WhenActivated scope instead.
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
