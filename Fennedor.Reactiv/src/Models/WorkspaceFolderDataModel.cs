namespace Fennedor.Reactiv.Models
{
    /// <summary>
    /// The folder data of a workspace or background folder (the .fo file in its cache, JSON):
    /// how its background is shown and where its branding image sits. Defaults match a
    /// background's own (MediaItemViewModel: brightness 1, no blur).
    /// </summary>
    public class WorkspaceFolderDataModel
    {
        public double BackgroundBrightness { get; set; } = 1.0;

        public double BackgroundBlur { get; set; }

        public string BrandingImagePath { get; set; }

        public double BrandingImagePosX { get; set; }

        public double BrandingImagePosY { get; set; }

        public double BrandingImageWidth { get; set; }

        public double BrandingImageHeight { get; set; }
    }
}
