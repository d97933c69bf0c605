/*
 * Turns a saved ScatterItemModel layout entry back into a view model for the stage.
 * CreateViewModel dispatches on MediaType: camera and capture entries are matched to devices in
 * PlayerSettings, mirror entries are looked up in IScreenMirrorService, and every other entry is
 * classified by its file path. Each builder copies position, scale, rotation and z-order from the
 * model and sets LoadedFromFile. A null result means the entry could not be restored: a null
 * model, an empty path, an unrecognised file kind, or no matching camera or capture device.
 */
using System;
using System.Linq;
using Splat;
using Fennedor.Controls;
using Fennedor.Reactiv;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;

internal static class StageLayoutContentFactory
{
    internal static MediaItemViewModel CreateViewModel(ScatterItemModel scatterModel)
    {
        if (scatterModel == null)
            return null;

        switch (scatterModel.MediaType)
        {
            // AVCaptureCamera goes to the webcam builder, which searches
            // ConferenceDeviceCollection. CaptureDevice goes to CreateAVCaptureViewModel, which
            // searches CaptureDeviceCollection.
            case LayoutModel.MediaType.AVCaptureCamera:
                return CreateWebcamViewModel(scatterModel);
            case LayoutModel.MediaType.CaptureDevice:
                return CreateAVCaptureViewModel(scatterModel);
            case LayoutModel.MediaType.AirplayMirror:
            case LayoutModel.MediaType.ChromecastMirror:
            case LayoutModel.MediaType.MiracastMirror:
                return CreateScreenMirrorViewModel(scatterModel);
            default:
                return CreateMediaViewModel(scatterModel);
        }
    }

    internal static MediaItemViewModel CreateMediaViewModel(ScatterItemModel scatterModel)
    {
        // With no path there is nothing to classify, so the entry is dropped.
        if (scatterModel == null || string.IsNullOrEmpty(scatterModel.MediaPath))
            return null;

        MediaItemViewModel mediaViewModel = null;

        // The checks run in order and the first match wins, so a path accepted by several
        // predicates gets the earliest type. A path accepted by none leaves mediaViewModel null,
        // skips all copying and returns null.
        if (ReactivSuite.IsImageFile(scatterModel.MediaPath))
            mediaViewModel = new ImageViewModel();
        else if (ReactivSuite.IsDocumentFile(scatterModel.MediaPath))
            mediaViewModel = new DocumentViewModel();
        else if (ReactivSuite.IsVideoFile(scatterModel.MediaPath))
            mediaViewModel = new VideoItemViewModel();
        else if (ReactivSuite.IsWebFile(scatterModel.MediaPath))
            mediaViewModel = new WebViewModel();
        else if (ReactivSuite.IsExcelFile(scatterModel.MediaPath))
            mediaViewModel = new SpreadsheetViewModel();
        else if (ReactivSuite.IsStickyNoteFile(scatterModel.MediaPath))
            mediaViewModel = new StickyNoteViewModel(false, false, false, null);

        if (mediaViewModel != null)
        {
            // OriginalPath and AbsolutePath both receive the same saved MediaPath.
            mediaViewModel.OriginalPath = scatterModel.MediaPath;
            mediaViewModel.CurrentPage = scatterModel.CurrentPage;
            mediaViewModel.AbsolutePath = scatterModel.MediaPath;

            mediaViewModel.IsHyperLinkMedia = scatterModel.IsHyperLinkMedia;
            mediaViewModel.ZoomCenterX = scatterModel.ZoomCenterX;
            mediaViewModel.ZoomCenterY = scatterModel.ZoomCenterY;
            // A non-positive saved zoom falls back to 1; for example, 0 or -1 become 1, while 2.5
            // stays 2.5.
            mediaViewModel.ZoomScale = scatterModel.ZoomScale > 0 ? scatterModel.ZoomScale : 1;
            mediaViewModel.PositionX = scatterModel.Position.X;
            mediaViewModel.PositionY = scatterModel.Position.Y;
            mediaViewModel.Scale = scatterModel.Scale;
            mediaViewModel.Rotation = scatterModel.Rotation;
            mediaViewModel.ZIndex = scatterModel.ZIndex;
            mediaViewModel.LoadedFromFile = true;

            if (mediaViewModel is VideoItemViewModel videoViewModel)
            {
                videoViewModel.CurrentVideoTimeStamp = scatterModel.VideoTimeStamp;
                videoViewModel.Volume = scatterModel.VideoVolume;
                videoViewModel.IsMuted = scatterModel.VideoMuted;
                videoViewModel.Loop = scatterModel.VideoLoop;
                // Only a stored integer equal to Play restores playback. Every other value,
                // including ones outside the enum, becomes Pause.
                videoViewModel.MediaPlayerStatus = scatterModel.VideoPlayerStatus == (int)MediaPlayerStatus.Play ? MediaPlayerStatus.Play : MediaPlayerStatus.Pause;
            }

            // An empty saved URL leaves Address as the new WebViewModel set it.
            if (mediaViewModel is WebViewModel webViewModel && !string.IsNullOrEmpty(scatterModel.BrowserCurrentUrl))
                webViewModel.Address = scatterModel.BrowserCurrentUrl;

            if (mediaViewModel is SpreadsheetViewModel spreadsheetViewModel)
            {
                // A negative index is treated as unset and leaves ActiveSheetIndex unchanged. A
                // null workbook state is handled the same way.
                if (scatterModel.SpreadsheetActiveSheetIndex >= 0)
                    spreadsheetViewModel.ActiveSheetIndex = scatterModel.SpreadsheetActiveSheetIndex;
                if (scatterModel.SpreadsheetWorkbookState != null)
                    spreadsheetViewModel.WorkbookState = scatterModel.SpreadsheetWorkbookState;
            }
        }

        return mediaViewModel;
    }

    internal static WebcamThumbnailViewModel CreateWebcamViewModel(ScatterItemModel scatterModel)
    {
        var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
        // The lookup tries the saved moniker first and then falls back to the device name, so an
        // entry whose moniker matches no device can still match by name. If several devices match,
        // the first one wins. With no match at all, the camera is not restored.
        var deviceCombo = playerSettings.ConferenceDeviceCollection.FirstOrDefault(x =>
            x.Video.Moniker == scatterModel.DeviceMoniker)
            ?? playerSettings.ConferenceDeviceCollection.FirstOrDefault(x =>
                x.Video.Name == scatterModel.DeviceName);

        if (deviceCombo == null)
            return null;

        var zoomScale = scatterModel.ZoomScale > 0 ? scatterModel.ZoomScale : 1;
        var zoomCenterX = scatterModel.ZoomCenterX;
        var zoomCenterY = scatterModel.ZoomCenterY;
        // The resolved zoom is also written as defaults onto the device entry found in
        // PlayerSettings, not only onto the new view model.
        deviceCombo.DefaultZoomScale = zoomScale;
        deviceCombo.DefaultZoomCenterX = zoomCenterX;
        deviceCombo.DefaultZoomCenterY = zoomCenterY;

        var webcamViewModel = new WebcamThumbnailViewModel(deviceCombo)
        {
            Name = scatterModel.DeviceName,
            PositionX = scatterModel.Position.X,
            PositionY = scatterModel.Position.Y,
            Scale = scatterModel.Scale,
            Rotation = scatterModel.Rotation,
            ZoomCenterX = zoomCenterX,
            ZoomCenterY = zoomCenterY,
            ZoomScale = zoomScale,
            ZIndex = scatterModel.ZIndex,
            LoadedFromFile = true,
            IsBgCamMode = scatterModel.CamInBGMode,
        };

        return webcamViewModel;
    }

    internal static WebcamThumbnailViewModel CreateAVCaptureViewModel(ScatterItemModel scatterModel)
    {
        var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
        // This uses the same moniker-then-name lookup as the webcam builder, but over
        // CaptureDeviceCollection. Zoom is not restored here, and IsBgCamMode is always false.
        var deviceCombo = playerSettings.CaptureDeviceCollection.FirstOrDefault(x =>
            x.Video.Moniker == scatterModel.DeviceMoniker)
            ?? playerSettings.CaptureDeviceCollection.FirstOrDefault(x =>
                x.Video.Name == scatterModel.DeviceName);

        if (deviceCombo == null)
            return null;

        var webcamViewModel = new WebcamThumbnailViewModel(deviceCombo)
        {
            Name = scatterModel.DeviceName,
            PositionX = scatterModel.Position.X,
            PositionY = scatterModel.Position.Y,
            Scale = scatterModel.Scale,
            Rotation = scatterModel.Rotation,
            ZIndex = scatterModel.ZIndex,
            LoadedFromFile = true,
            IsBgCamMode = false,
        };

        return webcamViewModel;
    }

    internal static ScreenMirrorThumbnailViewModel CreateScreenMirrorViewModel(ScatterItemModel scatterModel)
    {
        if (scatterModel == null)
            return null;

        var screenMirrorService = Splat.Locator.Current.GetService<IScreenMirrorService>();
        BaseThumbnailViewModel matchingClient = null;

        // If the service is missing, matchingClient stays null, but a view model is still built
        // further down.
        switch (scatterModel.MediaType)
        {
            case LayoutModel.MediaType.AirplayMirror:
                if (screenMirrorService != null)
                    matchingClient = screenMirrorService.AirplayClients
                        .FirstOrDefault(x => x.ConnectionId == scatterModel.MediaPath);
                break;
            case LayoutModel.MediaType.ChromecastMirror:
                if (screenMirrorService != null)
                    matchingClient = screenMirrorService.ChromecastClients
                        .FirstOrDefault(x => x.ConnectionName == scatterModel.DeviceName);
                break;
            case LayoutModel.MediaType.MiracastMirror:
                if (screenMirrorService != null)
                    matchingClient = screenMirrorService.MiracastClients
                        .FirstOrDefault(x => x.ConnectionId == scatterModel.MediaPath);
                break;
            default:
                return null;
        }

        // Only Id is taken from the matched client, and only when that client is a
        // ScreenMirrorThumbnailViewModel. Otherwise Id is a new Guid, so the restored item is not
        // tied to a live client.
        var source = matchingClient as ScreenMirrorThumbnailViewModel;
        var connectionName = scatterModel.DeviceName;
        // A blank device name falls back to the path; for example, name "" with path "abc" gives
        // ConnectionName "abc".
        if (string.IsNullOrWhiteSpace(connectionName))
            connectionName = scatterModel.MediaPath;

        // UnknownDevice is never kept, because the earlier switch has already returned null for
        // any media type not handled below.
        ReactivIconKind iconKind = ReactivIconKind.UnknownDevice;
        switch (scatterModel.MediaType)
        {
            case LayoutModel.MediaType.AirplayMirror:
                iconKind = ReactivIconKind.HotspotIcon;
                break;
            case LayoutModel.MediaType.ChromecastMirror:
                iconKind = ReactivIconKind.ChromecastIcon;
                break;
            case LayoutModel.MediaType.MiracastMirror:
                iconKind = ReactivIconKind.WifiIcon;
                break;
        }

        var viewModel = new ScreenMirrorThumbnailViewModel
        {
            Id = source?.Id ?? Guid.NewGuid(),
            ConnectionId = scatterModel.MediaPath,
            ConnectionName = connectionName,
            IconKind = iconKind,
            OriginalPath = scatterModel.MediaPath,
            AbsolutePath = scatterModel.MediaPath,
            PositionX = scatterModel.Position.X,
            PositionY = scatterModel.Position.Y,
            Scale = scatterModel.Scale,
            Rotation = scatterModel.Rotation,
            ZIndex = scatterModel.ZIndex,
            LoadedFromFile = true,
        };

        return viewModel;
    }
}
