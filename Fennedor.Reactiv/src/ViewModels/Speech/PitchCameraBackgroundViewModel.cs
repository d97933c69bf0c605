using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using ReactiveUI;
using Fennedor.Reactiv.Events;

namespace Fennedor.Reactiv.ViewModels.Speech
{
    /// <summary>
    /// What the camera background behind the stage shows.
    /// </summary>
    public enum PitchCameraBackgroundType
    {
        Empty,
        Video,
        PitchWebCam,
        BackgroundWebCam
    }

    /// <summary>
    /// The camera shown full size behind the stage: in a PITCH speech (PitchWebCam) or as the
    /// STAGE blackboard background (BackgroundWebCam). StartCommand takes a webcam connection and
    /// reports whether it is shown; StopCommand clears it. The zoom of the background is kept
    /// here and written back to the camera item with SaveZoomSettings.
    /// </summary>
    public class PitchCameraBackgroundViewModel : MediaItemViewModel, IBackgroundViewModel
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private IDisposable snapshotDisp;

        public PitchCameraBackgroundViewModel()
        {
            StartCommand = ReactiveCommand.Create<WebcamConnectionViewModel, bool>(connection =>
            {
                if (connection == null)
                {
                    return false;
                }

                WebcamConnection = connection;
                // The background shows the camera's snapshot video until the live video runs.
                snapshotDisp?.Dispose();
                snapshotDisp = connection.WhenAnyValue(x => x.SnapshotVideoPath)
                    .Subscribe(path => SnapshotVideoPath = path);

                // A camera item restores the zoom it was saved with.
                ZoomScale = connection.ZoomScale > 0 ? connection.ZoomScale : 1.0;
                ZoomCenterNormalized = connection.ZoomScale > 0 ? new Point(connection.ZoomCenterX, connection.ZoomCenterY) : new Point(0.5, 0.5);

                var inStage = AppInfo.Instance.CurrentApp == AppID.Stage;
                BackgroundType = inStage ? PitchCameraBackgroundType.BackgroundWebCam : PitchCameraBackgroundType.PitchWebCam;
                STAGE_BgCamShowing = inStage;
                return true;
            }).DisposeWith(disposables);

            StopCommand = ReactiveCommand.Create(() =>
            {
                snapshotDisp?.Dispose();
                snapshotDisp = null;
                SnapshotVideoPath = null;
                WebcamConnection = null;
                BackgroundType = PitchCameraBackgroundType.Empty;
                STAGE_BgCamShowing = false;
            }).DisposeWith(disposables);
        }

        public ReactiveCommand<WebcamConnectionViewModel, bool> StartCommand { get; }

        public ReactiveCommand<Unit, Unit> StopCommand { get; }

        private WebcamConnectionViewModel _WebcamConnection;

        public WebcamConnectionViewModel WebcamConnection
        {
            get => _WebcamConnection;
            private set => this.RaiseAndSetIfChanged(ref _WebcamConnection, value);
        }

        /// <summary>
        /// The moniker of the camera shown, or null.
        /// </summary>
        public string ConnectMoniker => WebcamConnection?.ConnectionMoniker;

        private PitchCameraBackgroundType _BackgroundType = PitchCameraBackgroundType.Empty;

        public PitchCameraBackgroundType BackgroundType
        {
            get => _BackgroundType;
            set => this.RaiseAndSetIfChanged(ref _BackgroundType, value);
        }

        private SpeechAlignType _AlignType = SpeechAlignType.SpeechDualLeft;

        public SpeechAlignType AlignType
        {
            get => _AlignType;
            set => this.RaiseAndSetIfChanged(ref _AlignType, value);
        }

        private bool _STAGE_BgCamShowing;

        public bool STAGE_BgCamShowing
        {
            get => _STAGE_BgCamShowing;
            set => this.RaiseAndSetIfChanged(ref _STAGE_BgCamShowing, value);
        }

        private string _SnapshotVideoPath;

        public string SnapshotVideoPath
        {
            get => _SnapshotVideoPath;
            set => this.RaiseAndSetIfChanged(ref _SnapshotVideoPath, value);
        }

        private Point _ZoomCenterNormalized = new Point(0.5, 0.5);

        /// <summary>
        /// The zoom centre in 0..1 of the background's width and height.
        /// </summary>
        public Point ZoomCenterNormalized
        {
            get => _ZoomCenterNormalized;
            set => this.RaiseAndSetIfChanged(ref _ZoomCenterNormalized, value);
        }

        /// <summary>
        /// Writes the background zoom onto the camera item, so a saved layout or the next start
        /// of this camera shows the same part of the picture.
        /// </summary>
        public void SaveZoomSettings(WebcamConnectionViewModel connection)
        {
            if (connection == null)
            {
                return;
            }

            connection.ZoomScale = ZoomScale;
            connection.ZoomCenterX = ZoomCenterNormalized.X;
            connection.ZoomCenterY = ZoomCenterNormalized.Y;
        }

        /// <summary>
        /// Applies the zoom stored with a workspace layout. A scale of 0 or less (nothing stored)
        /// resets to the whole picture.
        /// </summary>
        public void RestoreWorkspaceZoom(double zoomScale, Point zoomCenter)
        {
            if (zoomScale <= 0)
            {
                ZoomScale = 1.0;
                ZoomCenterNormalized = new Point(0.5, 0.5);
                return;
            }

            ZoomScale = zoomScale;
            ZoomCenterNormalized = zoomCenter;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                snapshotDisp?.Dispose();
                disposables.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
