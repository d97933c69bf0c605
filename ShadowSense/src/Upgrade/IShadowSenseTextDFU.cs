/*
 * Supplies every user-visible text of the firmware upgrade, one method per message, so the wording
 * can change without touching the upgrade logic. ShadowSenseDeviceDFU asks for a text each time it
 * needs one: "...Operation" texts become the step activity of progress events, "...Failed" and
 * "...Timeout" texts become the message of the error event, and the device-level texts name the
 * master or slave being written. ShadowSenseTextDFU gives the English defaults, with every method
 * virtual so a derived class can override only some texts.
 */
using System;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// Texts the firmware upgrade shows for each step: the activity ("...Operation"), a failure
    /// ("...Failed") or a wait that ran out ("...Timeout"). Programs pass their translated texts.
    /// </summary>
    public interface IShadowSenseTextDFU
    {
        /// <summary>
        /// Shown as device activity while a slave is written; slave is its 0-based id from the
        /// upgrade plan and device the frame's device name.
        /// </summary>
        string UpgradeSlaveForDevice(Int16 slave, String device);
        string UpgradeMasterForDevice(String device);
        /// <summary>
        /// Shown as both device and step activity once the last image is written, and again when
        /// the frame has come back.
        /// </summary>
        string UpgradeSuccess();
        string UpgradeNoDevices();
        /// <summary>
        /// Its failed text is reported both when no open device exists for the path and when the
        /// detach request itself fails.
        /// </summary>
        string SendAppDetachOperation();
        string SendAppDetachFailed();
        /// <summary>
        /// The timeout texts follow waits of 15 seconds for the frame to leave or reappear on the
        /// bus.
        /// </summary>
        string DetachWaitForNotifyRemovedOperation();
        string DetachWaitForNotifyRemovedTimeout();
        /// <summary>
        /// This timeout is reported only after a driver uninstall and rescan has also found no DFU
        /// device.
        /// </summary>
        string DetachWaitForNotifyAttachedOperation();
        string DetachWaitForNotifyAttachedTimeout();
        /// <summary>
        /// current is 1-based and total is the number of sectors the image covers, so the last
        /// erase of twelve reads as block 12 of 12.
        /// </summary>
        string EraseBlockOperation(int current, int total);
        string ErasePreparationFailed();
        string EraseBlockFailed(int current, int total);
        string EraseComplete();
        /// <summary>
        /// Download blocks are counted across all elements of one image, so current runs from 1 to
        /// total even when an image has several elements.
        /// </summary>
        string DnloadBlockOperation(int current, int total);
        /// <summary>
        /// Reported when moving the address pointer to an element's start fails before its
        /// download.
        /// </summary>
        string DnloadPreparationFailed();
        string DnloadBlockFailed(int current, int total);
        string DnloadComplete();
        string UploadBlockOperation(int current, int total);
        /// <summary>
        /// Reported when moving the address pointer fails before an element is read back for
        /// verification.
        /// </summary>
        string UploadPreparationFailed();
        string UploadBlockFailed(int current, int total);
        string UploadComplete();
        /// <summary>
        /// Shown after the last image while the master is selected again and the device is told to
        /// leave DFU mode.
        /// </summary>
        string LeaveDfuModeOperation();
        string LeaveDfuModeFailed();
        string ReturnWaitForNotifyRemovedOperation();
        string ReturnWaitForNotifyRemovedTimeout();
        /// <summary>
        /// Its timeout text is reported when the frame, after leaving DFU mode, does not come back
        /// as an HID device in time.
        /// </summary>
        string ReturnWaitForNotifyAttachedOperation();
        string ReturnWaitForNotifyAttachedTimeout();
        string EnsureIdleModeOperation();
        /// <summary>
        /// The error event that carries this text names whichever request the idle check reported
        /// as failed.
        /// </summary>
        string EnsureIdleModeFailed();
        /// <summary>
        /// Shown for every block read back; unlike erase and download it carries no block numbers.
        /// </summary>
        string VerifyUpgradeOperation();
        /// <summary>
        /// Reported when a block read back differs from the image bytes.
        /// </summary>
        string VerifyUpgradeFailed();
        string VerifyFinalizeOperation();
        string VerifyFinalizeFailed();
        /// <summary>
        /// Its failed text is used both while gathering upgrade information and when the upgrade
        /// itself opens the device.
        /// </summary>
        string OpenConnectionToDeviceOperation();
        string OpenConnectionToDeviceFailed();
        string CloseConnectionToDeviceOperation();
        string CloseConnectionToDeviceFailed();
        string CreateMappingFromDeviceOperation();
        string CreateMappingFromDeviceFailed();
        string CheckForDfuDeviceOperation();
        /// <summary>
        /// Reported when the frame's name differs from the file's target name and mismatches are
        /// not allowed.
        /// </summary>
        string CheckForDfuDeviceFailed();
        string SearchForAppDeviceOperation();
        string SearchForAppDeviceFailed();
        string CheckForAppDeviceOperation();
        /// <summary>
        /// Reported when no device information at all is found for the given path.
        /// </summary>
        string CheckForAppDeviceFailed();
        string GetDFUDeviceNameOperation();
        string GetDFUDeviceNameFailed();
        string GetDFUSlaveInfoOperation();
        /// <summary>
        /// Also reported when the slave count for a frame in normal mode cannot be taken from media
        /// configuration.
        /// </summary>
        string GetDFUSlaveInfoFailed();
        string SetSlavesNumOperation();
        string SetSlavesNumFailed();
        string FinalizeDFUUpgradeOperation();
        string FinalizeDFUUpgradeFailed();
        string GetDFUDescriptorOperation();
        string GetDFUDescriptorFailed();
        string SelectSlaveOperation();
        /// <summary>
        /// Covers selecting the master as well as any slave before its image is written.
        /// </summary>
        string SelectSlaveFailed();
        string SetDFUModeSlaveOperation();
        string SetDFUModeSlaveFailed();
        string SetDFUModeMasterOperation();
        string SetDFUModeMasterFailed();
        string PrepareEraseImageOperation();
        string PrepareEraseImageFailed();
        string PrepareDnloadImageOperation();
        /// <summary>
        /// Also the message when no upgrade file is open or the open file has no master image.
        /// </summary>
        string PrepareDnloadImageFailed();
        string PrepareUploadImageOperation();
        string PrepareUploadImageFailed();
        string SelectAlternateConfigurationOperation();
        string SelectAlternateConfigurationFailed();
        string UninstallAndRescanOperation();
        string UninstallAndRescanFailed();
    }

    /// <summary>
    /// Plain English texts, used when no IShadowSenseTextDFU is set.
    /// </summary>
    public class ShadowSenseTextDFU : IShadowSenseTextDFU
    {
        /// <summary>
        /// The slave is printed as its number, so slave 2 of frame X reads "Upgrade slave for
        /// device 2 X".
        /// </summary>
        public virtual string UpgradeSlaveForDevice(Int16 slave, String device) { return string.Format("Upgrade slave for device {0} {1}", slave, device); }
        public virtual string UpgradeMasterForDevice(String device) { return string.Format("Upgrade master for device {0}", device); }
        public virtual string UpgradeSuccess() { return "Upgrade success"; }
        public virtual string UpgradeNoDevices() { return "Upgrade no devices"; }
        public virtual string SendAppDetachOperation() { return "Send app detach"; }
        public virtual string SendAppDetachFailed() { return "Send app detach failed"; }
        /// <summary>
        /// Detach and return waits have separate texts, so a timeout shows whether it happened on
        /// the way into DFU mode or back out.
        /// </summary>
        public virtual string DetachWaitForNotifyRemovedOperation() { return "Detach wait for notify removed"; }
        public virtual string DetachWaitForNotifyRemovedTimeout() { return "Detach wait for notify removed timed out"; }
        public virtual string DetachWaitForNotifyAttachedOperation() { return "Detach wait for notify attached"; }
        public virtual string DetachWaitForNotifyAttachedTimeout() { return "Detach wait for notify attached timed out"; }
        /// <summary>
        /// With current 3 and total 10 this reads "Erase block 3 of 10"; download and upload use
        /// the same pattern.
        /// </summary>
        public virtual string EraseBlockOperation(int current, int total) { return string.Format("Erase block {0} of {1}", current, total); }
        public virtual string ErasePreparationFailed() { return "Erase preparation failed"; }
        public virtual string EraseBlockFailed(int current, int total) { return string.Format("Erase block {0} of {1} failed", current, total); }
        public virtual string EraseComplete() { return "Erase complete"; }
        public virtual string DnloadBlockOperation(int current, int total) { return string.Format("Dnload block {0} of {1}", current, total); }
        public virtual string DnloadPreparationFailed() { return "Dnload preparation failed"; }
        public virtual string DnloadBlockFailed(int current, int total) { return string.Format("Dnload block {0} of {1} failed", current, total); }
        public virtual string DnloadComplete() { return "Dnload complete"; }
        public virtual string UploadBlockOperation(int current, int total) { return string.Format("Upload block {0} of {1}", current, total); }
        public virtual string UploadPreparationFailed() { return "Upload preparation failed"; }
        public virtual string UploadBlockFailed(int current, int total) { return string.Format("Upload block {0} of {1} failed", current, total); }
        public virtual string UploadComplete() { return "Upload complete"; }
        public virtual string LeaveDfuModeOperation() { return "Leave dfu mode"; }
        public virtual string LeaveDfuModeFailed() { return "Leave dfu mode failed"; }
        public virtual string ReturnWaitForNotifyRemovedOperation() { return "Return wait for notify removed"; }
        public virtual string ReturnWaitForNotifyRemovedTimeout() { return "Return wait for notify removed timed out"; }
        public virtual string ReturnWaitForNotifyAttachedOperation() { return "Return wait for notify attached"; }
        public virtual string ReturnWaitForNotifyAttachedTimeout() { return "Return wait for notify attached timed out"; }
        public virtual string EnsureIdleModeOperation() { return "Ensure idle mode"; }
        public virtual string EnsureIdleModeFailed() { return "Ensure idle mode failed"; }
        public virtual string VerifyUpgradeOperation() { return "Verify upgrade"; }
        public virtual string VerifyUpgradeFailed() { return "Verify upgrade failed"; }
        public virtual string VerifyFinalizeOperation() { return "Verify finalize"; }
        public virtual string VerifyFinalizeFailed() { return "Verify finalize failed"; }
        public virtual string OpenConnectionToDeviceOperation() { return "Open connection to device"; }
        public virtual string OpenConnectionToDeviceFailed() { return "Open connection to device failed"; }
        public virtual string CloseConnectionToDeviceOperation() { return "Close connection to device"; }
        public virtual string CloseConnectionToDeviceFailed() { return "Close connection to device failed"; }
        public virtual string CreateMappingFromDeviceOperation() { return "Create mapping from device"; }
        public virtual string CreateMappingFromDeviceFailed() { return "Create mapping from device failed"; }
        public virtual string CheckForDfuDeviceOperation() { return "Check for dfu device"; }
        public virtual string CheckForDfuDeviceFailed() { return "Check for dfu device failed"; }
        public virtual string SearchForAppDeviceOperation() { return "Search for app device"; }
        public virtual string SearchForAppDeviceFailed() { return "Search for app device failed"; }
        public virtual string CheckForAppDeviceOperation() { return "Check for app device"; }
        public virtual string CheckForAppDeviceFailed() { return "Check for app device failed"; }
        public virtual string GetDFUDeviceNameOperation() { return "Get dfu device name"; }
        public virtual string GetDFUDeviceNameFailed() { return "Get dfu device name failed"; }
        public virtual string GetDFUSlaveInfoOperation() { return "Get dfu slave info"; }
        public virtual string GetDFUSlaveInfoFailed() { return "Get dfu slave info failed"; }
        public virtual string SetSlavesNumOperation() { return "Set slaves num"; }
        public virtual string SetSlavesNumFailed() { return "Set slaves num failed"; }
        public virtual string FinalizeDFUUpgradeOperation() { return "Finalize dfu upgrade"; }
        public virtual string FinalizeDFUUpgradeFailed() { return "Finalize dfu upgrade failed"; }
        public virtual string GetDFUDescriptorOperation() { return "Get dfu descriptor"; }
        public virtual string GetDFUDescriptorFailed() { return "Get dfu descriptor failed"; }
        public virtual string SelectSlaveOperation() { return "Select slave"; }
        public virtual string SelectSlaveFailed() { return "Select slave failed"; }
        public virtual string SetDFUModeSlaveOperation() { return "Set dfu mode slave"; }
        public virtual string SetDFUModeSlaveFailed() { return "Set dfu mode slave failed"; }
        public virtual string SetDFUModeMasterOperation() { return "Set dfu mode master"; }
        public virtual string SetDFUModeMasterFailed() { return "Set dfu mode master failed"; }
        public virtual string PrepareEraseImageOperation() { return "Prepare erase image"; }
        public virtual string PrepareEraseImageFailed() { return "Prepare erase image failed"; }
        /// <summary>
        /// Defaults keep "dnload" and "dfu" spelled as in the method names rather than as ordinary
        /// words.
        /// </summary>
        public virtual string PrepareDnloadImageOperation() { return "Prepare dnload image"; }
        public virtual string PrepareDnloadImageFailed() { return "Prepare dnload image failed"; }
        public virtual string PrepareUploadImageOperation() { return "Prepare upload image"; }
        public virtual string PrepareUploadImageFailed() { return "Prepare upload image failed"; }
        public virtual string SelectAlternateConfigurationOperation() { return "Select alternate configuration"; }
        public virtual string SelectAlternateConfigurationFailed() { return "Select alternate configuration failed"; }
        public virtual string UninstallAndRescanOperation() { return "Uninstall and rescan"; }
        public virtual string UninstallAndRescanFailed() { return "Uninstall and rescan failed"; }
    }
}
