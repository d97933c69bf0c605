/*
 * MediaItemViewModel is the shared view model of every canvas item. It holds the item's file
 * paths, its placement and zoom values, and a large set of runtime flags, all raised through
 * RaiseAndSetIfChanged. The constructor creates the get-only commands. Four private subjects,
 * exposed only as observables, carry one-way requests to the view: place the toolbar, remove the
 * item, zoom out, take a screenshot. Saving runs either through SaveInk, which returns a tuple for
 * the view to write, or through a rendered screenshot that SaveScreenShotBitmapAsync encodes as
 * PNG. While that write runs, CanExecuteIO is false, which disables ScribbleScreenShotCommand.
 * Dispose releases the subjects and commands once.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Base of every item placed on the Stage/Scribble canvas (images, video, documents, web pages,
    /// notes, cameras, ...): where the item's file lies, where and how large it sits on the canvas
    /// (written to the stage/scribble data files), and the state the ScatterViewItem around it reads
    /// and sets while it is moved, pinned, zoomed, inked or cast. ReactiveObject is a [DataContract], so
    /// Json.NET writes only the members marked [JsonProperty]. Written from its callers.
    /// </summary>
    public partial class MediaItemViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// This guards Dispose(bool) so a second call does nothing.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The subjects stay private and are exposed with AsObservable, so only this class can push
        /// into them. Once Dispose has run, pushing through the Recalc, Remove, ZoomOut and Request
        /// methods throws ObjectDisposedException.
        /// </summary>
        private readonly Subject<bool> calcToolbarPos = new Subject<bool>();
        private readonly Subject<Unit> removeScatterItem = new Subject<Unit>();
        private readonly Subject<Unit> zoomOutScatterItem = new Subject<Unit>();
        private readonly Subject<Unit> saveScribbleScreenShot = new Subject<Unit>();

        /// <summary>
        /// Every instance starts with a fresh Guid. Id carries no [JsonProperty], so under the
        /// opt-in rule in the class summary it is not written to JSON, and an item read back from
        /// JSON gets a new Guid here.
        /// </summary>
        private Guid id = Guid.NewGuid();
        private string name;
        private string path;
        private string absolutePath;
        private string relativePath;
        private string originalPath;

        private double width;
        private double height;
        private double positionX;
        private double positionY;
        private double rotation;
        /// <summary>
        /// Scale, zoomScale, zoomResetValue and brightness start at 1.0, which is the factor that
        /// leaves the item unchanged. A default of 0 would shrink or darken it to nothing.
        /// </summary>
        private double scale = 1.0;
        private double scaleCenterX;
        private double scaleCenterY;
        private double rotationCenterX;
        private double rotationCenterY;
        private double zoomScale = 1.0;
        private double zoomCenterX;
        private double zoomCenterY;
        private double zoomSliderValue;
        private double zoomResetValue = 1.0;
        private int zIndex;
        private Size originalSize;
        private double initialMaxScreenPercent;
        private Point? dropLocation;

        /// <summary>
        /// This starts true so the screenshot command is enabled from the start. In this class it
        /// is cleared only while SaveScreenShotBitmapAsync writes.
        /// </summary>
        private bool canExecuteIO = true;
        private bool isBeingPinned;
        private bool isPinned;
        private bool isInked;
        private bool isAnnotatable = true;
        private bool isOnCanvas;
        private bool isVisible = true;
        private bool isZoomable = true;
        private bool zoomed;
        private bool loadedFromFile;
        private bool loadedFromLayouts;
        private bool sourceFileMissing;
        private bool hasThumbnail;
        private bool thumbnailFailed;
        private bool disableControls;
        private bool disableOverlays;
        private bool disableSnapRotation;
        private bool controlBarHasTouchDown;
        private bool isFocused;
        private bool focusOnLoad;
        private bool isRotate;
        private bool isRotationIconVisible;
        private bool isAdornersVisible;
        private bool isBeingHeld;
        private bool isHeld;
        private bool isDocked;
        private bool isBrowser;
        private bool isDeleteScatterItemEnabled = true;
        private bool isHyperLinkMedia;
        private bool isScreenShot;
        private bool isSpeechMode;
        private bool isTuioManaged;
        private bool isUsingZoomSlider;
        private bool scaleToFitScatterView;
        private bool swipeUp;
        private bool swipeDown;
        private bool swipeLeft;
        private bool swipeRight;
        private bool wasRemoved;
        private bool wasBeingCast;
        private bool instanceActiveOnCanvas;
        private bool canDragDrop = true;
        private bool canEdit = true;
        private bool canScreenShot = true;
        private bool isScreenShotSupported = true;
        private bool volumeWasMutedShowUI;
        private bool isWhiteboard;
        private bool needsPlacementIntoScatterView;

        private string castScreenContract;
        private string pendingCastScreenContract;

        private double blur;
        private double brightness = 1.0;
        private string brandingImagePath;
        private double brandingImageX;
        private double brandingImageY;
        private double brandingImageWidth;
        private double brandingImageHeight;

        private int currentPage;
        private TimeSpan currentVideoTimeStamp;
        private BitmapSource thumbnail;
        private DateTime thumbTimestamp;
        private double toolbarVertSizeThresholdValue;

        /// <summary>
        /// The commands are get-only, so they can only be created here. The screenshot command's
        /// CanExecute combines CanScreenShot and CanExecuteIO and is observed on the main
        /// scheduler, so the enabled state changes on the UI thread whichever thread sets those
        /// flags.
        /// </summary>
        public MediaItemViewModel()
        {
            InkSaveCommand = ReactiveCommand.CreateFromTask(SaveInk);
            // Each zoom in multiplies by ZoomFactor with no upper limit: 1.0 becomes 1.25, then
            // 1.5625. Zoomed turns true as soon as the scale is above 1.0.
            ZoomInCommand = ReactiveCommand.Create(() => { ZoomScale *= ZoomFactor; Zoomed = ZoomScale > 1.0; });
            // Dividing is clamped at 1.0. For example, 1.5625 becomes 1.25, then 1.0. From 1.2 the
            // result would be 0.96, so it is clamped to 1.0 and Zoomed turns false.
            ZoomOutCommand = ReactiveCommand.Create(() => { ZoomScale = Math.Max(1.0, ZoomScale / ZoomFactor); Zoomed = ZoomScale > 1.0; });
            // Passes the screen saver state on: true while the screen saver shows (videos play), false when it hides.
            ScreenSaverCommand = ReactiveCommand.Create<bool, bool>(x => x);
            // The command body is the same RequestScribbleScreenShot a caller can invoke directly.
            ScribbleScreenShotCommand = ReactiveCommand.Create(RequestScribbleScreenShot,
                this.WhenAnyValue(x => x.CanScreenShot, x => x.CanExecuteIO, (canShot, canIO) => canShot && canIO).ObserveOn(RxApp.MainThreadScheduler));
            // OnCreated runs last, so the other parts already see every command assigned.
            OnCreated();
        }

        /// <summary>Completes construction in the other parts (the annotation layer).</summary>
        partial void OnCreated();

        private const double ZoomFactor = 1.25;

        #region Identity and files

        public Guid Id { get => id; set => this.RaiseAndSetIfChanged(ref id, value); }

        [XmlAttribute]
        public string Name { get => name; set => this.RaiseAndSetIfChanged(ref name, value); }

        /// <summary>
        /// Path is a separate stored value. Source, the timestamps, the missing-file check and the
        /// save helpers all read AbsolutePath or OriginalPath, never Path.
        /// </summary>
        [XmlAttribute]
        public string Path { get => path; set => this.RaiseAndSetIfChanged(ref path, value); }

        /// <summary>The full path of the item's file.</summary>
        [JsonProperty]
        public string AbsolutePath { get => absolutePath; set => this.RaiseAndSetIfChanged(ref absolutePath, value); }

        /// <summary>The path below the workspace root, kept so a moved workspace still finds its files.</summary>
        [JsonProperty]
        public string RelativePath { get => relativePath; set => this.RaiseAndSetIfChanged(ref relativePath, value); }

        /// <summary>The file the item was made from (the document an ink copy was saved from).</summary>
        [JsonProperty]
        public string OriginalPath { get => originalPath; set => this.RaiseAndSetIfChanged(ref originalPath, value); }

        /// <summary>The file the item shows.</summary>
        [XmlIgnore, JsonIgnore]
        public string Source => AbsolutePath;

        /// <summary>Orders folders before items in library listings (folders override it with 0).</summary>
        [XmlIgnore, JsonIgnore]
        public virtual int MediaItemType => 1;

        /// <summary>Last write time of the item's file (library sort by date).</summary>
        [XmlIgnore, JsonIgnore]
        public DateTime MediaTimestamp
        {
            // The file case is tried before the directory case, so folder items report their
            // folder's write time. A blank path, a path that does not exist, or any exception such
            // as a denied access yields DateTime.MinValue, which sorts the item as the oldest.
            // Every read goes to the file system again.
            get
            {
                var file = AbsolutePath;
                if (string.IsNullOrEmpty(file))
                    return DateTime.MinValue;
                try
                {
                    return System.IO.File.Exists(file) ? System.IO.File.GetLastWriteTime(file)
                        : System.IO.Directory.Exists(file) ? System.IO.Directory.GetLastWriteTime(file) : DateTime.MinValue;
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>Whether the item is written to the stage/scribble data file.</summary>
        [XmlIgnore, JsonIgnore]
        public virtual bool IsSerializable => true;

        /// <summary>Sets SourceFileMissing from whether AbsolutePath exists.</summary>
        public virtual void UpdateMissingFileFlag()
        {
            var file = AbsolutePath;
            // The flag is true for a null or empty path. It is false when the path names either an
            // existing file or an existing directory, so folder items pass the check.
            SourceFileMissing = string.IsNullOrEmpty(file) || !(System.IO.File.Exists(file) || System.IO.Directory.Exists(file));
        }

        /// <summary>The folder the item's file lies in.</summary>
        public Task<string> GetDirectory()
        {
            // AbsolutePath is preferred here and OriginalPath is the fallback, the reverse of
            // GetFileName. The work is synchronous and comes back as an already completed Task.
            // With both paths empty, the result is an empty string.
            var file = string.IsNullOrEmpty(AbsolutePath) ? OriginalPath : AbsolutePath;
            return Task.FromResult(string.IsNullOrEmpty(file) ? string.Empty : System.IO.Path.GetDirectoryName(file));
        }

        /// <summary>A free file name (without folder) for a copy of the item, e.g. its inked copy.</summary>
        public virtual Task<string> GetFileName()
        {
            // OriginalPath comes first, so a copy of an inked copy is named after the document it
            // was first made from.
            var source = string.IsNullOrEmpty(OriginalPath) ? AbsolutePath : OriginalPath;
            return Task.FromResult(Fennedor.Helpers.IO.Util.GetUniqueFileName(source, null));
        }

        /// <summary>The folder a "save as" of the item goes to: the folder of its file.</summary>
        public string GetSaveAsFolder()
        {
            // This gives the same result as GetDirectory, returned without a Task.
            var file = string.IsNullOrEmpty(AbsolutePath) ? OriginalPath : AbsolutePath;
            return string.IsNullOrEmpty(file) ? string.Empty : System.IO.Path.GetDirectoryName(file);
        }

        #endregion

        #region Placement on the canvas

        /// <summary>
        /// The [JsonProperty] members in this region are the placement written to the data files.
        /// The scale and rotation centers, the slider and reset values and Zoomed carry none of
        /// these attributes.
        /// </summary>
        [JsonProperty]
        public double Width { get => width; set => this.RaiseAndSetIfChanged(ref width, value); }

        [JsonProperty]
        public double Height { get => height; set => this.RaiseAndSetIfChanged(ref height, value); }

        [JsonProperty]
        public double PositionX { get => positionX; set => this.RaiseAndSetIfChanged(ref positionX, value); }

        [JsonProperty]
        public double PositionY { get => positionY; set => this.RaiseAndSetIfChanged(ref positionY, value); }

        /// <summary>
        /// The setter raises two notifications, X first and then Y. A handler on PositionX sees the
        /// new X paired with the old Y.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public Point Position
        {
            get => new Point(PositionX, PositionY);
            set
            {
                PositionX = value.X;
                PositionY = value.Y;
            }
        }

        [JsonProperty]
        public double Rotation { get => rotation; set => this.RaiseAndSetIfChanged(ref rotation, value); }

        [JsonProperty]
        public double Scale { get => scale; set => this.RaiseAndSetIfChanged(ref scale, value); }

        public double ScaleCenterX { get => scaleCenterX; set => this.RaiseAndSetIfChanged(ref scaleCenterX, value); }

        public double ScaleCenterY { get => scaleCenterY; set => this.RaiseAndSetIfChanged(ref scaleCenterY, value); }

        public double RotationCenterX { get => rotationCenterX; set => this.RaiseAndSetIfChanged(ref rotationCenterX, value); }

        public double RotationCenterY { get => rotationCenterY; set => this.RaiseAndSetIfChanged(ref rotationCenterY, value); }

        /// <summary>
        /// ZoomScale is stored but Zoomed is not. After a reload, Zoomed keeps its default until a
        /// zoom command or the hotkey sets it.
        /// </summary>
        [JsonProperty]
        public double ZoomScale { get => zoomScale; set => this.RaiseAndSetIfChanged(ref zoomScale, value); }

        [JsonProperty]
        public double ZoomCenterX { get => zoomCenterX; set => this.RaiseAndSetIfChanged(ref zoomCenterX, value); }

        [JsonProperty]
        public double ZoomCenterY { get => zoomCenterY; set => this.RaiseAndSetIfChanged(ref zoomCenterY, value); }

        public double ZoomSliderValue { get => zoomSliderValue; set => this.RaiseAndSetIfChanged(ref zoomSliderValue, value); }

        public double ZoomResetValue { get => zoomResetValue; set => this.RaiseAndSetIfChanged(ref zoomResetValue, value); }

        /// <summary>
        /// This is virtual so item types can replace it. ToggleFullscreenWithHotkey sets it without
        /// changing ZoomScale, so Zoomed can be true while ZoomScale is 1.0.
        /// </summary>
        public virtual bool Zoomed { get => zoomed; set => this.RaiseAndSetIfChanged(ref zoomed, value); }

        [JsonProperty]
        public int ZIndex { get => zIndex; set => this.RaiseAndSetIfChanged(ref zIndex, value); }

        [JsonProperty]
        public Size OriginalSize { get => originalSize; set => this.RaiseAndSetIfChanged(ref originalSize, value); }

        /// <summary>Largest share of the screen the item may take when first placed (0: the default).</summary>
        public double InitialMaxScreenPercent { get => initialMaxScreenPercent; set => this.RaiseAndSetIfChanged(ref initialMaxScreenPercent, value); }

        /// <summary>
        /// Null means the item was not dropped at a particular point.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public Point? DropLocation { get => dropLocation; set => this.RaiseAndSetIfChanged(ref dropLocation, value); }

        public bool ScaleToFitScatterView { get => scaleToFitScatterView; set => this.RaiseAndSetIfChanged(ref scaleToFitScatterView, value); }

        public bool IsPinned { get => isPinned; set => this.RaiseAndSetIfChanged(ref isPinned, value); }

        public bool IsHyperLinkMedia { get => isHyperLinkMedia; set => this.RaiseAndSetIfChanged(ref isHyperLinkMedia, value); }

        /// <summary>
        /// The page is stored, but the video time stamp below it is not.
        /// </summary>
        [JsonProperty]
        public int CurrentPage { get => currentPage; set => this.RaiseAndSetIfChanged(ref currentPage, value); }

        public TimeSpan CurrentVideoTimeStamp { get => currentVideoTimeStamp; set => this.RaiseAndSetIfChanged(ref currentVideoTimeStamp, value); }

        public string CastScreenContract { get => castScreenContract; set => this.RaiseAndSetIfChanged(ref castScreenContract, value); }

        #endregion

        #region Background

        /// <summary>
        /// None of the background values carries [JsonProperty], so none is written to JSON.
        /// </summary>
        public double Blur { get => blur; set => this.RaiseAndSetIfChanged(ref blur, value); }

        public double Brightness { get => brightness; set => this.RaiseAndSetIfChanged(ref brightness, value); }

        public string BrandingImagePath { get => brandingImagePath; set => this.RaiseAndSetIfChanged(ref brandingImagePath, value); }

        public double BrandingImageX { get => brandingImageX; set => this.RaiseAndSetIfChanged(ref brandingImageX, value); }

        public double BrandingImageY { get => brandingImageY; set => this.RaiseAndSetIfChanged(ref brandingImageY, value); }

        public double BrandingImageWidth { get => brandingImageWidth; set => this.RaiseAndSetIfChanged(ref brandingImageWidth, value); }

        public double BrandingImageHeight { get => brandingImageHeight; set => this.RaiseAndSetIfChanged(ref brandingImageHeight, value); }

        #endregion

        #region Runtime state (not stored)

        [XmlIgnore, JsonIgnore]
        public string PendingCastScreenContract { get => pendingCastScreenContract; set => this.RaiseAndSetIfChanged(ref pendingCastScreenContract, value); }

        /// <summary>
        /// While this is false, ScribbleScreenShotCommand cannot execute. RequestScribbleScreenShot
        /// called directly does not check it.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public bool CanExecuteIO { get => canExecuteIO; set => this.RaiseAndSetIfChanged(ref canExecuteIO, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsBeingPinned { get => isBeingPinned; set => this.RaiseAndSetIfChanged(ref isBeingPinned, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsInked { get => isInked; set => this.RaiseAndSetIfChanged(ref isInked, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsAnnotatable { get => isAnnotatable; set => this.RaiseAndSetIfChanged(ref isAnnotatable, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsOnCanvas { get => isOnCanvas; set => this.RaiseAndSetIfChanged(ref isOnCanvas, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsVisible { get => isVisible; set => this.RaiseAndSetIfChanged(ref isVisible, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsZoomable { get => isZoomable; set => this.RaiseAndSetIfChanged(ref isZoomable, value); }

        [XmlIgnore, JsonIgnore]
        public bool LoadedFromFile { get => loadedFromFile; set => this.RaiseAndSetIfChanged(ref loadedFromFile, value); }

        [XmlIgnore, JsonIgnore]
        public bool LoadedFromLayouts { get => loadedFromLayouts; set => this.RaiseAndSetIfChanged(ref loadedFromLayouts, value); }

        [XmlIgnore, JsonIgnore]
        public bool SourceFileMissing { get => sourceFileMissing; set => this.RaiseAndSetIfChanged(ref sourceFileMissing, value); }

        [XmlIgnore, JsonIgnore]
        public bool HasThumbnail { get => hasThumbnail; set => this.RaiseAndSetIfChanged(ref hasThumbnail, value); }

        [XmlIgnore, JsonIgnore]
        public bool ThumbnailFailed { get => thumbnailFailed; set => this.RaiseAndSetIfChanged(ref thumbnailFailed, value); }

        [XmlIgnore, JsonIgnore]
        public BitmapSource Thumbnail
        {
            get => thumbnail;
            // HasThumbnail is reassigned on every set, even when RaiseAndSetIfChanged found the
            // same value. It therefore matches Thumbnail != null unless HasThumbnail is set on its
            // own through its public setter.
            set
            {
                this.RaiseAndSetIfChanged(ref thumbnail, value);
                HasThumbnail = value != null;
            }
        }

        /// <summary>Time of the item's file the current thumbnail was made from.</summary>
        [XmlIgnore, JsonIgnore]
        public DateTime ThumbTimestamp { get => thumbTimestamp; set => this.RaiseAndSetIfChanged(ref thumbTimestamp, value); }

        /// <summary>Reports thumbnail creation progress (0..100) of slow sources (documents, video).</summary>
        [XmlIgnore, JsonIgnore]
        public IProgress<double> ThumbnailProgressReporter { get; set; }

        [XmlIgnore, JsonIgnore]
        public bool DisableControls { get => disableControls; set => this.RaiseAndSetIfChanged(ref disableControls, value); }

        [XmlIgnore, JsonIgnore]
        public bool DisableOverlays { get => disableOverlays; set => this.RaiseAndSetIfChanged(ref disableOverlays, value); }

        [XmlIgnore, JsonIgnore]
        public bool DisableSnapRotation { get => disableSnapRotation; set => this.RaiseAndSetIfChanged(ref disableSnapRotation, value); }

        [XmlIgnore, JsonIgnore]
        public bool ControlBarHasTouchDown { get => controlBarHasTouchDown; set => this.RaiseAndSetIfChanged(ref controlBarHasTouchDown, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsFocused { get => isFocused; set => this.RaiseAndSetIfChanged(ref isFocused, value); }

        [XmlIgnore, JsonIgnore]
        public bool FocusOnLoad { get => focusOnLoad; set => this.RaiseAndSetIfChanged(ref focusOnLoad, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsRotate { get => isRotate; set => this.RaiseAndSetIfChanged(ref isRotate, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsRotationIconVisible { get => isRotationIconVisible; set => this.RaiseAndSetIfChanged(ref isRotationIconVisible, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsAdornersVisible { get => isAdornersVisible; set => this.RaiseAndSetIfChanged(ref isAdornersVisible, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsBeingHeld { get => isBeingHeld; set => this.RaiseAndSetIfChanged(ref isBeingHeld, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsHeld { get => isHeld; set => this.RaiseAndSetIfChanged(ref isHeld, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsDocked { get => isDocked; set => this.RaiseAndSetIfChanged(ref isDocked, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsBrowser { get => isBrowser; set => this.RaiseAndSetIfChanged(ref isBrowser, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsDeleteScatterItemEnabled { get => isDeleteScatterItemEnabled; set => this.RaiseAndSetIfChanged(ref isDeleteScatterItemEnabled, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsScreenShot { get => isScreenShot; set => this.RaiseAndSetIfChanged(ref isScreenShot, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsSpeechMode { get => isSpeechMode; set => this.RaiseAndSetIfChanged(ref isSpeechMode, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsTuioManaged { get => isTuioManaged; set => this.RaiseAndSetIfChanged(ref isTuioManaged, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsUsingZoomSlider { get => isUsingZoomSlider; set => this.RaiseAndSetIfChanged(ref isUsingZoomSlider, value); }

        [XmlIgnore, JsonIgnore]
        public bool SwipeUp { get => swipeUp; set => this.RaiseAndSetIfChanged(ref swipeUp, value); }

        [XmlIgnore, JsonIgnore]
        public bool SwipeDown { get => swipeDown; set => this.RaiseAndSetIfChanged(ref swipeDown, value); }

        [XmlIgnore, JsonIgnore]
        public bool SwipeLeft { get => swipeLeft; set => this.RaiseAndSetIfChanged(ref swipeLeft, value); }

        [XmlIgnore, JsonIgnore]
        public bool SwipeRight { get => swipeRight; set => this.RaiseAndSetIfChanged(ref swipeRight, value); }

        [XmlIgnore, JsonIgnore]
        public bool WasRemoved { get => wasRemoved; set => this.RaiseAndSetIfChanged(ref wasRemoved, value); }

        [XmlIgnore, JsonIgnore]
        public bool WasBeingCast { get => wasBeingCast; set => this.RaiseAndSetIfChanged(ref wasBeingCast, value); }

        [XmlIgnore, JsonIgnore]
        public bool InstanceActiveOnCanvas { get => instanceActiveOnCanvas; set => this.RaiseAndSetIfChanged(ref instanceActiveOnCanvas, value); }

        [XmlIgnore, JsonIgnore]
        public bool CanDragDrop { get => canDragDrop; set => this.RaiseAndSetIfChanged(ref canDragDrop, value); }

        [XmlIgnore, JsonIgnore]
        public bool CanEdit { get => canEdit; set => this.RaiseAndSetIfChanged(ref canEdit, value); }

        [XmlIgnore, JsonIgnore]
        public bool CanScreenShot { get => canScreenShot; set => this.RaiseAndSetIfChanged(ref canScreenShot, value); }

        /// <summary>False for items the toolbar's screenshot cannot capture (sticky notes).</summary>
        [XmlIgnore, JsonIgnore]
        public bool IsScreenShotSupported { get => isScreenShotSupported; set => this.RaiseAndSetIfChanged(ref isScreenShotSupported, value); }

        [XmlIgnore, JsonIgnore]
        public bool VolumeWasMutedShowUI { get => volumeWasMutedShowUI; set => this.RaiseAndSetIfChanged(ref volumeWasMutedShowUI, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsWhiteboard { get => isWhiteboard; set => this.RaiseAndSetIfChanged(ref isWhiteboard, value); }

        [XmlIgnore, JsonIgnore]
        public bool NeedsPlacementIntoScatterView { get => needsPlacementIntoScatterView; set => this.RaiseAndSetIfChanged(ref needsPlacementIntoScatterView, value); }

        /// <summary>Height share of the item below which its toolbar is laid out vertically.</summary>
        [XmlIgnore, JsonIgnore]
        public double ToolbarVertSizeThresholdValue { get => toolbarVertSizeThresholdValue; set => this.RaiseAndSetIfChanged(ref toolbarVertSizeThresholdValue, value); }

        #endregion

        #region Commands and signals to the view

        /// <summary>Saves the item's ink (SaveInk) and hands (success, folder\name, extension) to the view that writes the file.</summary>
        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<Unit, Tuple<bool, string, string>> InkSaveCommand { get; }

        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<Unit, Unit> ZoomInCommand { get; }

        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<Unit, Unit> ZoomOutCommand { get; }

        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<bool, bool> ScreenSaverCommand { get; }

        /// <summary>Asks the view for a screenshot of the item (RequestScribbleScreenShot) while neither a capture nor a write runs.</summary>
        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<Unit, Unit> ScribbleScreenShotCommand { get; }

        /// <summary>Asks the view to place its toolbar again; the value says "only check the bounds".</summary>
        [XmlIgnore, JsonIgnore]
        public IObservable<bool> CalcToolbarPos => calcToolbarPos.AsObservable();

        [XmlIgnore, JsonIgnore]
        public IObservable<Unit> RemoveScatterItemObservable => removeScatterItem.AsObservable();

        [XmlIgnore, JsonIgnore]
        public IObservable<Unit> ZoomOutScatterItemObservable => zoomOutScatterItem.AsObservable();

        [XmlIgnore, JsonIgnore]
        public IObservable<Unit> SaveScribbleScreenShot => saveScribbleScreenShot.AsObservable();

        /// <summary>
        /// Subject.OnNext runs the view's subscribers on the caller's thread before returning.
        /// False asks for a full placement, true only for a bounds check.
        /// </summary>
        public void RecalcToolbarPos(bool justBoundaryCheck) => calcToolbarPos.OnNext(justBoundaryCheck);

        /// <summary>
        /// The item is not marked removed here. WasRemoved and IsOnCanvas are left to whoever
        /// handles the signal.
        /// </summary>
        public void RemoveScatterItem() => removeScatterItem.OnNext(Unit.Default);

        public void ZoomOutScatterItem() => zoomOutScatterItem.OnNext(Unit.Default);

        /// <summary>
        /// Called directly, this skips the command's CanExecute, so CanScreenShot and CanExecuteIO
        /// are not checked.
        /// </summary>
        public void RequestScribbleScreenShot() => saveScribbleScreenShot.OnNext(Unit.Default);

        /// <summary>The hotkey toggles the item between zoomed out and its last zoom.</summary>
        public void ToggleFullscreenWithHotkey()
        {
            // When zoomed, this only signals the view, and Zoomed itself is not cleared here. When
            // not zoomed, Zoomed is set and the toolbar gets a full placement, not just a bounds
            // check.
            if (Zoomed)
                ZoomOutScatterItem();
            else
            {
                Zoomed = true;
                RecalcToolbarPos(false);
            }
        }

        /// <summary>Raises the change notifications of the visual state so a re-attached view draws it again.</summary>
        public void SetCurrentVisualState()
        {
            // RaiseAndSetIfChanged would stay silent because the values did not change. Raising
            // them directly makes a newly attached view read the current pinned, zoomed, focused
            // and controls state.
            this.RaisePropertyChanged(nameof(IsPinned));
            this.RaisePropertyChanged(nameof(Zoomed));
            this.RaisePropertyChanged(nameof(IsFocused));
            this.RaisePropertyChanged(nameof(DisableControls));
        }

        #endregion

        #region Saving

        /// <summary>
        /// Base ink save: the item is pinned again and its ink is written next to its file.
        /// Returns (false, folder\name without extension, extension of the item's file).
        /// </summary>
        public virtual async Task<Tuple<bool, string, string>> SaveInk()
        {
            // The item is marked pinned before the paths are built, and IsInked is cleared before
            // returning. For example, with AbsolutePath "D:\WS\deck.pdf" and OriginalPath empty,
            // the folder is "D:\WS" and the extension is ".pdf". The base version always reports
            // false as the first value.
            IsBeingPinned = false;
            IsPinned = true;
            var folder = await GetDirectory();
            var filename = await GetInkSaveFileName();
            IsInked = false;
            var source = string.IsNullOrEmpty(OriginalPath) ? AbsolutePath : OriginalPath;
            return Tuple.Create(false, System.IO.Path.Combine(folder, filename), System.IO.Path.GetExtension(source));
        }

        /// <summary>Renders the element and writes it as PNG to path (".png" added); returns the file written, or null.</summary>
        public virtual async Task<string> SaveScreenShotAsync(FrameworkElement elementToScreenshot, string path)
        {
            if (elementToScreenshot == null || string.IsNullOrEmpty(path))
                return null;
            // Ceiling keeps the last partial pixel: an ActualWidth of 200.4 gives 201. An element
            // that has not been laid out has a size of 0 and returns null before any bitmap is
            // allocated.
            var w = (int)Math.Ceiling(elementToScreenshot.ActualWidth);
            var h = (int)Math.Ceiling(elementToScreenshot.ActualHeight);
            if (w <= 0 || h <= 0)
                return null;
            // At 96 DPI one pixel equals one device-independent unit, so the bitmap matches the
            // layout size. Pbgra32 is the format RenderTargetBitmap accepts.
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(elementToScreenshot);
            // Freezing makes the bitmap immutable, so it can be encoded from another thread.
            bitmap.Freeze();
            return await SaveScreenShotBitmapAsync(path, bitmap);
        }

        /// <summary>Writes the bitmap as PNG to path (".png" added when missing, a free name chosen); returns the file written, or null.</summary>
        public async Task<string> SaveScreenShotBitmapAsync(string path, BitmapSource image)
        {
            if (image == null || string.IsNullOrEmpty(path))
                return null;
            // The extension check ignores case. "shot.PNG" stays as it is, while "shot.jpg"
            // becomes "shot.jpg.png".
            if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                path += ".png";
            // This runs before CanExecuteIO is cleared and outside the try block. If it throws,
            // the exception reaches the caller and the flag is left untouched.
            path = await Fennedor.Helpers.IO.Util.CreateUniquePathAsync(path);
            // CanExecuteIO stays false for the whole encode and write, and the finally block
            // restores it on every exit, including a failure.
            CanExecuteIO = false;
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                // Encoding into memory runs on the calling thread. Only the disk write of the
                // finished bytes moves to the thread pool.
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    var bytes = stream.ToArray();
                    await Task.Run(() => System.IO.File.WriteAllBytes(path, bytes));
                }
                return path;
            }
            catch (Exception)
            {
                // A write or encode failure returns null, the same result as invalid input, so
                // callers cannot tell the two apart.
                return null;
            }
            finally
            {
                CanExecuteIO = true;
            }
        }

        #endregion

        /// <summary>
        /// With Name "Deck" this gives "MediaItemViewModel Deck". With Name null and AbsolutePath
        /// "D:\a\b.png" it gives "... b.png". With both null it gives the type name followed by a
        /// space.
        /// </summary>
        public override string ToString() => $"{GetType().Name} {Name ?? System.IO.Path.GetFileName(AbsolutePath ?? string.Empty)}";

        /// <summary>
        /// SuppressFinalize is called after the managed cleanup, following the standard dispose
        /// pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases the subjects and commands; the other path just sets the
        /// flag. Once the subjects are disposed, the view's subscriptions receive nothing more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing)
            {
                calcToolbarPos.Dispose();
                removeScatterItem.Dispose();
                zoomOutScatterItem.Dispose();
                saveScribbleScreenShot.Dispose();
                InkSaveCommand?.Dispose();
                ZoomInCommand?.Dispose();
                ZoomOutCommand?.Dispose();
                ScreenSaverCommand?.Dispose();
                ScribbleScreenShotCommand?.Dispose();
            }
            disposed = true;
        }
    }
}
