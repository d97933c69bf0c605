using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// One web app tile of the launcher (from the huddle settings' web app list): its image and link,
    /// which the tile passes to the launcher's BrowserCommand.
    /// </summary>
    public class WebAppViewModel : ReactiveObject
    {
        public WebAppViewModel(string thumbnailImage, string webLink)
        {
            this.ThumbnailImage = thumbnailImage;
            this.WebLink = webLink;
        }

        public string ThumbnailImage { get; }

        public string WebLink { get; }
    }
}
