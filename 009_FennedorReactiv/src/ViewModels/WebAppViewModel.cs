using System.Reactive;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// One web app tile of the launcher (from the huddle settings' web app list): its image and link;
    /// OpenCommand opens the link in the shell's browser (the Browser state).
    /// </summary>
    public class WebAppViewModel : ReactiveObject
    {
        public WebAppViewModel(string thumbnailImage, string webLink)
        {
            this.ThumbnailImage = thumbnailImage;
            this.WebLink = webLink;
            this.OpenCommand = ReactiveCommand.CreateFromObservable(() => Locator.Current.GetService<IShellCommon>().BrowserCommand.Execute(this.WebLink));
        }

        public string ThumbnailImage { get; }

        public string WebLink { get; }

        public ReactiveCommand<Unit, Unit> OpenCommand { get; }
    }
}
