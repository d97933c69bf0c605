using System;
using System.Collections.Generic;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// How the firmware in the upgrade file compares with the firmware on a device.
    /// </summary>
    public enum UpgradeStatus
    {
        Unknown,
        Upgrade,
        Reinstall,
        Downgrade,
    }

    /// <summary>
    /// One device of an upgrade: the master (SlaveId -1) or a slave (SlaveId 0..).
    /// </summary>
    public class UpgradeDeviceInfo
    {
        public short SlaveId { get; set; }
        public string DeviceName { get; set; }
        public ShadowSenseVersion CurrentVersion { get; set; } = new ShadowSenseVersion();
        public ShadowSenseVersion TargetVersion { get; set; } = new ShadowSenseVersion();
        public UpgradeStatus UpgradeStatus { get; set; }
        public bool IsMaster => SlaveId < 0;
    }

    /// <summary>
    /// What an upgrade will do: the frame it starts from, its devices and the user's choices.
    /// </summary>
    public class UpgradeInfo
    {
        public string DevicePath { get; set; }
        public string DeviceName { get; set; }
        public bool MasterInDfuMode { get; set; }
        public int NumberOfSlaves { get; set; }
        public List<UpgradeDeviceInfo> Devices { get; set; }
        /// <summary>Upgrade even when the file's target is not the device's name.</summary>
        public bool AllowMismatch { get; set; }
        /// <summary>Upgrade even when slaves do not answer.</summary>
        public bool AllowNoCommunication { get; set; }
    }

    public class OpenUpgradeFileAsyncResult
    {
        public OpenUpgradeFileAsyncResult(string errorMessage)
        {
            ErrorMessage = errorMessage;
            TargetName = string.Empty;
            TargetVersion = new ShadowSenseVersion();
        }

        public OpenUpgradeFileAsyncResult(string targetName, ShadowSenseVersion targetVersion)
        {
            TargetName = targetName;
            TargetVersion = targetVersion;
        }

        public bool Successful => ErrorMessage == null;
        public bool Failed => !Successful;
        public string ErrorMessage { get; private set; }
        public string TargetName { get; private set; }
        public ShadowSenseVersion TargetVersion { get; private set; }
    }

    public class GetUpgradeInfoAsyncResult
    {
        public GetUpgradeInfoAsyncResult(UpgradeInfo upgradeInfo)
        {
            UpgradeInfo = upgradeInfo;
        }

        public GetUpgradeInfoAsyncResult(DeviceError error, UpgradeRequest failedRequest, string errorMessage)
        {
            Error = error;
            FailedRequest = failedRequest;
            ErrorMessage = errorMessage;
        }

        public bool Successful => UpgradeInfo != null;
        public bool Failed => !Successful;
        public UpgradeInfo UpgradeInfo { get; private set; }
        public DeviceError Error { get; private set; } = DeviceError.NoError;
        public UpgradeRequest FailedRequest { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    /// <summary>
    /// Number of slaves (sensor bars) the media configuration gives for a device name.
    /// </summary>
    public class GetNumberOfSlavesFromMediaAsyncResult
    {
        public GetNumberOfSlavesFromMediaAsyncResult()
        {
            Successful = false;
        }

        public GetNumberOfSlavesFromMediaAsyncResult(int numberOfSlaves)
        {
            Successful = true;
            NumberOfSlaves = numberOfSlaves;
        }

        public bool Successful { get; private set; }
        public int NumberOfSlaves { get; private set; }
    }

    public class UpgradeProgressEventArgs : EventArgs
    {
        public double BatchPercentage { get; set; }
        public double DevicePercentage { get; set; }
        public string DeviceActivity { get; set; }
        public double StepPercentage { get; set; }
        public string StepActivity { get; set; }
    }

    public class UpgradeErrorEventArgs : EventArgs
    {
        public UpgradeErrorEventArgs(short slaveId, string devicePath, DeviceError error, UpgradeRequest failedRequest, string deviceErrorMessage)
        {
            SlaveId = slaveId;
            DevicePath = devicePath;
            Error = error;
            FailedRequest = failedRequest;
            DeviceErrorMessage = deviceErrorMessage;
        }

        /// <summary>-1 for the master, 0.. for a slave.</summary>
        public short SlaveId { get; private set; }
        /// <summary>Path of the device as it is after the failure.</summary>
        public string DevicePath { get; private set; }
        public DeviceError Error { get; private set; }
        public UpgradeRequest FailedRequest { get; private set; }
        public string DeviceErrorMessage { get; private set; }
    }

    public class UpgradeCompleteEventArgs : EventArgs
    {
        public UpgradeCompleteEventArgs(string devicePath)
        {
            DevicePath = devicePath;
        }

        /// <summary>Path of the frame, back in normal mode.</summary>
        public string DevicePath { get; private set; }
    }
}
