// Stand-in part (added for the firmware installer, 021): the icon names the installer's wizard
// pages use.
namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        None = 0,
        FileDocument,
        IdCard,
        ListStatus,
        Panorama,
        USBPlugOutline,
    }
}
