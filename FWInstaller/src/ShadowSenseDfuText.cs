/*
 * Supplies the localized progress and error messages for a firmware upgrade flow through the
 * IShadowSenseTextDFU interface. The constructor subscribes to the current-culture observable, and
 * each emission rereads the message templates into private string fields through
 * LocalLocalizationHelper.GetText. The public methods read those cached fields: most return them
 * as they are, and the rest fill them with string.Format using block counters or slave and device
 * values. The fields are set only inside that callback, so the getters return text from the latest
 * emission and hold null if none has arrived. Dispose releases the subscription, and after that a
 * culture change no longer reloads the texts.
 */
using Fennedor.Helpers;
using ShadowSense.Upgrade;
using FWInstaller.Helpers;
using System;
using System.Reactive.Disposables;

namespace FWInstaller
{
  /// <summary>
  /// Every public text method is virtual, so a subclass can override a single message and inherit
  /// the rest.
  /// </summary>
  internal class ShadowSenseDfuText : IShadowSenseTextDFU, IDisposable
  {
    /// <summary>
    /// The emitted culture value is ignored, and each emission triggers a full reload. DisposeWith
    /// puts the subscription into disposables, which already exists here because field initializers
    /// run before the constructor body, even though the field is declared further down.
    /// </summary>
    public ShadowSenseDfuText()
    {
      LocalizationProviderHelper.Instance.CurrentCultureObservable.Subscribe((ci) => { PreloadDescriptions(); }).DisposeWith(disposables);
    }
    /// <summary>
    /// Each resource key is "DfuText_" followed by the field name with a leading capital. Adding a
    /// message takes a resource entry, a field in the region below, an assignment here and a
    /// getter, and a field missed here stays null.
    /// </summary>
    private void PreloadDescriptions()
    {
      // The two slave variants hold different numbers of placeholders. Variant 1 is used when
      // there is no device name and gets only the slave number as {0}. Variant 2 gets the slave
      // number as {0} and the device name as {1}.
      upgradeSlaveForDevice1 = LocalLocalizationHelper.GetText("DfuText_UpgradeSlaveForDevice1");
      upgradeSlaveForDevice2 = LocalLocalizationHelper.GetText("DfuText_UpgradeSlaveForDevice2");
      // Master variant 1 is returned without formatting, so any braces in it appear as written.
      // Variant 2 is formatted with the device name as {0}.
      upgradeMasterForDevice1 = LocalLocalizationHelper.GetText("DfuText_UpgradeMasterForDevice1");
      upgradeMasterForDevice2 = LocalLocalizationHelper.GetText("DfuText_UpgradeMasterForDevice2");
      upgradeSuccess = LocalLocalizationHelper.GetText("DfuText_UpgradeSuccess");
      upgradeNoDevices = LocalLocalizationHelper.GetText("DfuText_UpgradeNoDevices");

      sendAppDetachOperation = LocalLocalizationHelper.GetText("DfuText_SendAppDetachOperation");
      sendAppDetachFailed = LocalLocalizationHelper.GetText("DfuText_SendAppDetachFailed");
      detachWaitForNotifyRemovedOperation = LocalLocalizationHelper.GetText("DfuText_DetachWaitForNotifyRemovedOperation");
      detachWaitForNotifyRemovedTimeout = LocalLocalizationHelper.GetText("DfuText_DetachWaitForNotifyRemovedTimeout");
      detachWaitForNotifyAttachedOperation = LocalLocalizationHelper.GetText("DfuText_DetachWaitForNotifyAttachedOperation");
      detachWaitForNotifyAttachedTimeout = LocalLocalizationHelper.GetText("DfuText_DetachWaitForNotifyAttachedTimeout");

      // The erase, download and upload groups share one shape. The BlockOperation and BlockFailed
      // texts are format strings that get the current block as {0} and the total as {1}, and the
      // PreparationFailed and Complete texts are returned unformatted.
      eraseBlockOperation = LocalLocalizationHelper.GetText("DfuText_EraseBlockOperation");
      erasePreparationFailed = LocalLocalizationHelper.GetText("DfuText_ErasePreparationFailed");
      eraseBlockFailed = LocalLocalizationHelper.GetText("DfuText_EraseBlockFailed");
      eraseComplete = LocalLocalizationHelper.GetText("DfuText_EraseComplete");

      dnloadBlockOperation = LocalLocalizationHelper.GetText("DfuText_DnloadBlockOperation");
      dnloadPreparationFailed = LocalLocalizationHelper.GetText("DfuText_DnloadPreparationFailed");
      dnloadBlockFailed = LocalLocalizationHelper.GetText("DfuText_DnloadBlockFailed");
      dnloadComplete = LocalLocalizationHelper.GetText("DfuText_DnloadComplete");

      uploadBlockOperation = LocalLocalizationHelper.GetText("DfuText_UploadBlockOperation");
      uploadPreparationFailed = LocalLocalizationHelper.GetText("DfuText_UploadPreparationFailed");
      uploadBlockFailed = LocalLocalizationHelper.GetText("DfuText_UploadBlockFailed");
      uploadComplete = LocalLocalizationHelper.GetText("DfuText_UploadComplete");

      leaveDfuModeOperation = LocalLocalizationHelper.GetText("DfuText_LeaveDfuModeOperation");
      leaveDfuModeFailed = LocalLocalizationHelper.GetText("DfuText_LeaveDfuModeFailed");
      returnWaitForNotifyRemovedOperation = LocalLocalizationHelper.GetText("DfuText_ReturnWaitForNotifyRemovedOperation");
      returnWaitForNotifyRemovedTimeout = LocalLocalizationHelper.GetText("DfuText_ReturnWaitForNotifyRemovedTimeout");
      returnWaitForNotifyAttachedOperation = LocalLocalizationHelper.GetText("DfuText_ReturnWaitForNotifyAttachedOperation");
      returnWaitForNotifyAttachedTimeout = LocalLocalizationHelper.GetText("DfuText_ReturnWaitForNotifyAttachedTimeout");

      ensureIdleModeOperation = LocalLocalizationHelper.GetText("DfuText_EnsureIdleModeOperation");
      ensureIdleModeFailed = LocalLocalizationHelper.GetText("DfuText_EnsureIdleModeFailed");
      verifyUpgradeOperation = LocalLocalizationHelper.GetText("DfuText_VerifyUpgradeOperation");
      verifyUpgradeFailed = LocalLocalizationHelper.GetText("DfuText_VerifyUpgradeFailed");
      verifyFinalizeOperation = LocalLocalizationHelper.GetText("DfuText_VerifyFinalizeOperation");
      verifyFinalizeFailed = LocalLocalizationHelper.GetText("DfuText_VerifyFinalizeFailed");

      openConnectionToDeviceOperation = LocalLocalizationHelper.GetText("DfuText_OpenConnectionToDeviceOperation");
      openConnectionToDeviceFailed = LocalLocalizationHelper.GetText("DfuText_OpenConnectionToDeviceFailed");
      closeConnectionToDeviceOperation = LocalLocalizationHelper.GetText("DfuText_CloseConnectionToDeviceOperation");
      closeConnectionToDeviceFailed = LocalLocalizationHelper.GetText("DfuText_CloseConnectionToDeviceFailed");
      createMappingFromDeviceOperation = LocalLocalizationHelper.GetText("DfuText_CreateMappingFromDeviceOperation");
      createMappingFromDeviceFailed = LocalLocalizationHelper.GetText("DfuText_CreateMappingFromDeviceFailed");
      checkForDfuDeviceOperation = LocalLocalizationHelper.GetText("DfuText_CheckForDfuDeviceOperation");
      checkForDfuDeviceFailed = LocalLocalizationHelper.GetText("DfuText_CheckForDfuDeviceFailed");
      searchForAppDeviceOperation = LocalLocalizationHelper.GetText("DfuText_SearchForAppDeviceOperation");
      searchForAppDeviceFailed = LocalLocalizationHelper.GetText("DfuText_SearchForAppDeviceFailed");
      checkForAppDeviceOperation = LocalLocalizationHelper.GetText("DfuText_CheckForAppDeviceOperation");
      checkForAppDeviceFailed = LocalLocalizationHelper.GetText("DfuText_CheckForAppDeviceFailed");
      getDFUDeviceNameOperation = LocalLocalizationHelper.GetText("DfuText_GetDFUDeviceNameOperation");
      getDFUDeviceNameFailed = LocalLocalizationHelper.GetText("DfuText_GetDFUDeviceNameFailed");
      getDFUSlaveInfoOperation = LocalLocalizationHelper.GetText("DfuText_GetDFUSlaveInfoOperation");
      getDFUSlaveInfoFailed = LocalLocalizationHelper.GetText("DfuText_GetDFUSlaveInfoFailed");
      setSlavesNumOperation = LocalLocalizationHelper.GetText("DfuText_SetSlavesNumOperation");
      setSlavesNumFailed = LocalLocalizationHelper.GetText("DfuText_SetSlavesNumFailed");
      finalizeDFUUpgradeOperation = LocalLocalizationHelper.GetText("DfuText_FinalizeDFUUpgradeOperation");
      finalizeDFUUpgradeFailed = LocalLocalizationHelper.GetText("DfuText_FinalizeDFUUpgradeFailed");
      getDFUDescriptorOperation = LocalLocalizationHelper.GetText("DfuText_GetDFUDescriptorOperation");
      getDFUDescriptorFailed = LocalLocalizationHelper.GetText("DfuText_GetDFUDescriptorFailed");
      selectSlaveOperation = LocalLocalizationHelper.GetText("DfuText_SelectSlaveOperation");
      selectSlaveFailed = LocalLocalizationHelper.GetText("DfuText_SelectSlaveFailed");
      setDFUModeSlaveOperation = LocalLocalizationHelper.GetText("DfuText_SetDFUModeSlaveOperation");
      setDFUModeSlaveFailed = LocalLocalizationHelper.GetText("DfuText_SetDFUModeSlaveFailed");
      setDFUModeMasterOperation = LocalLocalizationHelper.GetText("DfuText_SetDFUModeMasterOperation");
      setDFUModeMasterFailed = LocalLocalizationHelper.GetText("DfuText_SetDFUModeMasterFailed");
      prepareEraseImageOperation = LocalLocalizationHelper.GetText("DfuText_PrepareEraseImageOperation");
      prepareEraseImageFailed = LocalLocalizationHelper.GetText("DfuText_PrepareEraseImageFailed");
      prepareDnloadImageOperation = LocalLocalizationHelper.GetText("DfuText_PrepareDnloadImageOperation");
      prepareDnloadImageFailed = LocalLocalizationHelper.GetText("DfuText_PrepareDnloadImageFailed");
      prepareUploadImageOperation = LocalLocalizationHelper.GetText("DfuText_PrepareUploadImageOperation");
      prepareUploadImageFailed = LocalLocalizationHelper.GetText("DfuText_PrepareUploadImageFailed");
      selectAlternateConfigurationOperation = LocalLocalizationHelper.GetText("DfuText_SelectAlternateConfigurationOperation");
      selectAlternateConfigurationFailed = LocalLocalizationHelper.GetText("DfuText_SelectAlternateConfigurationFailed");
      uninstallAndRescanOperation = LocalLocalizationHelper.GetText("DfuText_UninstallAndRescanOperation");
      uninstallAndRescanFailed = LocalLocalizationHelper.GetText("DfuText_UninstallAndRescanFailed");
    }

    /// <summary>
    /// A null device takes the same branch as an empty one. For example, slave 3 with device ""
    /// formats variant 1 with 3, and slave 3 with device "A1" formats variant 2 with 3 and "A1".
    /// string.Format throws ArgumentNullException if the template is still null, and
    /// FormatException if the template uses an index beyond the arguments supplied.
    /// </summary>
    public virtual string UpgradeSlaveForDevice(Int16 slave, String device)
    {
      return String.IsNullOrEmpty(device)
          ? string.Format(upgradeSlaveForDevice1, slave)
          : string.Format(upgradeSlaveForDevice2, slave, device);
    }

    /// <summary>
    /// Unlike UpgradeSlaveForDevice, the empty-device branch skips string.Format, so a null
    /// template is returned as null here instead of throwing.
    /// </summary>
    public virtual string UpgradeMasterForDevice(String device)
    {
      return String.IsNullOrEmpty(device)
          ? upgradeMasterForDevice1
          : string.Format(upgradeMasterForDevice2, device);
    }

    /// <summary>
    /// This and the other parameterless getters return the cached field. A culture change between
    /// two calls can therefore yield text in different languages.
    /// </summary>
    public virtual string UpgradeSuccess()
    {
      return upgradeSuccess;
    }

    public virtual string UpgradeNoDevices()
    {
      return upgradeNoDevices;
    }

    /// <summary>
    /// The detach texts come in two kinds: Operation texts describe a step in progress, and Failed
    /// or Timeout texts report that the step did not complete.
    /// </summary>
    public virtual string SendAppDetachOperation()
    {
      return sendAppDetachOperation;
    }

    public virtual string SendAppDetachFailed()
    {
      return sendAppDetachFailed;
    }

    public virtual string DetachWaitForNotifyRemovedOperation()
    {
      return detachWaitForNotifyRemovedOperation;
    }

    public virtual string DetachWaitForNotifyRemovedTimeout()
    {
      return detachWaitForNotifyRemovedTimeout;
    }

    public virtual string DetachWaitForNotifyAttachedOperation()
    {
      return detachWaitForNotifyAttachedOperation;
    }

    public virtual string DetachWaitForNotifyAttachedTimeout()
    {
      return detachWaitForNotifyAttachedTimeout;
    }

    /// <summary>
    /// The block position is passed to the template without checks, so 0 or a current value above
    /// total is shown as given. With a template such as "{0} of {1}", current 2 and total 10 give
    /// "2 of 10".
    /// </summary>
    public virtual string EraseBlockOperation(int current, int total)
    {
      return string.Format(eraseBlockOperation, current, total);
    }

    public virtual string ErasePreparationFailed()
    {
      return erasePreparationFailed;
    }

    /// <summary>
    /// Formatted the same way as EraseBlockOperation: current goes to {0} and total to {1}.
    /// </summary>
    public virtual string EraseBlockFailed(int current, int total)
    {
      return string.Format(eraseBlockFailed, current, total);
    }

    public virtual string EraseComplete()
    {
      return eraseComplete;
    }

    /// <summary>
    /// Follows the erase pattern. Dnload is the spelling used throughout for the download step, in
    /// the fields and in the resource keys.
    /// </summary>
    public virtual string DnloadBlockOperation(int current, int total)
    {
      return string.Format(dnloadBlockOperation, current, total);
    }

    public virtual string DnloadPreparationFailed()
    {
      return dnloadPreparationFailed;
    }

    /// <summary>
    /// Same arguments as DnloadBlockOperation, passed to the failure template.
    /// </summary>
    public virtual string DnloadBlockFailed(int current, int total)
    {
      return string.Format(dnloadBlockFailed, current, total);
    }

    public virtual string DnloadComplete()
    {
      return dnloadComplete;
    }

    /// <summary>
    /// Follows the erase and download pattern, with current as {0} and total as {1}.
    /// </summary>
    public virtual string UploadBlockOperation(int current, int total)
    {
      return string.Format(uploadBlockOperation, current, total);
    }

    public virtual string UploadPreparationFailed()
    {
      return uploadPreparationFailed;
    }

    /// <summary>
    /// Same arguments as UploadBlockOperation, passed to the failure template.
    /// </summary>
    public virtual string UploadBlockFailed(int current, int total)
    {
      return string.Format(uploadBlockFailed, current, total);
    }

    public virtual string UploadComplete()
    {
      return uploadComplete;
    }

    /// <summary>
    /// The return-phase texts mirror the detach-phase texts: an Operation text for the step, then
    /// removal and reattachment waits that each have a Timeout counterpart.
    /// </summary>
    public virtual string LeaveDfuModeOperation()
    {
      return leaveDfuModeOperation;
    }

    public virtual string LeaveDfuModeFailed()
    {
      return leaveDfuModeFailed;
    }

    public virtual string ReturnWaitForNotifyRemovedOperation()
    {
      return returnWaitForNotifyRemovedOperation;
    }

    public virtual string ReturnWaitForNotifyRemovedTimeout()
    {
      return returnWaitForNotifyRemovedTimeout;
    }

    public virtual string ReturnWaitForNotifyAttachedOperation()
    {
      return returnWaitForNotifyAttachedOperation;
    }

    public virtual string ReturnWaitForNotifyAttachedTimeout()
    {
      return returnWaitForNotifyAttachedTimeout;
    }

    /// <summary>
    /// From here to the end of the text methods, every message is a fixed Operation and Failed pair
    /// that is returned without formatting.
    /// </summary>
    public virtual string EnsureIdleModeOperation()
    {
      return ensureIdleModeOperation;
    }

    public virtual string EnsureIdleModeFailed()
    {
      return ensureIdleModeFailed;
    }

    public virtual string VerifyUpgradeOperation()
    {
      return verifyUpgradeOperation;
    }

    public virtual string VerifyUpgradeFailed()
    {
      return verifyUpgradeFailed;
    }

    public virtual string VerifyFinalizeOperation()
    {
      return verifyFinalizeOperation;
    }

    public virtual string VerifyFinalizeFailed()
    {
      return verifyFinalizeFailed;
    }

    /// <summary>
    /// Connection, mapping and search texts follow the same Operation and Failed pairing and take
    /// no arguments.
    /// </summary>
    public virtual string OpenConnectionToDeviceOperation()
    {
      return openConnectionToDeviceOperation;
    }

    public virtual string OpenConnectionToDeviceFailed()
    {
      return openConnectionToDeviceFailed;
    }

    public virtual string CloseConnectionToDeviceOperation()
    {
      return closeConnectionToDeviceOperation;
    }

    public virtual string CloseConnectionToDeviceFailed()
    {
      return closeConnectionToDeviceFailed;
    }

    public virtual string CreateMappingFromDeviceOperation()
    {
      return createMappingFromDeviceOperation;
    }

    public virtual string CreateMappingFromDeviceFailed()
    {
      return createMappingFromDeviceFailed;
    }

    public virtual string CheckForDfuDeviceOperation()
    {
      return checkForDfuDeviceOperation;
    }

    public virtual string CheckForDfuDeviceFailed()
    {
      return checkForDfuDeviceFailed;
    }

    public virtual string SearchForAppDeviceOperation()
    {
      return searchForAppDeviceOperation;
    }

    public virtual string SearchForAppDeviceFailed()
    {
      return searchForAppDeviceFailed;
    }

    public virtual string CheckForAppDeviceOperation()
    {
      return checkForAppDeviceOperation;
    }

    public virtual string CheckForAppDeviceFailed()
    {
      return checkForAppDeviceFailed;
    }

    public virtual string GetDFUDeviceNameOperation()
    {
      return getDFUDeviceNameOperation;
    }

    public virtual string GetDFUDeviceNameFailed()
    {
      return getDFUDeviceNameFailed;
    }

    public virtual string GetDFUSlaveInfoOperation()
    {
      return getDFUSlaveInfoOperation;
    }

    public virtual string GetDFUSlaveInfoFailed()
    {
      return getDFUSlaveInfoFailed;
    }

    public virtual string SetSlavesNumOperation()
    {
      return setSlavesNumOperation;
    }

    public virtual string SetSlavesNumFailed()
    {
      return setSlavesNumFailed;
    }

    public virtual string FinalizeDFUUpgradeOperation()
    {
      return finalizeDFUUpgradeOperation;
    }

    public virtual string FinalizeDFUUpgradeFailed()
    {
      return finalizeDFUUpgradeFailed;
    }

    public virtual string GetDFUDescriptorOperation()
    {
      return getDFUDescriptorOperation;
    }

    public virtual string GetDFUDescriptorFailed()
    {
      return getDFUDescriptorFailed;
    }

    /// <summary>
    /// The slave and master texts take no slave number or device name. Only UpgradeSlaveForDevice
    /// and UpgradeMasterForDevice embed those values.
    /// </summary>
    public virtual string SelectSlaveOperation()
    {
      return selectSlaveOperation;
    }

    public virtual string SelectSlaveFailed()
    {
      return selectSlaveFailed;
    }

    public virtual string SetDFUModeSlaveOperation()
    {
      return setDFUModeSlaveOperation;
    }

    public virtual string SetDFUModeSlaveFailed()
    {
      return setDFUModeSlaveFailed;
    }

    public virtual string SetDFUModeMasterOperation()
    {
      return setDFUModeMasterOperation;
    }

    public virtual string SetDFUModeMasterFailed()
    {
      return setDFUModeMasterFailed;
    }

    /// <summary>
    /// The Prepare texts are returned as they are. Their Operation and Failed fields are loaded as
    /// separate keys from the block-level Preparation texts above.
    /// </summary>
    public virtual string PrepareEraseImageOperation()
    {
      return prepareEraseImageOperation;
    }

    public virtual string PrepareEraseImageFailed()
    {
      return prepareEraseImageFailed;
    }

    public virtual string PrepareDnloadImageOperation()
    {
      return prepareDnloadImageOperation;
    }

    public virtual string PrepareDnloadImageFailed()
    {
      return prepareDnloadImageFailed;
    }

    public virtual string PrepareUploadImageOperation()
    {
      return prepareUploadImageOperation;
    }

    public virtual string PrepareUploadImageFailed()
    {
      return prepareUploadImageFailed;
    }

    public virtual string SelectAlternateConfigurationOperation()
    {
      return selectAlternateConfigurationOperation;
    }

    public virtual string SelectAlternateConfigurationFailed()
    {
      return selectAlternateConfigurationFailed;
    }

    public virtual string UninstallAndRescanOperation()
    {
      return uninstallAndRescanOperation;
    }

    public virtual string UninstallAndRescanFailed()
    {
      return uninstallAndRescanFailed;
    }

    /// <summary>
    /// Makes Dispose idempotent: a second call, or the finalizer after an explicit Dispose, finds
    /// the flag set and does nothing.
    /// </summary>
    private bool disposed = false;

    /// <summary>
    /// Standard dispose pattern. When disposing is false, the call comes from the finalizer, where
    /// other managed objects may already be finalized, so disposables is left alone and only the
    /// flag is set.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          disposables.Dispose();
        }
        disposed = true;
      }
    }

    /// <summary>
    /// Runs only if Dispose was never called, because Dispose suppresses finalization.
    /// </summary>
    ~ShadowSenseDfuText()
    {
      Dispose(false);
    }

    /// <summary>
    /// Owns the culture subscription. Disposing it stops PreloadDescriptions from running on later
    /// culture changes, and the cached texts keep their last values.
    /// </summary>
    private CompositeDisposable disposables = new CompositeDisposable();
    /// <summary>
    /// GC.SuppressFinalize comes after the cleanup, so the finalizer is only cancelled once cleanup
    /// has already run.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #region Description text
    /// <summary>
    /// Message templates cached by PreloadDescriptions. They are overwritten together on each
    /// culture emission, and only the texts with placeholders are passed through string.Format by
    /// the getters.
    /// </summary>
    private string upgradeSlaveForDevice1, upgradeSlaveForDevice2,
      upgradeMasterForDevice1, upgradeMasterForDevice2,
      upgradeSuccess, upgradeNoDevices,

      sendAppDetachOperation, sendAppDetachFailed,
      detachWaitForNotifyRemovedOperation, detachWaitForNotifyRemovedTimeout,
      detachWaitForNotifyAttachedOperation, detachWaitForNotifyAttachedTimeout,

      eraseBlockOperation, erasePreparationFailed, eraseBlockFailed, eraseComplete,

      dnloadBlockOperation, dnloadPreparationFailed, dnloadBlockFailed, dnloadComplete,

      uploadBlockOperation, uploadPreparationFailed, uploadBlockFailed, uploadComplete,

      leaveDfuModeOperation, leaveDfuModeFailed,
      returnWaitForNotifyRemovedOperation, returnWaitForNotifyRemovedTimeout,
      returnWaitForNotifyAttachedOperation, returnWaitForNotifyAttachedTimeout,

      ensureIdleModeOperation, ensureIdleModeFailed,
      verifyUpgradeOperation, verifyUpgradeFailed,
      verifyFinalizeOperation, verifyFinalizeFailed,

      openConnectionToDeviceOperation, openConnectionToDeviceFailed,
      closeConnectionToDeviceOperation, closeConnectionToDeviceFailed,
      createMappingFromDeviceOperation, createMappingFromDeviceFailed,
      checkForDfuDeviceOperation, checkForDfuDeviceFailed,
      searchForAppDeviceOperation, searchForAppDeviceFailed,
      checkForAppDeviceOperation, checkForAppDeviceFailed,
      getDFUDeviceNameOperation, getDFUDeviceNameFailed,
      getDFUSlaveInfoOperation, getDFUSlaveInfoFailed,
      setSlavesNumOperation, setSlavesNumFailed,
      finalizeDFUUpgradeOperation, finalizeDFUUpgradeFailed,
      getDFUDescriptorOperation, getDFUDescriptorFailed,
      selectSlaveOperation, selectSlaveFailed,
      setDFUModeSlaveOperation, setDFUModeSlaveFailed,
      setDFUModeMasterOperation, setDFUModeMasterFailed,
      prepareEraseImageOperation, prepareEraseImageFailed,
      prepareDnloadImageOperation, prepareDnloadImageFailed,
      prepareUploadImageOperation, prepareUploadImageFailed,
      selectAlternateConfigurationOperation, selectAlternateConfigurationFailed,
      uninstallAndRescanOperation, uninstallAndRescanFailed;
    #endregion
  }
}
