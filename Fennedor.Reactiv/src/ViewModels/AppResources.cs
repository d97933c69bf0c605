namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Texts of the display layout slots; the display settings pass the member names as keys to
    /// LocalizationProviderHelper, these values are the English ones.
    /// </summary>
    public static class AppResources
    {
        public static string Primary_Heading => "Primary";
        public static string Primary_Text => "Main monitor";
        public static string Cast1_Heading => "Cast #1";
        public static string CastLeft_Text => "Monitor to the left";
        public static string CastTopLeft_Text => "Monitor to the top left";
        public static string CastTop_Text => "Monitor above";
        public static string CastTopRight_Text => "Monitor to the top right";
        public static string CastRight_Text => "Monitor to the right";
    }
}
