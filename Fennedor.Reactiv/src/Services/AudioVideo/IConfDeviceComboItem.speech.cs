namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The camera of a combo, as the PITCH start reads it (SpeechMenuViewModel stores its
    /// moniker with the speech).
    /// </summary>
    public partial interface IConfDeviceComboItem
    {
        Fennedor.Reactiv.Services.VideoDevice Video { get; }
    }
}
