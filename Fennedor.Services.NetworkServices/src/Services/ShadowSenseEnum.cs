namespace Fennedor.Services.NetworkServices.Services
{
    /// <summary>
    /// Whether text from the phone can be typed into the touch frame: a bar is found with firmware
    /// at least NetworkSettings.MinimumSupportedFirmware (Available), with older firmware
    /// (OutOfDate), or none is found (NotAvailable).
    /// </summary>
    internal enum ShadowSenseEnum
    {
        Available,
        NotAvailable,
        OutOfDate,
    }
}
