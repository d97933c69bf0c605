/*
 * Holds the ConfCam branding options for JSON serialization: where the branding image and title
 * sit, the image's opacity, its path, and two title lines. Each setter raises a change
 * notification only when the new value differs from the stored one, so bound views update on real
 * edits.
 */
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// With the default opt-out member serialization, public properties such as these are written
    /// and read by name.
    /// </summary>
    [JsonObject]
    public class ConfCamBranding : ReactiveObject
    {
        public ConfCamBrandingPosition BrandingImagePosition
        {
            get => brandingImagePosition;
            set => this.RaiseAndSetIfChanged(ref brandingImagePosition, value);
        }
        public ConfCamBrandingPosition BrandingTitlePosition
        {
            get => brandingTitlePosition;
            set => this.RaiseAndSetIfChanged(ref brandingTitlePosition, value);
        }
        public double BrandingImageOpacity
        {
            get => brandingImageOpacity;
            set => this.RaiseAndSetIfChanged(ref brandingImageOpacity, value);
        }

        public string BrandingImagePath
        {
            get => brandingImagePath;
            set => this.RaiseAndSetIfChanged(ref brandingImagePath, value);
        }

        public string BrandingImageTitle1
        {
            get => brandingImageTitle1;
            set => this.RaiseAndSetIfChanged(ref brandingImageTitle1, value);
        }

        public string BrandingImageTitle2
        {
            get => brandingImageTitle2;
            set => this.RaiseAndSetIfChanged(ref brandingImageTitle2, value);
        }

        /// <summary>
        /// Both positions default to BottomLeft and opacity to 0.7, while the path and title
        /// strings start as null.
        /// </summary>
        private ConfCamBrandingPosition brandingImagePosition = ConfCamBrandingPosition.BottomLeft;
        private ConfCamBrandingPosition brandingTitlePosition = ConfCamBrandingPosition.BottomLeft;
        private double brandingImageOpacity = 0.7;
        private string brandingImagePath;
        private string brandingImageTitle1;
        private string brandingImageTitle2;
    }
}
