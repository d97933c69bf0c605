/*
 * Extends the media item view model with the playback and portrait-layout state that a video view
 * binds to. Only Loop, Volume and IsMuted are marked for JSON, and only Loop is written as an XML
 * attribute; every other property is XmlIgnore. Screenshot and file names take a suffix built from
 * the current seek position. Dispose releases the local CompositeDisposable before handing off to
 * the base class.
 */
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Models.UserManagement;

namespace Fennedor.Reactiv.ViewModels
{
    public class VideoItemViewModel : MediaItemViewModel
   {
        #region Fields

        private bool showControls;
        private bool loop;
        /// <summary>
        /// Starts at full volume (1); nothing in this class limits the range.
        /// </summary>
        private double _Volume = 1;
        private TimeSpan _VideoSeekPosition;
        private bool _IsMuted;
        private string _IconText = string.Empty;
        private MediaPlayerStatus _MediaPlayerStatus;
        private double _PortaitRotation;
        private double _PortaitAspectRatioX = 1.0d;
        private double _PortaitAspectRatioY = 1.0d;
        private double _PortaitTranslateX;
        private bool _IsPortraitAndRotated;
        private bool _IsPortrait;
        /// <summary>
        /// The video fills its area by default, and the two portrait aspect ratios start at 1.0,
        /// which leaves the size unscaled.
        /// </summary>
        private Stretch _MediaPlayerStretch = Stretch.Fill;
        private double _VideoScreenShotTextBoxWidth = 200;
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Makes Dispose(bool) release the local disposables only once.
        /// </summary>
        private bool disposed;

        #endregion Fields

        #region Properties

        [XmlIgnore]
        public bool ShowControls
        {
            get { return showControls; }
            set { this.RaiseAndSetIfChanged(ref showControls, value); }
        }

        [XmlAttribute]
        [JsonProperty]
        public bool Loop
        {
            get { return loop; }
            set { this.RaiseAndSetIfChanged(ref loop, value); }
        }

        [XmlIgnore]
        public TimeSpan VideoSeekPosition
        {
            get { return _VideoSeekPosition; }
            set { this.RaiseAndSetIfChanged(ref _VideoSeekPosition, value); }
        }

        [XmlIgnore]
        [JsonProperty]
        public double Volume
        {
            get { return _Volume; }
            set { this.RaiseAndSetIfChanged(ref _Volume, value); }
        }

        [XmlIgnore]
        [JsonProperty]
        public bool IsMuted
        {
            get { return _IsMuted; }
            set { this.RaiseAndSetIfChanged(ref _IsMuted, value); }
        }

        [XmlIgnore]
        public String IconText
        {
            get { return _IconText; }
            set { this.RaiseAndSetIfChanged(ref _IconText, value); }
        }

        [XmlIgnore]
        public MediaPlayerStatus MediaPlayerStatus
        {
            get { return _MediaPlayerStatus; }
            set { this.RaiseAndSetIfChanged(ref _MediaPlayerStatus, value); }
        }

        [XmlIgnore]
        public double PortaitRotation
        {
            get { return _PortaitRotation; }
            set { this.RaiseAndSetIfChanged(ref _PortaitRotation, value); }
        }

        [XmlIgnore]
        public double PortaitAspectRatioX
        {
            get { return _PortaitAspectRatioX; }
            set { this.RaiseAndSetIfChanged(ref _PortaitAspectRatioX, value); }
        }

        [XmlIgnore]
        public double PortaitAspectRatioY
        {
            get { return _PortaitAspectRatioY; }
            set { this.RaiseAndSetIfChanged(ref _PortaitAspectRatioY, value); }
        }
    
        [XmlIgnore]
        public double PortaitTranslateX
        {
            get { return _PortaitTranslateX; }
            set { this.RaiseAndSetIfChanged(ref _PortaitTranslateX, value); }
        }

        [XmlIgnore]
        public bool IsPortraitAndRotated
        {
            get { return _IsPortraitAndRotated; }
            set { this.RaiseAndSetIfChanged(ref _IsPortraitAndRotated, value); }
        }

        [XmlIgnore]
        public bool IsPortrait
        {
            get { return _IsPortrait; }
            set { this.RaiseAndSetIfChanged(ref _IsPortrait, value); }
        }

        [XmlIgnore]
        public Stretch MediaPlayerStretch
        {
            get { return _MediaPlayerStretch; }
            set { this.RaiseAndSetIfChanged(ref _MediaPlayerStretch, value); }
        }

        [XmlIgnore]
        public double VideoScreenShotTextBoxWidth
        {
            get { return _VideoScreenShotTextBoxWidth; }
            set { this.RaiseAndSetIfChanged(ref _VideoScreenShotTextBoxWidth, value); }
        }

        #endregion Properties

        #region Public Methods

        public async override Task<string> SaveScreenShotAsync(FrameworkElement videoScreenshot, string folderpath)
        {
            TimeSpan span = this.VideoSeekPosition;
            // Uses only the hours, minutes and seconds of the seek position, so 1:02:05.7 gives
            // "_01-02-05". Fractions are dropped, and so are whole days, because TimeSpan.Hours
            // runs from 0 to 23.
            string sec = "_" + string.Format("{0:00}-{1:00}-{2:00}", span.Hours, span.Minutes, span.Seconds);
            folderpath += sec;
            return await base.SaveScreenShotAsync(videoScreenshot, folderpath);
        }

        /// <summary>
        /// Marks the item as pinned and clears IsInked. It returns false, the full save path built
        /// from the base directory and ink file name, and the extension of OriginalPath, for
        /// example ".mp4".
        /// </summary>
        public async override Task<Tuple<bool, string, string>> SaveInk()
        {
            IsBeingPinned = false;
            IsPinned = true;
            var folder = await GetDirectory();
            var filename = await GetInkSaveFileName();
            var inkdir = folder;
            if (AppInfo.Instance.ActiveUser is CloudUser)
            {
                folder = inkdir;
            }
            IsInked = false;
            return Tuple.Create(false, System.IO.Path.Combine(folder, filename), System.IO.Path.GetExtension(OriginalPath));
        }

        public override Task<string> GetFileName()
        {
            // Builds the name on the UI thread through UIThreadHelper. TimeSpan.ToString gives
            // hh:mm:ss with optional days and fractions, so 00:01:30 becomes the suffix
            // "00_01_30"; a fraction keeps its dot, as in "00_01_30.5000000".
            return UIThreadHelper.RunAsync(() =>
            {
                return Fennedor.Helpers.IO.Util.GetUniqueFileName(OriginalPath, VideoSeekPosition.ToString().Replace(":", "_"));
            });
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Managed cleanup runs only when disposing is true. base.Dispose runs on every call,
        /// including repeated ones after disposed is set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (disposables != null && !disposables.IsDisposed)
                    {
                        disposables.Dispose();
                    }
                    disposables = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        #endregion Protected Methods
    }
}
