using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Xml.Serialization;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A web page on the canvas. The library keeps a link as an Internet shortcut file
    /// ([InternetShortcut] URL=...), which LoadUrl reads into Address; the view (SimpleWebControl)
    /// shows Address in the browser and runs the navigation commands. Written from its callers.
    /// </summary>
    public class WebViewModel : MediaItemViewModel, IWebViewModel
    {
        private string address;
        private bool isYoutubeEmbed;
        private bool hasPermanentThumb;
        private bool isBrowserInitialized;
        private bool isMouseMode;
        private bool isMuted;
        private bool leftGestureActive;
        private bool rightGestureActive;
        private PackIconKind volumeIcon = PackIconKind.VolumeHigh;

        public WebViewModel()
        {
            IsBrowser = true;
            ZoomSliderValue = 1.0;
            GoBackCommand = ReactiveCommand.Create(() => { });
            GoForwardCommand = ReactiveCommand.Create(() => { });
            RefreshCommand = ReactiveCommand.Create(() => { });
            ToggleVolume = ReactiveCommand.Create(() => { });
            LoadUrl = ReactiveCommand.CreateFromTask<string>(LoadUrlFromFileAsync);
        }

        /// <summary>The page shown.</summary>
        [JsonProperty]
        public string Address { get => address; set => this.RaiseAndSetIfChanged(ref address, value); }

        public bool IsYoutubeEmbed { get => isYoutubeEmbed; set => this.RaiseAndSetIfChanged(ref isYoutubeEmbed, value); }

        /// <summary>The link's thumbnail is a snapshot kept in the cache (not refreshed from the page).</summary>
        public bool HasPermanentThumb { get => hasPermanentThumb; set => this.RaiseAndSetIfChanged(ref hasPermanentThumb, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsBrowserInitialized { get => isBrowserInitialized; set => this.RaiseAndSetIfChanged(ref isBrowserInitialized, value); }

        /// <summary>True while the page is used with a mouse (wheel zoom, no touch scrolling).</summary>
        [XmlIgnore, JsonIgnore]
        public bool IsMouseMode { get => isMouseMode; set => this.RaiseAndSetIfChanged(ref isMouseMode, value); }

        public bool IsMuted { get => isMuted; set => this.RaiseAndSetIfChanged(ref isMuted, value); }

        [XmlIgnore, JsonIgnore]
        public PackIconKind VolumeIcon { get => volumeIcon; set => this.RaiseAndSetIfChanged(ref volumeIcon, value); }

        [XmlIgnore, JsonIgnore]
        public bool LeftGestureActive { get => leftGestureActive; set => this.RaiseAndSetIfChanged(ref leftGestureActive, value); }

        [XmlIgnore, JsonIgnore]
        public bool RightGestureActive { get => rightGestureActive; set => this.RaiseAndSetIfChanged(ref rightGestureActive, value); }

        /// <summary>Browser zoom range and wheel step of the zoom slider.</summary>
        [XmlIgnore, JsonIgnore]
        public double ZoomMin => 0.5;

        [XmlIgnore, JsonIgnore]
        public double ZoomMax => 3.0;

        [XmlIgnore, JsonIgnore]
        public double ZoomStep => 0.1;

        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<Unit, Unit> GoBackCommand { get; }

        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<Unit, Unit> GoForwardCommand { get; }

        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<Unit, Unit> ToggleVolume { get; }

        /// <summary>Reads the URL of the given Internet shortcut file into Address.</summary>
        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<string, Unit> LoadUrl { get; }

        /// <summary>
        /// Takes the address the browser navigated to (links followed inside the page) without
        /// raising Address, so the view's Address binding does not navigate again.
        /// </summary>
        public void SetAddressWithoutTrigger(string newAddress)
        {
            address = newAddress;
        }

        private async Task LoadUrlFromFileAsync(string linkFile)
        {
            if (string.IsNullOrEmpty(linkFile) || !System.IO.File.Exists(linkFile))
            {
                SourceFileMissing = true;
                return;
            }
            var lines = await Task.Run(() => System.IO.File.ReadAllLines(linkFile));
            var url = lines.Select(l => l.Trim())
                           .FirstOrDefault(l => l.StartsWith("URL=", StringComparison.OrdinalIgnoreCase));
            if (url != null)
                Address = url.Substring(4).Trim();
            SourceFileMissing = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                GoBackCommand?.Dispose();
                GoForwardCommand?.Dispose();
                RefreshCommand?.Dispose();
                ToggleVolume?.Dispose();
                LoadUrl?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
