/*
 * Codes for upgrade operations, numbered explicitly from None at 0 to SearchForAppDevice at 56,
 * with no gaps. None is 0, so an unset request reads as None. Because every value is written out,
 * reordering the members leaves their numbers unchanged, and a new code would take 57.
 */
namespace ShadowSense.Upgrade
{
    public enum UpgradeRequest
    {
        None = 0,
        Open = 1,
        Close = 2,
        SelectCurrentConfiguration = 3,
        GetStringDescriptor = 4,
        GetDeviceDescriptor = 5,
        GetNumberOfConfigurations = 6,
        GetConfigurationDescriptor = 7,
        GetNumberOfInterfaces = 8,
        GetNumberOfAlternates = 9,
        GetInterfaceDescriptor = 10,
        GetNumberOfEndPoints = 11,
        GetEndPointDescriptor = 12,
        GetNumberOfDescriptors = 13,
        GetDescriptor = 14,
        SetMaxNumInterruptInputBuffer  = 15,
        GetMaxNumInterruptInputBuffer  = 16,
        SetSuspendModeBehaviour = 17,
        ControlPipeRequest = 18,
        /// <summary>
        /// Detach through Abort run from 19 to 25 in a single block.
        /// </summary>
        Detach = 19,
        Dnload = 20,
        Upload = 21,
        GetStatus = 22,
        ClrStatus = 23,
        GetState = 24,
        Abort = 25,
        EndPointControl = 26,
        Reboot = 27,
        Read = 28,
        Write = 29,
        GetDFUDescriptor = 30,
        SetDFUModeMaster = 31,
        SetDFUModeSlave = 32,
        FinalizeDFUUpgrade = 33,
        SelectSlave = 34,
        SetSlavesNum = 35,
        MassErase = 36,
        Erase = 37,
        SetAddressPointer = 38,
        ReadUnprotect = 39,
        LeaveDFUMode = 40,
        WaitForDfuState = 41,
        DnloadAndGetStatus = 42,
        UploadAndGetStatus = 43,
        SendDFUCommand = 44,
        GetDFUDeviceName = 45,
        GetDFUSlaveInfo = 46,
        CreateMappingFromDevice = 47,
        EnsureIdleMode = 48,
        /// <summary>
        /// The four wait codes, 49 to 52, come in removed and attached pairs, first for Detach and
        /// then for Return.
        /// </summary>
        DetachWaitForNotifyRemoved = 49,
        DetachWaitForNotifyAttached = 50,
        ReturnWaitForNotifyRemoved = 51,
        ReturnWaitForNotifyAttached = 52,
        /// <summary>
        /// VerifyUpgrade and the three device check and search codes close the sequence at 53 to
        /// 56.
        /// </summary>
        VerifyUpgrade = 53,
        CheckForDfuDevice = 54,
        CheckForAppDevice = 55,
        SearchForAppDevice = 56,
    }
}
