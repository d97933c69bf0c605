using System.Reactive;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// One web app tile of the launcher (from the huddle settings' web app list): its image and link;
    /// OpenCommand opens the link the way the launcher menu's browser shortcuts do.
    /// </summary>
    public class WebAppViewModel : ReactiveObject
    {
        public WebAppViewModel(string thumbnailImage, string webLink)
        {
            this.ThumbnailImage = thumbnailImage;
            this.WebLink = webLink;
            this.OpenCommand = ReactiveCommand.CreateFromTask(() => Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(this.WebLink, null, false));
        }

        public string ThumbnailImage { get; }

        public string WebLink { get; }

        public ReactiveCommand<Unit, Unit> OpenCommand { get; }
    }
}
