/*
 * Creates copies of dragged media items on a scatter view, and converts points and rectangles
 * between screen and scribble-sheet coordinates. Static fields hold, per mode (stage, scribble,
 * camera), the last drop position and bounds plus two override flags, and each reset method clears
 * one group. GenerateScatterItemFromFilePath finds the scatter view, picks a position, raises
 * override flags when an earlier drop is remembered, and calls AddScatterItemToScatterView. That
 * method builds a new view model matching the dragged item's type, may play the preview's drop
 * animation and record the drop position, copies shared state on the UI thread, then inserts the
 * copy.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Util = Fennedor.Helpers.IO.Util;

namespace Fennedor.Reactiv.Controls
{
    public class ScatterViewHelper
    {
        // Stage drag-drop last created scatter view item position and size based on last drag.
        public static Rect? LAST_STAGE_SCATTERITEM_BOUNDS;
        /// <summary>
        /// Set to the raw drop location when an animated drop finishes in Stage. Together with the
        /// bounds, it decides whether GenerateScatterItemFromFilePath raises both Stage override
        /// flags.
        /// </summary>
        public static Point? LAST_STAGE_SCATTER_POS;
        /// <summary>
        /// Raised together with the size flag in GenerateScatterItemFromFilePath, and lowered only
        /// by RESET_LAST_STAGE_ITEM_MANIPULATED.
        /// </summary>
        public static bool OVERRIDE_STAGE_POS_FLAG;
        public static bool OVERRIDE_STAGE_SIZE_FLAG;

        // Scribble drag-drop last created scatter view item position and size based on last drag.
        public static Rect? LAST_SCRIBBLE_SCATTERITEM_BOUNDS;
        /// <summary>
        /// Unlike the Stage and camera positions, this is stored in sheet coordinates via
        /// NormalizedPosition. A reader needs DenormalizedPosition to get screen coordinates back.
        /// </summary>
        public static Point? LAST_SCRIBBLE_SCATTER_POS;
        /// <summary>
        /// Raised with the size flag only when a Scribble item is placed without a position
        /// override, both the last position and the bounds are set, and the item is not a sticky
        /// note. Lowered only by the Scribble reset.
        /// </summary>
        public static bool OVERRIDE_SCRIBBLE_POS_FLAG;
        public static bool OVERRIDE_SCRIBBLE_SIZE_FLAG;

        // Camera drag-drop last created scatter view item position and size based on last drag.
        public static Rect? LAST_CAMERA_SCATTERITEM_BOUNDS;
        /// <summary>
        /// Set for webcam items that are not capture devices when they are dropped with an animated
        /// preview in Stage or Scribble. In both apps it holds the raw drop location.
        /// </summary>
        public static Point? LAST_CAMERA_SCATTER_POS;
        public static bool OVERRIDE_CAMERA_POS_FLAG;
        public static bool OVERRIDE_CAMERA_SIZE_FLAG;

        // Toggle drag-drop clamp to viewport dimensions.
        public static bool CLAMP_DRAG_TO_VIEWPORT;

        // Max percent of viewport dimensions a stamper drag-drop item should clamped to.
        public const double DRAG_VIEWPORT_MAX_PERCENT = 0.75d;

        #region Stage Helper Functions

        /// <summary>
        /// Clearing position and bounds makes the Stage check in GenerateScatterItemFromFilePath
        /// fail until both are recorded again. Until then, later items keep their computed or
        /// overridden position without raising the flags.
        /// </summary>
        public static void RESET_LAST_STAGE_ITEM_MANIPULATED()
        {
            ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS = null;
            ScatterViewHelper.LAST_STAGE_SCATTER_POS = null;
            ScatterViewHelper.OVERRIDE_STAGE_POS_FLAG = false;
            ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG = false;
        }

        #endregion

        #region Scribble Helper Functions

        /// <summary>
        /// Same as the Stage reset, for the Scribble group: the Scribble check in
        /// GenerateScatterItemFromFilePath fails until both the position and the bounds are set
        /// again.
        /// </summary>
        public static void RESET_LAST_SCRIBBLE_ITEM_MANIPULATED()
        {
            ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS = null;
            ScatterViewHelper.LAST_SCRIBBLE_SCATTER_POS = null;
            ScatterViewHelper.OVERRIDE_SCRIBBLE_POS_FLAG = false;
            ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG = false;
        }

        #endregion

        #region Camera Helper Functions

        /// <summary>
        /// Returns the camera group to its unset state: no position, no bounds, and both flags
        /// lowered.
        /// </summary>
        public static void RESET_LAST_CAMERA_ITEM_MANIPULATED()
        {
            ScatterViewHelper.LAST_CAMERA_SCATTERITEM_BOUNDS = null;
            ScatterViewHelper.LAST_CAMERA_SCATTER_POS = null;
            ScatterViewHelper.OVERRIDE_CAMERA_POS_FLAG = false;
            ScatterViewHelper.OVERRIDE_CAMERA_SIZE_FLAG = false;
        }

        #endregion

        #region Common Helper Functions

        /// <summary>
        /// Maps a screen point into sheet coordinates by removing the sheet offset and then
        /// dividing by zoom. Example: offset (100, 50), zoom 2 and point (300, 250) give (100,
        /// 100). A null sheet returns the point unchanged. A zoom of 0 gives infinite or NaN
        /// coordinates, because double division does not throw.
        /// </summary>
        public static Point NormalizedPosition(ScribbleSheetViewModel scribbleSheetViewModel, Point point)
        {
            if (scribbleSheetViewModel == null)
                return point;

            return new Point(
                (point.X - scribbleSheetViewModel.SheetOffset.X) / scribbleSheetViewModel.Tools.CurrentZoomValue,
                (point.Y - scribbleSheetViewModel.SheetOffset.Y) / scribbleSheetViewModel.Tools.CurrentZoomValue);
        }

        /// <summary>
        /// Inverse of NormalizedPosition: scale by zoom first, then add the offset. With offset
        /// (100, 50) and zoom 2, (100, 100) maps back to (300, 250). A null sheet returns the point
        /// unchanged.
        /// </summary>
        public static Point DenormalizedPosition(ScribbleSheetViewModel scribbleSheetViewModel, Point point)
        {
            if (scribbleSheetViewModel == null)
                return point;

            return new Point(
                point.X * scribbleSheetViewModel.Tools.CurrentZoomValue + scribbleSheetViewModel.SheetOffset.X,
                point.Y * scribbleSheetViewModel.Tools.CurrentZoomValue + scribbleSheetViewModel.SheetOffset.Y);
        }

        /// <summary>
        /// Moves the corner the way NormalizedPosition does, but only scales the size, since width
        /// and height carry no offset. Example: offset (100, 50), zoom 2 and Rect(300, 250, 200,
        /// 100) give Rect(100, 100, 100, 50). A negative zoom makes the size negative, which the
        /// Rect constructor rejects with an exception.
        /// </summary>
        public static Rect NormalizedBounds(ScribbleSheetViewModel scribbleSheetViewModel, Rect rect)
        {
            if (scribbleSheetViewModel == null)
                return rect;

            return new Rect(
                (rect.X - scribbleSheetViewModel.SheetOffset.X) / scribbleSheetViewModel.Tools.CurrentZoomValue,
                (rect.Y - scribbleSheetViewModel.SheetOffset.Y) / scribbleSheetViewModel.Tools.CurrentZoomValue,
                rect.Width / scribbleSheetViewModel.Tools.CurrentZoomValue,
                rect.Height / scribbleSheetViewModel.Tools.CurrentZoomValue);
        }

        /// <summary>
        /// Inverse of NormalizedBounds: Rect(100, 100, 100, 50) with offset (100, 50) and zoom 2
        /// returns Rect(300, 250, 200, 100). A null sheet returns the rectangle unchanged.
        /// </summary>
        public static Rect DenormalizedBounds(ScribbleSheetViewModel scribbleSheetViewModel, Rect rect)
        {
            if (scribbleSheetViewModel == null)
                return rect;

            return new Rect(
                rect.X * scribbleSheetViewModel.Tools.CurrentZoomValue + scribbleSheetViewModel.SheetOffset.X,
                rect.Y * scribbleSheetViewModel.Tools.CurrentZoomValue + scribbleSheetViewModel.SheetOffset.Y,
                rect.Width * scribbleSheetViewModel.Tools.CurrentZoomValue,
                rect.Height * scribbleSheetViewModel.Tools.CurrentZoomValue);
        }

        /// <summary>
        /// Places mivm on the current app's scatter view, and does nothing when shellView is null.
        /// An explicit positionOverride wins; otherwise the position is the shell's centre from
        /// AdjustCameraPosition. The override flags are raised only when no override is given, so
        /// an explicit position leaves them as they were.
        /// </summary>
        public static void GenerateScatterItemFromFilePath(
            UserControl shellView,
            MediaItemViewModel mivm,
            Point? positionOverride = null)
        {
            if (shellView == null)
                return;

            Point? position = null;
            if (positionOverride != null)
                position = positionOverride;

            // Scribble
            if (AppInfo.Instance.CurrentApp == AppID.Scribble)
            {
                // In Scribble the target is the sheet's scatter view and the computed centre is in
                // sheet coordinates. Every other app uses the shell's PART_ScatterView.
                var sv = VisualUtility.FindChild(shellView, "Scribble_ScatterView") as ScatterView;
                position = position ?? ScatterViewHelper.AdjustCameraPosition(sv, shellView.ActualWidth, shellView.ActualHeight, shellView.RenderSize.Width, shellView.RenderSize.Height);

                // Example: a second image dropped in Scribble with no override, after an earlier
                // drop recorded both the last position and the bounds, raises both flags. A sticky
                // note or an explicit position raises neither.
                if (!positionOverride.HasValue
                    && ScatterViewHelper.LAST_SCRIBBLE_SCATTER_POS != null
                    && ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS != null
                    && !(mivm is StickyNoteViewModel))
                {
                    ScatterViewHelper.OVERRIDE_SCRIBBLE_POS_FLAG = true;
                    ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG = true;
                }

                // The callee is async void, so control returns here at its first await rather than
                // after the item is inserted. Only the library-tab sticky-note copy awaits.
                AddScatterItemToScatterView(position.Value, sv, mivm);
            }
            else
            {
                // This branch covers Stage and every other app, but only Stage gets the override
                // check below.
                var sv = VisualUtility.FindChild(shellView, "PART_ScatterView") as ScatterView;
                position = position ?? ScatterViewHelper.AdjustCameraPosition(sv, shellView.ActualWidth, shellView.ActualHeight, shellView.RenderSize.Width, shellView.RenderSize.Height);

                if (AppInfo.Instance.CurrentApp == AppID.Stage
                    && !positionOverride.HasValue
                    && ScatterViewHelper.LAST_STAGE_SCATTER_POS != null
                    && ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS != null
                    && !(mivm is StickyNoteViewModel))
                {
                    ScatterViewHelper.OVERRIDE_STAGE_POS_FLAG = true;
                    ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG = true;
                }

                AddScatterItemToScatterView(position.Value, sv, mivm);
            }
        }

        /// <summary>
        /// Builds a new view model for incomingVM by its type. Screen-mirror and webcam thumbnails
        /// become connection view models; images, videos, web pages, documents, spreadsheets and
        /// sticky notes get fresh instances. Any other type leaves newViewModel null, and nothing
        /// is added. After that it may play the preview's fade, records the drop position, copies
        /// shared state on the UI thread and inserts the copy.
        /// </summary>
        public static async void AddScatterItemToScatterView(
            Point dropLocation,
            ScatterView scatter,
            MediaItemViewModel incomingVM,
            DragDropPreviewBase dragDropPreviewControl = null,
            Action dragDropAnimCallback = null,
            Func<double, DoubleAnimation> animCallback = null)
        {
            // A missing item or scatter view ends the drop with nothing added.
            if (incomingVM == null || scatter == null)
                return;

            MediaItemViewModel newViewModel = null;

            // Store the original path for later.
            string incomingPath = incomingVM.AbsolutePath;

            // Cache whether current item can drag-drop for later.
            bool incomingItemCanDragDrop = incomingVM.CanDragDrop;

            if (incomingVM is ScreenMirrorThumbnailViewModel screenMirrorVM)
            {
                // Without the screen-mirror service the drop is abandoned and nothing is added.
                var screenMirrorSvc = Splat.Locator.Current.GetService<IScreenMirrorService>();
                if (screenMirrorSvc == null)
                    return;

                // Falls back to a lookup by ConnectionName when the id finds no live thumbnail of
                // this type.
                var conn = screenMirrorSvc.GetThumbnailViewModel(screenMirrorVM.ConnectionId) as ScreenMirrorThumbnailViewModel;
                if (conn == null)
                    conn = screenMirrorSvc.GetThumbnailViewModel(screenMirrorVM.ConnectionName) as ScreenMirrorThumbnailViewModel;

                // If thumbnail is not connected.
                if (conn == null)
                {
                    // Determine screen mirror connection type.
                    var connectionType = ScreenMirrorConnectionType.ALL;
                    // Icons other than the three listed leave the connection type as ALL.
                    switch (screenMirrorVM.IconKind)
                    {
                        case ReactivIconKind.ApplePrimary: connectionType = ScreenMirrorConnectionType.AIRPLAY; break;
                        case ReactivIconKind.GooglePrimary: connectionType = ScreenMirrorConnectionType.CHROMECAST; break;
                        case ReactivIconKind.MiracastPrimary: connectionType = ScreenMirrorConnectionType.MIRACAST; break;
                    }

                    // Create disconnected screen mirror placeholder.
                    newViewModel = ScreenMirrorConnectionViewModel.CreateDisconnectedPlaceholder(
                        screenMirrorVM.ConnectionId,
                        screenMirrorVM.ConnectionName,
                        connectionType);
                }
                // If thumbnail is already connected.
                else
                {
                    // A live connection gets a connection view model built from the thumbnail
                    // found by the service, not from the dragged one.
                    var connectionViewModel = new ScreenMirrorConnectionViewModel(conn);
                    newViewModel = connectionViewModel;

                    // Check if the connection already exists on the Scatter.
                    bool existsOnScatter = false;
                    // If the same ConnectionId is already on the canvas, the new copy takes that
                    // item's mute state and the matching volume icon, and the start-up mute
                    // settings below are skipped.
                    var connectionsOnScatter = scatter.MainCanvas.Children.Cast<ScatterViewItem>()
                        .Where(x => x.DataContext is ScreenMirrorConnectionViewModel);
                    foreach (var item in connectionsOnScatter)
                    {
                        if (connectionViewModel.ConnectionId == (item.DataContext as ScreenMirrorConnectionViewModel).ConnectionId)
                        {
                            connectionViewModel.IsMuted = (item.DataContext as ScreenMirrorConnectionViewModel).IsMuted;
                            connectionViewModel.VolumeIcon = connectionViewModel.IsMuted ? PackIconKind.VolumeOff : PackIconKind.VolumeHigh;
                            existsOnScatter = true;
                            break;
                        }
                    }

                    // For the first instance on this canvas, the mute default comes from the
                    // player settings for its connection type. With no settings, or with any other
                    // type, it starts unmuted.
                    if (!existsOnScatter)
                    {
                        var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
                        bool newMuted = false;
                        if (playerSettings != null)
                        {
                            if (connectionViewModel.ConnectionType == ScreenMirrorConnectionType.AIRPLAY)
                                newMuted = playerSettings.StartAirplayMuted;
                            else if (connectionViewModel.ConnectionType == ScreenMirrorConnectionType.MIRACAST)
                                newMuted = playerSettings.StartMiracastMuted;
                            else if (connectionViewModel.ConnectionType == ScreenMirrorConnectionType.CHROMECAST)
                                newMuted = playerSettings.StartChromecastMuted;
                        }
                        // Example: StartAirplayMuted is true and the view model is unmuted, so
                        // only IsMuted changes. If it is already muted, the volume is pushed
                        // directly as 0 and a ScreenMirrorVolumeEvent carrying 0 is published; an
                        // unmuted item gets 1.
                        if (connectionViewModel.IsMuted != newMuted)
                        {
                            connectionViewModel.IsMuted = newMuted;
                        }
                        else
                        {
                            int volume = newMuted ? 0 : 1;
                            screenMirrorSvc.SetVolume(connectionViewModel.ConnectionId, connectionViewModel.ConnectionType, volume);
                            MessageBus.Current.SendMessage(new ScreenMirrorVolumeEvent(connectionViewModel.ConnectionId, connectionViewModel.ConnectionType, volume));
                        }

                        // Only add the thumb to the active app screenmirror collection if it doesn't exist.
                        if (AppInfo.Instance.CurrentApp == AppID.PITCH)
                            conn.OnPITCHCanvas = true;
                        // The PITCH flag is set by its own check, while Stage and Scribble exclude
                        // each other.
                        if (AppInfo.Instance.CurrentApp == AppID.Stage)
                            conn.OnStageCanvas = true;
                        else if (AppInfo.Instance.CurrentApp == AppID.Scribble)
                            conn.OnScribbleCanvas = true;
                    }
                }
            }
            else if (incomingVM is WebcamThumbnailViewModel webcamThumbnailVM)
            {
                // Give/Override the incoming view model reference with WebcamConnectionViewModel
                newViewModel = new WebcamConnectionViewModel(webcamThumbnailVM);

                // Set is live background state
                ((WebcamConnectionViewModel)newViewModel).IsBgCamMode = webcamThumbnailVM.IsBgCamMode;

            }
            else if (incomingVM is ImageViewModel imageViewModel)
            {
                // Copies only paths and size fields here; zoom, position, page and id are copied
                // later on the UI thread.
                newViewModel = new ImageViewModel
                {
                    AbsolutePath = incomingVM.AbsolutePath,
                    OriginalPath = incomingVM.OriginalPath,
                    Width = imageViewModel.Width,
                    Height = imageViewModel.Height,
                    OriginalSize = imageViewModel.OriginalSize,
                    InitialMaxScreenPercent = imageViewModel.InitialMaxScreenPercent
                };
            }
            else if (incomingVM is VideoItemViewModel videoItemViewModel)
            {
                // Copies a new view model for the dragged video item
                newViewModel = new VideoItemViewModel();

                ((VideoItemViewModel)newViewModel).ShowControls = false;
                ((VideoItemViewModel)newViewModel).CurrentVideoTimeStamp = videoItemViewModel.CurrentVideoTimeStamp;
                ((VideoItemViewModel)newViewModel).Volume = videoItemViewModel.Volume;
                ((VideoItemViewModel)newViewModel).IsMuted = videoItemViewModel.IsMuted;
                ((VideoItemViewModel)newViewModel).Loop = videoItemViewModel.Loop;
            }
            else if (incomingVM is WebViewModel webViewModel)
            {
                // The web page is always 1920 by 1080, and its address is copied later on the UI
                // thread.
                newViewModel = new WebViewModel
                {
                    Width = 1920,
                    Height = 1080
                };
            }
            else if (incomingVM is DocumentViewModel)
            {
                newViewModel = new DocumentViewModel();
            }
            else if (incomingVM is SpreadsheetViewModel)
            {
                // The spreadsheet starts empty; workbook state and active sheet index are copied
                // after the type checks.
                newViewModel = new SpreadsheetViewModel();

            }
            else if (incomingVM is StickyNoteViewModel incomingVMSticky)
            {
                bool isImportingData = false;
                StickyNoteViewModel importStickyNoteData = null;

                // When the note is dragged from the Scribble library tab, the file is copied under
                // impersonation to a unique name with the .rsn extension in the item's save-as
                // folder. The copy overwrites any file already there, and it is skipped if the
                // source file is missing.
                bool isLibraryTab = AppInfo.Instance.CurrentLibraryTab == LibraryTabEnum.Scribble;

                var stickyNotePath = incomingVM.AbsolutePath;
                if (isLibraryTab)
                {
                    string fileName = System.IO.Path.GetFileName(incomingVM.AbsolutePath);
                    string dir = incomingVM.GetSaveAsFolder();
                    fileName = Util.GetUniqueFileName(fileName, null) + ".rsn";
                    stickyNotePath = System.IO.Path.Combine(dir, fileName);

                    await Workspace.Impersonate(async () =>
                    {
                        if (File.Exists(incomingVM.AbsolutePath))
                        {
                            await File.CopyAsync(incomingVM.AbsolutePath, stickyNotePath, true);
                        }
                    });
                }
                // From here on, the new item's path is the copy's path in the library case and the
                // dragged path otherwise.
                incomingPath = stickyNotePath;

                // Check if the sticky note has been already dragged onto the scribble for import
                foreach (var item in scatter.MainCanvas.Children)
                {
                    // A note already on the canvas with the same path is taken as the import
                    // source, and its text, colour and strokes are copied below.
                    var stickyVM = (item as ScatterViewItem).DataContext as StickyNoteViewModel;

                    if (stickyVM != null)
                    {
                        if (stickyVM.AbsolutePath == stickyNotePath)
                        {
                            isImportingData = true;
                            importStickyNoteData = stickyVM;
                            break;
                        }
                    }
                }

                // Create sticky note using optional dragged details
                var s = incomingVM as StickyNoteViewModel;
                // In the library case no source note is passed to the constructor, and the dragged
                // item ends up marked as not active on the canvas.
                if (isLibraryTab)
                {
                    s = null;
                    incomingItemCanDragDrop = false;
                }
                var vm = new StickyNoteViewModel(false, true, isImportingData, s)
                {
                    AbsolutePath = stickyNotePath,
                };

                // If it is a sticky note to be imported
                if (isImportingData)
                {
                    // IsSynchronizing stays true while text, background colour and strokes are
                    // copied from the note already on the canvas.
                    vm.IsSynchronizing = true;

                    vm.TextNote = importStickyNoteData.TextNote;
                    vm.AnnotationViewModel.SelectedStickyNoteBackgroundColour = importStickyNoteData.AnnotationViewModel.SelectedStickyNoteBackgroundColour;
                    vm.Strokes = importStickyNoteData.Strokes;

                    vm.IsSynchronizing = false;
                }

                // Loads the contents of a sticky note and applies to
                // this viewmodel
                vm.ResolveRelativePath();
                // The size is set after the path is resolved, so the default size is the final
                // value whatever ResolveRelativePath set.
                vm.Width = StickyNoteViewModel.DEFAULTWIDTH;
                vm.Height = StickyNoteViewModel.DEFAULTHEIGHT;
                newViewModel = vm;
            }

            if (newViewModel != null)
            {
                // ---------------------------------------------------
                // Check viewmodel for additional data to apply.

                if (incomingVM is SpreadsheetViewModel spreadSheetVM)
                {
                    // Applies only when both the old and the new item are spreadsheets, which the
                    // type checks above guarantee.
                    if (newViewModel is SpreadsheetViewModel newVM)
                    {
                        newVM.WorkbookState = spreadSheetVM.WorkbookState;
                        newVM.ActiveSheetIndex = spreadSheetVM.ActiveSheetIndex;
                    }
                }

                // ---------------------------------------------------
                // Drag-drop canvas preview callback animation.

                if (dragDropAnimCallback != null && animCallback != null)
                {
                    // The animation from animCallback(0) targets Opacity. With FillBehavior.Stop,
                    // the preview's opacity reverts once the storyboard ends. The Completed
                    // handler unsubscribes itself, so dragDropAnimCallback runs once per drop.
                    var animShrink = animCallback(0);

                    Storyboard.SetTargetProperty(animShrink, new PropertyPath(UIElement.OpacityProperty));
                    var canDropSb = new Storyboard() { FillBehavior = FillBehavior.Stop };
                    canDropSb.Children.Add(animShrink);
                    EventHandler handler = null;
                    handler = (s, args) =>
                    {
                        canDropSb.Completed -= handler;

                        dragDropAnimCallback?.Invoke();
                    };
                    canDropSb.Completed += handler;

                    // Animate drag-drop animation preview in call back.
                    if (dragDropPreviewControl != null)
                    {
                        dragDropPreviewControl.RenderTransformOrigin = new Point(0.5, 0.5);
                        // Without a preview control the storyboard never begins, so
                        // dragDropAnimCallback is not called and no drop position is recorded.
                        canDropSb.Begin(dragDropPreviewControl);

                        // Sticky notes never record a last position. Non-capture webcams record
                        // into the camera field; other items record into the Stage field raw or
                        // the Scribble field normalized. Example: a Scribble drop at (300, 250)
                        // with offset (100, 50) and zoom 2 stores (100, 100).
                        if (!(newViewModel is StickyNoteViewModel))
                        {
                            if (newViewModel is WebcamConnectionViewModel wvm && !wvm.IsCaptureDevice)
                            {
                                if (AppInfo.Instance.CurrentApp == AppID.Stage || AppInfo.Instance.CurrentApp == AppID.Scribble)
                                {
                                    LAST_CAMERA_SCATTER_POS = dropLocation;
                                }
                            }
                            else if (AppInfo.Instance.CurrentApp == AppID.Stage)
                            {
                                LAST_STAGE_SCATTER_POS = dropLocation;
                            }
                            else if (AppInfo.Instance.CurrentApp == AppID.Scribble)
                            {
                                var sheet = scatter.MainCanvas.DataContext as ScribbleSheetViewModel;
                                LAST_SCRIBBLE_SCATTER_POS = NormalizedPosition(sheet, dropLocation);
                            }
                        }
                    }
                }

                UIThreadHelper.Run(() =>
                {
                    // If viewmodel is NOT a WebcamConnectionViewModel or the incomingVM is NOT 
                    // being reloaded from an application layout, use the original zoom level,...
                    // as the webcam connection view model player shouldn't be zoomed
                    if (!(newViewModel is WebcamConnectionViewModel) || incomingVM.LoadedFromLayouts)
                    {
                        // Zoom is copied for every type except a webcam connection not loaded from
                        // a layout. A zoom scale of 0 or less becomes 1.0: -0.5 gives 1.0, while
                        // 2.5 stays 2.5.
                        double zoomScale = incomingVM.ZoomScale > 0.0 ? incomingVM.ZoomScale : 1.0;
                        double zoomCenterX = incomingVM.ZoomCenterX;
                        double zoomCenterY = incomingVM.ZoomCenterY;
                        newViewModel.ZoomScale = zoomScale;
                        newViewModel.ZoomCenterX = zoomCenterX;
                        newViewModel.ZoomCenterY = zoomCenterY;
                    }

                    // Copy the url/address on the new dragged item
                    if (incomingVM is WebViewModel incomingVMWeb)
                    {
                        if (newViewModel is WebViewModel newVMWeb)
                        {
                            newVMWeb.Address = incomingVMWeb.Address;
                        }
                    }

                    // Check if dragged media item should retain its exact current view model attribute
                    // on the actual dragged media view's properties

                    // Set and retain the currently viewing page
                    newViewModel.CurrentPage = incomingVM.CurrentPage;
                    newViewModel.IsHyperLinkMedia = incomingVM.IsHyperLinkMedia;
                    newViewModel.LoadedFromFile = incomingVM.LoadedFromFile;
                    newViewModel.ScaleToFitScatterView = incomingVM.ScaleToFitScatterView;

                    // Retain Tuio Managed State
                    newViewModel.IsTuioManaged = incomingVM.IsTuioManaged;

                    // Retain position, scale, rotation of the dragged item.
                    newViewModel.PositionX = incomingVM.PositionX;
                    newViewModel.PositionY = incomingVM.PositionY;
                    newViewModel.Scale = incomingVM.Scale;
                    newViewModel.Rotation = incomingVM.Rotation;
                    newViewModel.LoadedFromLayouts = incomingVM.LoadedFromLayouts;

                    // Restore state to initiate screen mirroring after/if media player has loaded.
                    newViewModel.PendingCastScreenContract = incomingVM.PendingCastScreenContract;

                    // Stored as given, not normalized, even in Scribble.
                    newViewModel.DropLocation = dropLocation;

                    // We're copying new media item w/ same url so need to restore...
                    // the current media player position
                    if (incomingVM is VideoItemViewModel incomingVideoVM)
                    {
                        if (newViewModel is VideoItemViewModel newVideoVM)
                        {
                            // Together with CurrentVideoTimeStamp, copied when the view model was
                            // built, this carries the dragged video's playback state over to the
                            // copy.
                            newVideoVM.MediaPlayerStatus = incomingVideoVM.MediaPlayerStatus;
                        }
                    }

                    // Set the absolute path to the media
                    newViewModel.AbsolutePath = incomingPath;

                    // Set the original path to the media
                    newViewModel.OriginalPath = incomingVM.OriginalPath;

                    // Copy the id and this the unique identification of the item on the scatter view.
                    newViewModel.Id = incomingVM.Id;

                    // Set scatter visibility state of the original dragged item
                    // to prevent drag-drop operation at the same time.
                    incomingVM.InstanceActiveOnCanvas = incomingItemCanDragDrop;
                });

                // Add the new copy to the scatter view.
                if (incomingVM.CanDragDrop)
                {
                    // Reads CanDragDrop again instead of the value cached at the start. A
                    // library-tab sticky note is therefore still inserted when the dragged item
                    // allows it, even though it was marked inactive above.
                    Utilities.InsertItemInItemsControl(scatter, newViewModel, 1, incomingVM.ZIndex);
                }
            }
        }

        /// <summary>
        /// In Scribble, returns the centre of the actual size plus the sheet offset, then divided
        /// by zoom: width 1000, height 800, offset (100, 50) and zoom 2 give (300, 225). Other apps
        /// return half the render size without reading sv, and the default arguments of 0 give (0,
        /// 0).
        /// </summary>
        public static Point AdjustCameraPosition(
            ScatterView sv, double actualWidth = 0, double actualHeight = 0, double rendorSizeWidth = 0, double rendorSizeHeight = 0)
        {
            double posX = 0;
            double posY = 0;
            if (AppInfo.Instance.CurrentApp == AppID.Scribble)
            {
                var sheet = sv.MainCanvas.DataContext as ScribbleSheetViewModel;
                posX = actualWidth * 0.5;
                posY = actualHeight * 0.5;
                posX += sheet.SheetOffset.X;
                posY += sheet.SheetOffset.Y;
                posX /= sheet.Tools.CurrentZoomValue;
                posY /= sheet.Tools.CurrentZoomValue;
            }
            else
            {
                posX = rendorSizeWidth * 0.5;
                posY = rendorSizeHeight * 0.5;
            }

            return new Point(posX, posY);
        }
    }

    #endregion
}
