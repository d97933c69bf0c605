using System;
using System.Collections.ObjectModel;
using ReactiveUI;
using ShadowSense;
using ShadowSense.Models;
using ShadowSense.Services;
using ShadowSense.Upgrade;

namespace FWInstaller.ViewModels
{
    /// <summary>
    /// The state the wizard pages share: the chosen frame and its open device, the upgrade file
    /// and plan, the profile to apply, and the results shown at the end.
    /// </summary>
    public class DeviceInfoViewModel : ReactiveObject, IDisposable
    {
        private ObservableCollection<ShadowSenseDeviceInfo> touchFrames = new ObservableCollection<ShadowSenseDeviceInfo>();
        private ShadowSenseDeviceInfo currentTouchFrame;
        private IShadowSenseDevice currentDevice;
        private bool hasDeviceSelection;
        private string upgradeFilePath;
        private string firmwareName = string.Empty;
        private ShadowSenseVersion firmwareVersion = new ShadowSenseVersion();
        // There from the start: the firmware-file page reads UpgradeInfo.AllowMismatch before the scan sets the plan.
        private UpgradeInfo upgradeInfo = new UpgradeInfo();
        private bool allowNoCommunication;
        private DeviceSettings deviceSettings;
        private DeviceProfile deviceProfile;
        private DeviceSettings profileSettings;
        private ResultType upgradeResultType;
        private string upgradeResultMessage = string.Empty;
        private ResultType profileResultType;
        private string profileResultMessage = string.Empty;
        private bool showExpertModeOptions;
        private bool performReset;
        private int exitCode = 1;

        public ObservableCollection<ShadowSenseDeviceInfo> TouchFrames { get => touchFrames; set => this.RaiseAndSetIfChanged(ref touchFrames, value); }
        public ShadowSenseDeviceInfo CurrentTouchFrame { get => currentTouchFrame; set => this.RaiseAndSetIfChanged(ref currentTouchFrame, value); }
        public IShadowSenseDevice CurrentDevice { get => currentDevice; set => this.RaiseAndSetIfChanged(ref currentDevice, value); }
        /// <summary>True when the user has to pick the frame (no -device_path match).</summary>
        public bool HasDeviceSelection { get => hasDeviceSelection; set => this.RaiseAndSetIfChanged(ref hasDeviceSelection, value); }
        public string UpgradeFilePath { get => upgradeFilePath; set => this.RaiseAndSetIfChanged(ref upgradeFilePath, value); }
        public string FirmwareName { get => firmwareName; set => this.RaiseAndSetIfChanged(ref firmwareName, value); }
        public ShadowSenseVersion FirmwareVersion { get => firmwareVersion; set => this.RaiseAndSetIfChanged(ref firmwareVersion, value); }
        public UpgradeInfo UpgradeInfo { get => upgradeInfo; set => this.RaiseAndSetIfChanged(ref upgradeInfo, value); }
        /// <summary>Kept on UpgradeInfo, which the firmware-file page checks (raising UpgradeInfo runs its check again) and the scan carries over.</summary>
        public bool AllowMismatch { get => UpgradeInfo.AllowMismatch; set { UpgradeInfo.AllowMismatch = value; this.RaisePropertyChanged(); this.RaisePropertyChanged(nameof(UpgradeInfo)); } }
        public bool AllowNoCommunication { get => allowNoCommunication; set => this.RaiseAndSetIfChanged(ref allowNoCommunication, value); }
        public DeviceSettings DeviceSettings { get => deviceSettings; set => this.RaiseAndSetIfChanged(ref deviceSettings, value); }
        public DeviceProfile DeviceProfile { get => deviceProfile; set => this.RaiseAndSetIfChanged(ref deviceProfile, value); }
        /// <summary>The device settings with the chosen profile applied.</summary>
        public DeviceSettings ProfileSettings { get => profileSettings; set => this.RaiseAndSetIfChanged(ref profileSettings, value); }
        public ResultType UpgradeResultType { get => upgradeResultType; private set => this.RaiseAndSetIfChanged(ref upgradeResultType, value); }
        public string UpgradeResultMessage { get => upgradeResultMessage; private set => this.RaiseAndSetIfChanged(ref upgradeResultMessage, value); }
        public ResultType ProfileResultType { get => profileResultType; private set => this.RaiseAndSetIfChanged(ref profileResultType, value); }
        public string ProfileResultMessage { get => profileResultMessage; private set => this.RaiseAndSetIfChanged(ref profileResultMessage, value); }
        public bool ShowExpertModeOptions { get => showExpertModeOptions; set => this.RaiseAndSetIfChanged(ref showExpertModeOptions, value); }
        /// <summary>Set by the results page when the wizard starts over for the next frame.</summary>
        public bool PerformReset { get => performReset; set => this.RaiseAndSetIfChanged(ref performReset, value); }
        /// <summary>Process exit code: 0 after a completed upgrade, 31 after a failed one.</summary>
        public int ExitCode { get => exitCode; set => this.RaiseAndSetIfChanged(ref exitCode, value); }

        public void SetUpgradeResults(ResultType type, string message)
        {
            UpgradeResultType = type;
            UpgradeResultMessage = message ?? string.Empty;
        }

        public void SetProfileResults(ResultType type, string message)
        {
            ProfileResultType = type;
            ProfileResultMessage = message ?? string.Empty;
        }

        public void Dispose()
        {
            var device = CurrentDevice;
            CurrentDevice = null;
            device?.Dispose();
        }
    }
}
