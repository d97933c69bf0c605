using System.IO;
using System.Windows;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Models
{
    /// <summary>
    /// Saved state of one item on the layout surface. Video, browser, spreadsheet and cast fields
    /// are stored on every item, whatever its MediaType.
    /// </summary>
    public class ScatterItemModel
    {
        



        [JsonProperty] public LayoutModel.MediaType MediaType { get; set; }

        [JsonProperty] public string DeviceMoniker { get; set; }

        [JsonProperty] public string DeviceName { get; set; }

        [JsonProperty] public bool CamInBGMode { get; set; }

        [JsonProperty] public string MediaPath { get; set; }

        [JsonProperty] public bool IsHyperLinkMedia { get; set; }

        [JsonProperty] public int CurrentPage { get; set; }

        [JsonProperty] public Point Position { get; set; }

        [JsonProperty] public double Scale { get; set; }

        [JsonProperty] public double Rotation { get; set; }

        [JsonProperty] public int ZIndex { get; set; }

        /// <summary>
        /// keep the zoom center and amount
        /// </summary>

        [JsonProperty] public double ZoomScale { get; set; }

        [JsonProperty] public double ZoomCenterX { get; set; }

        [JsonProperty] public double ZoomCenterY { get; set; }

        // keep the video on a timestamp in case what time it was playing
        [JsonProperty] public TimeSpan VideoTimeStamp { get; set; }

        // keep the videoplayer status in case it was playing on close so to run on load
        [JsonProperty] public int VideoPlayerStatus { get; set; }

        // keep track of the volume
        [JsonProperty] public double VideoVolume { get; set; }

        // keep track of videoplayer mute
        [JsonProperty] public bool VideoMuted { get; set; }

        // keep track of videoplayer loop
        [JsonProperty] public bool VideoLoop { get; set; }

        [JsonProperty] public string? BrowserCurrentUrl { get; set; }

        [JsonProperty] public int SpreadsheetActiveSheetIndex { get; set; }

        [JsonProperty] public WorkbookState SpreadsheetWorkbookState { get; set; }

        /// <summary>
        /// When true, this scatter item is being cast to an external device (Chromecast, Miracast, Airplay)
        /// </summary>
        [JsonProperty] public bool IsBeingCast { get; set; }

        /// <summary>
        /// CastScreen contract identifier of the cast session.
        /// </summary>
        [JsonProperty] public string? CastScreenContract { get; set; }
    }

    


    public class LayoutModel : ReactiveObject
{
    /// <summary>
    /// Unless a string enum converter is configured, members are saved as their numbers. Inserting
    /// or reordering them changes how existing layouts load.
    /// </summary>
    public enum MediaType
    {
        File,
        AVCapture,
        WebCam,
        Airplay,
        Chromecast,
        Miracast,
        // Names the stage layout code (LayoutService, StageLayoutContentFactory) stores and reads.
        Image = File,
        Capture = AVCapture,
        CaptureDevice = AVCapture,
        AVCaptureCamera = WebCam,
        AirplayMirror = Airplay,
        ChromecastMirror = Chromecast,
        MiracastMirror = Miracast,
        ScreenMirrorD3D = 6,
        ScreenMirrorMS,
        ScreenMirrorDD
    }
    private List<ScatterItemModel> _ScatterItems;
    [JsonProperty]
    public List<ScatterItemModel> ScatterItems
    {
        get { return _ScatterItems; }
        set { this.RaiseAndSetIfChanged(ref _ScatterItems, value); }
    }

    private string _FileName;
    [JsonProperty]
    public string FileName
    {
        get { return _FileName; }
        set { this.RaiseAndSetIfChanged(ref _FileName, value); }
    }

    private string _Name;
    [JsonProperty]
    public string Name
    {
        get { return _Name; }
        set { this.RaiseAndSetIfChanged(ref _Name, value); }
    }

    private string _ThumbnailPath;
    [JsonProperty]
    public string ThumbnailPath
    {
        get { return _ThumbnailPath; }
        set { this.RaiseAndSetIfChanged(ref _ThumbnailPath, value); }
    }

    private bool _HasThumbnail;
    [JsonProperty]
    public bool HasThumbnail
    {
        get { return _HasThumbnail; }
        set { this.RaiseAndSetIfChanged(ref _HasThumbnail, value); }
    }

    private DateTime _LastOpened;
    [JsonProperty]
    public DateTime LastOpened
    {
        get { return _LastOpened; }
        set { this.RaiseAndSetIfChanged(ref _LastOpened, value); }
    }

    // Keep the state of the Camera (parameters)  BG: background, status active or not
    private bool _CameraBGActive;
    [JsonProperty]
    public bool CameraBGActive
    {
        get { return _CameraBGActive; }
        set { this.RaiseAndSetIfChanged(ref _CameraBGActive, value); }
    }

    // Keep Zoom Value
    private double _CameraBGZoomScale;
    [JsonProperty]
    public double CameraBGZoomScale
    {
        get { return _CameraBGZoomScale; }
        set { this.RaiseAndSetIfChanged(ref _CameraBGZoomScale, value); }
    }

    // Keep Point of Zoom
    private Point _CameraBGZoomCenter;
    [JsonProperty]
    public Point CameraBGZoomCenter
    {
        get { return _CameraBGZoomCenter; }
        set { this.RaiseAndSetIfChanged(ref _CameraBGZoomCenter, value); }
    }

    private List<LayoutExternalAction> _ExternalActions;
    [JsonProperty]
    public List<LayoutExternalAction> ExternalActions
    {
        get { return _ExternalActions; }
        set { this.RaiseAndSetIfChanged(ref _ExternalActions, value); }
    }

    /// <summary>
    /// Converts all absolute paths in the model to relative paths based on the workspace root
    /// </summary>
    /// <param name="model">The layout model to convert</param>
    /// <param name="workspaceRoot">The root workspace directory</param>
    public static void ConvertToRelativePaths(LayoutModel model, string workspaceRoot)
    {
        // A null model or empty root leaves every path untouched.
        if (model == null || string.IsNullOrEmpty(workspaceRoot))
            return;

        // Normalize the workspace path to ensure proper comparison
        workspaceRoot = Path.GetFullPath(workspaceRoot);
        // The trailing separator keeps the prefix test from matching a sibling such as C:\Work2
        // for root C:\Work. It also makes the Uri treat the root as a directory. Example: root
        // C:\Work\ and file C:\Work\Docs\a.pptx give Docs\a.pptx.
        if (!workspaceRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            workspaceRoot += Path.DirectorySeparatorChar;

        // Convert FileName
        if (!string.IsNullOrEmpty(model.FileName))
        {
            model.FileName = MakeRelativePathIfValid(workspaceRoot, model.FileName);
        }

        // Convert ThumbnailPath
        if (!string.IsNullOrEmpty(model.ThumbnailPath))
        {
            model.ThumbnailPath = MakeRelativePathIfValid(workspaceRoot, model.ThumbnailPath);
        }

        // Convert ScatterItems MediaPaths
        if (model.ScatterItems != null)
        {
            foreach (var item in model.ScatterItems)
            {
                // Only File items hold file paths. Capture and cast items are left unchanged.
                if (!string.IsNullOrEmpty(item.MediaPath) && item.MediaType == MediaType.File)
                {
                    item.MediaPath = MakeRelativePathIfValid(workspaceRoot, item.MediaPath);
                }
            }
        }
    }

    /// <summary>
    /// Converts all relative paths in the model to absolute paths based on the workspace root
    /// </summary>
    /// <param name="model">The layout model to convert</param>
    /// <param name="workspaceRoot">The root workspace directory</param>
    public static void ConvertToAbsolutePaths(LayoutModel model, string workspaceRoot)
    {
        if (model == null || string.IsNullOrEmpty(workspaceRoot))
            return;

        // Normalize the workspace path
        workspaceRoot = Path.GetFullPath(workspaceRoot);
        // Same normalization as ConvertToRelativePaths, so a round trip resolves against the same
        // root.
        if (!workspaceRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            workspaceRoot += Path.DirectorySeparatorChar;

        // Convert FileName
        if (!string.IsNullOrEmpty(model.FileName) && !Path.IsPathRooted(model.FileName))
        {
            // Rooted paths are kept as they are. GetFullPath collapses dot segments, so root
            // C:\Work\ with ..\x.png gives C:\x.png.
            model.FileName = Path.GetFullPath(Path.Combine(workspaceRoot, model.FileName));
        }

        // Convert ThumbnailPath
        if (!string.IsNullOrEmpty(model.ThumbnailPath) && !Path.IsPathRooted(model.ThumbnailPath))
        {
            model.ThumbnailPath = Path.GetFullPath(Path.Combine(workspaceRoot, model.ThumbnailPath));
        }

        // Convert ScatterItems MediaPaths
        if (model.ScatterItems != null)
        {
            foreach (var item in model.ScatterItems)
            {
                if (!string.IsNullOrEmpty(item.MediaPath) && item.MediaType == MediaType.File && !Path.IsPathRooted(item.MediaPath))
                {
                    item.MediaPath = Path.GetFullPath(Path.Combine(workspaceRoot, item.MediaPath));
                }
            }
        }
    }

    /// <summary>
    /// Makes a path relative to a base path if it is under that base path
    /// </summary>
    private static string MakeRelativePathIfValid(string fromPath, string toPath)
    {
        // Null or empty input comes back unchanged, and so does a relative path.
        if (string.IsNullOrEmpty(toPath))
            return toPath;

        // If already relative, return as is
        if (!Path.IsPathRooted(toPath))
            return toPath;

        // Invalid path characters or a malformed Uri land in the catch. The original path is
        // returned, so conversion never throws.
        try
        {
            // Normalize both paths
            string normalizedToPath = Path.GetFullPath(toPath);
            string normalizedFromPath = Path.GetFullPath(fromPath);

            // Check if the target path is under the workspace root
            if (!normalizedToPath.StartsWith(normalizedFromPath, StringComparison.OrdinalIgnoreCase))
            {
                // Path is outside workspace, keep it absolute
                return toPath;
            }

            // Use Uri to compute relative path
            Uri fromUri = new Uri(normalizedFromPath);
            Uri toUri = new Uri(normalizedToPath);

            if (fromUri.Scheme != toUri.Scheme)
            {
                // Different schemes (e.g., file:// vs http://), can't make relative
                return toPath;
            }

            // MakeRelativeUri escapes characters and uses '/'. For example My%20Docs/a.pptx
            // becomes My Docs\a.pptx.
            string relativePath = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
            return relativePath.Replace('/', Path.DirectorySeparatorChar);
        }
        catch
        {
            // If anything fails, return original path
            return toPath;
        }
    }
}
}
