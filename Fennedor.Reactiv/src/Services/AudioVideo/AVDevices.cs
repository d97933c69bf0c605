/*
 * Keeps one picture or video per camera on disk and in bindable properties. ITakeSnapshotInfo is
 * the dialog side of a snapshot. VideoSnapshot maps a device Id to files in a CameraSnapshots
 * folder beside the settings file: "<Id>.png" for the picture and "<Id>.<ext>" for a video. The
 * VideoDevice part reads, stores, replaces and clears those files. It does the file work on worker
 * threads and sets properties through UIThreadHelper. Storing a picture removes the video, while
 * storing a video keeps the picture.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// What the snapshot command needs from the dialog that asked for it: the mode to grab in,
    /// the countdown it shows, and where the snapshot goes.
    /// </summary>
    public interface ITakeSnapshotInfo
    {
        /// <summary>
        /// Passed to the render service when the command starts the camera.
        /// </summary>
        VideoRenderCameraMode Mode { get; }

        string ComboId { get; }

        bool ShowCountdown { get; set; }

        /// <summary>
        /// The command counts this down by one per second to 0 while ShowCountdown is true. A value
        /// of 0 or less means no wait.
        /// </summary>
        int Countdown { get; set; }

        /// <summary>
        /// These properties receive the command's new picture on the UI thread, with the video
        /// cleared.
        /// </summary>
        bool HasSnapshotImage { get; set; }

        System.Windows.Controls.Image SnapshotImage { get; set; }

        bool HasSnapshotVideo { get; set; }

        string SnapshotVideoPath { get; set; }
    }

    /// <summary>
    /// Where the picture (or video) shown for a camera while it is muted or not rendering is kept:
    /// one file per device id in the app's common data folder.
    /// </summary>
    public static class VideoSnapshot
    {
        /// <summary>
        /// "CameraSnapshots" next to the settings file (the app's common data folder); null while
        /// the settings are not loaded.
        /// </summary>
        public static string Folder
        {
            get
            {
                var settingsFile = Locator.Current.GetService<PlayerSettings>()?.FilePath;
                // Also null when PlayerSettings is not registered; every path below then becomes
                // null too.
                return string.IsNullOrEmpty(settingsFile) ? null : Path.Combine(Path.GetDirectoryName(settingsFile), "CameraSnapshots");
            }
        }

        public static string GetImagePath(string deviceId) => Folder == null ? null : Path.Combine(Folder, deviceId + ".png");

        /// <summary>
        /// extension must include its dot, as Path.GetExtension returns it: Id cam1 with ".mp4"
        /// gives cam1.mp4 inside Folder.
        /// </summary>
        public static string GetVideoPath(string deviceId, string extension) => Folder == null ? null : Path.Combine(Folder, deviceId + extension);

        public static string FindVideoPath(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId) || Folder == null || !Directory.Exists(Folder))
                return null;
            // Any file named Id plus an extension other than .png counts as the video. If there
            // are several, enumeration order decides which one is returned.
            return Directory.EnumerateFiles(Folder, deviceId + ".*")
                .FirstOrDefault(f => !string.Equals(Path.GetExtension(f), ".png", StringComparison.OrdinalIgnoreCase));
        }

        internal static System.Windows.Controls.Image LoadImage(string path)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully and releases it, so it can be overwritten or deleted
            // afterwards. IgnoreImageCache makes a rewritten file at the same path load anew.
            // Freeze lets a bitmap built on a worker thread be used on the UI thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return new System.Windows.Controls.Image { Source = bitmap, Stretch = System.Windows.Media.Stretch.Uniform };
        }
    }

    /// <summary>
    /// The snapshot part of a camera: the picture (or video) shown while the camera is muted or
    /// not rendering. It is kept on the system's device object (a slot's Device), so every view of
    /// the camera shows the same one, and stored on disk under the device id.
    /// </summary>
    public partial class VideoDevice
    {
        private System.Windows.Controls.Image snapshotImage;
        private string snapshotVideoPath;
        private bool hasSnapshotImage;
        private bool hasSnapshotVideo;
        private ReactiveCommand<ITakeSnapshotInfo, bool> takeSnapshotCommand;

        /// <summary>
        /// Snapshot state is kept out of JSON; LoadStoredSnapshot rebuilds it from disk.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Controls.Image SnapshotImage { get => snapshotImage; set => this.RaiseAndSetIfChanged(ref snapshotImage, value); }

        [JsonIgnore]
        public string SnapshotVideoPath { get => snapshotVideoPath; set => this.RaiseAndSetIfChanged(ref snapshotVideoPath, value); }

        [JsonIgnore]
        public bool HasSnapshotImage { get => hasSnapshotImage; set => this.RaiseAndSetIfChanged(ref hasSnapshotImage, value); }

        [JsonIgnore]
        public bool HasSnapshotVideo { get => hasSnapshotVideo; set => this.RaiseAndSetIfChanged(ref hasSnapshotVideo, value); }

        /// <summary>
        /// Counts down from the info's countdown, grabs one frame in the info's mode and keeps it
        /// as this camera's snapshot picture.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<ITakeSnapshotInfo, bool> TakeSnapshotCommand => takeSnapshotCommand ??= ReactiveCommand.CreateFromTask<ITakeSnapshotInfo, bool>(TakeSnapshotAsync);

        /// <summary>
        /// Reads the snapshot stored for this device, if any.
        /// </summary>
        public void LoadStoredSnapshot()
        {
            // Failures are logged as warnings and not rethrown; whatever was set before the
            // failure stays.
            try
            {
                var image = VideoSnapshot.GetImagePath(Id);
                // A null path (settings not loaded) or a missing file leaves the picture
                // properties unchanged.
                if (image != null && File.Exists(image))
                {
                    UIThreadHelper.Run(() =>
                    {
                        SnapshotImage = VideoSnapshot.LoadImage(image);
                        HasSnapshotImage = true;
                    });
                }
                // Unlike the picture properties, the video properties are set on the calling
                // thread.
                var video = VideoSnapshot.FindVideoPath(Id);
                if (video != null)
                {
                    SnapshotVideoPath = video;
                    HasSnapshotVideo = true;
                }
            }
            catch (Exception ex)
            {
                this.Log().Warn(ex, "Camera snapshot could not be read");
            }
        }

        public Task<bool> SetImage(string filePath)
        {
            return Task.Run(() =>
            {
                try
                {
                    // With Folder null this throws, and the catch returns false, so nothing is
                    // stored before the settings are loaded.
                    Directory.CreateDirectory(VideoSnapshot.Folder);
                    var target = VideoSnapshot.GetImagePath(Id);
                    // Any format the WPF decoders read is accepted. Only the first frame is kept
                    // and re-encoded as PNG, so a JPEG becomes Id.png.
                    var decoder = BitmapDecoder.Create(new Uri(filePath), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(decoder.Frames[0]);
                    using (var stream = File.Create(target))
                        encoder.Save(stream);
                    // Runs only after the PNG is written, so a failed save keeps the old video.
                    DeleteVideo();
                    UIThreadHelper.Run(() =>
                    {
                        SnapshotVideoPath = null;
                        HasSnapshotVideo = false;
                        SnapshotImage = VideoSnapshot.LoadImage(target);
                        HasSnapshotImage = true;
                    });
                    return true;
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex, "Camera snapshot image could not be stored");
                    return false;
                }
            });
        }

        public Task<bool> SetVideo(string filePath)
        {
            return Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(VideoSnapshot.Folder);
                    // The old video goes first, because a new one with a different extension would
                    // leave two files for FindVideoPath to choose from.
                    DeleteVideo();
                    var target = VideoSnapshot.GetVideoPath(Id, Path.GetExtension(filePath));
                    // Overwrites a file of the same name; the picture is left in place.
                    File.Copy(filePath, target, true);
                    UIThreadHelper.Run(() =>
                    {
                        SnapshotVideoPath = target;
                        HasSnapshotVideo = true;
                    });
                    return true;
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex, "Camera snapshot video could not be stored");
                    return false;
                }
            });
        }

        public Task ResetImage()
        {
            return Task.Run(() =>
            {
                try
                {
                    var image = VideoSnapshot.GetImagePath(Id);
                    if (File.Exists(image))
                        File.Delete(image);
                    DeleteVideo();
                }
                catch (Exception ex)
                {
                    this.Log().Warn(ex, "Camera snapshot could not be deleted");
                }
                // Runs after the catch, so the properties are cleared even when a file could not
                // be deleted.
                UIThreadHelper.Run(() =>
                {
                    SnapshotImage = null;
                    HasSnapshotImage = false;
                    SnapshotVideoPath = null;
                    HasSnapshotVideo = false;
                });
            });
        }

        private void DeleteVideo()
        {
            // Deletion errors are not caught here, so they reach the caller.
            var video = VideoSnapshot.FindVideoPath(Id);
            if (video != null)
                File.Delete(video);
        }

        private async Task<bool> TakeSnapshotAsync(ITakeSnapshotInfo info)
        {
            var renderService = Locator.Current.GetService<IVideoRenderService>();
            // These checks return false before any countdown or camera start.
            if (renderService == null || info == null || VideoSnapshot.Folder == null)
                return false;

            info.ShowCountdown = true;
            // Example: Countdown 3 waits three seconds, showing 2, 1 and 0, and the info ends with
            // Countdown 0.
            while (info.Countdown > 0)
            {
                await Task.Delay(1000);
                info.Countdown--;
            }
            info.ShowCountdown = false;

            // A failed start returns false here, before the try, so StopCameraRenderingAsync is
            // called only after a start that succeeded.
            var start = await renderService.StartCameraRenderingAsync(Moniker, info.Mode);
            if (start.Failed)
                return false;
            try
            {
                // The first frames of a camera are often dark; the grab waits for the picture.
                await Task.Delay(500);
                var target = VideoSnapshot.GetImagePath(Id);
                var saved = UIThreadHelper.Run(() =>
                {
                    // The frame is read and encoded on the UI thread, which owns the rendered
                    // Image. A visual that is not an Image with a BitmapSource gives false.
                    if (start.Visual is not System.Windows.Controls.Image image || image.Source is not BitmapSource frame)
                        return false;
                    Directory.CreateDirectory(VideoSnapshot.Folder);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(frame));
                    using (var stream = File.Create(target))
                        encoder.Save(stream);
                    return true;
                });
                if (!saved)
                    return false;

                // The video is removed only once the picture is saved. A deletion failure escapes
                // as an exception after rendering is stopped.
                DeleteVideo();
                UIThreadHelper.Run(() =>
                {
                    info.SnapshotVideoPath = null;
                    info.HasSnapshotVideo = false;
                    info.SnapshotImage = VideoSnapshot.LoadImage(target);
                    info.HasSnapshotImage = true;
                });
                return true;
            }
            finally
            {
                // Stops the camera whether the grab saved, returned false or threw.
                await renderService.StopCameraRenderingAsync(Moniker);
            }
        }
    }
}
