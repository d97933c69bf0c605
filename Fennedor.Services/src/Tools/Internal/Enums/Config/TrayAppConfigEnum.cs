namespace Fennedor.Services.Tools.Internal.Enums.Config
{
    /// <summary>
    /// Implicit values from zero: KioskMode_Get is 0 and SaveConfig is 1.
    /// </summary>
    internal enum TrayAppConfigEnum
    {
        KioskMode_Get,
        SaveConfig,
    }
}
