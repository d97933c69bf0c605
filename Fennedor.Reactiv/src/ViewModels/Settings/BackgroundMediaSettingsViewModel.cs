/*
 * Lists the background videos of a folder and keeps the chosen one in the player settings. The
 * constructor fills BackgroundVideos once from FindBackgroundVideos and preselects the entry whose
 * path matches the stored setting. Setting SelectedBackgroundVideo writes a different path back
 * and saves it.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for the launcher's background video. The choices are the videos in the
    /// application's Backgrounds folder, each shown by the image of the same name beside it
    /// (video.mp4 + video.png/.jpg); the chosen video is stored as PlayerSettings.LauncherBackground,
    /// which the launcher follows.
    /// </summary>
    public class BackgroundMediaSettingsViewModel : SettingsSelectionBase
    {
        public static readonly string[] VideoExtensions = { ".mp4", ".wmv", ".mov", ".avi" };
        public static readonly string[] ThumbnailExtensions = { ".png", ".jpg", ".jpeg" };

        /// <summary>
        /// Scans the Backgrounds folder under the application's base directory; the other
        /// constructor takes any folder.
        /// </summary>
        public BackgroundMediaSettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
            : this(playerSettings, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backgrounds"))
        {
        }

        public BackgroundMediaSettingsViewModel(PlayerSettings playerSettings, string backgroundsFolder)
            : base(playerSettings, "BackgroundMedia", "BackgroundMediaIcon", true)
        {
            BackgroundsFolder = backgroundsFolder;
            BackgroundVideos = new ObservableCollection<BackgroundVideo>(FindBackgroundVideos(backgroundsFolder));
            // Assigned to the field rather than the property, so the initial selection raises no
            // change and saves nothing; when no path matches, case-insensitively, nothing is
            // selected.
            selectedBackgroundVideo = BackgroundVideos.FirstOrDefault(v =>
                string.Equals(v.VideoPath, playerSettings.LauncherBackground, StringComparison.OrdinalIgnoreCase));
        }

        public string BackgroundsFolder { get; }

        public ObservableCollection<BackgroundVideo> BackgroundVideos { get; }

        private BackgroundVideo selectedBackgroundVideo;
        public BackgroundVideo SelectedBackgroundVideo
        {
            get => selectedBackgroundVideo;
            set
            {
                this.RaiseAndSetIfChanged(ref selectedBackgroundVideo, value);
                // A null selection leaves the stored background as it is, and settings are saved
                // only when the path actually changes.
                if (value != null && PlayerSettings.LauncherBackground != value.VideoPath)
                {
                    PlayerSettings.LauncherBackground = value.VideoPath;
                    PlayerSettings.Save();
                }
            }
        }

        /// <summary>
        /// Videos of the folder in name order; a video without an image of its name is left out
        /// (the page shows thumbnails only).
        /// </summary>
        public static BackgroundVideo[] FindBackgroundVideos(string folder)
        {
            // A missing or empty folder path gives an empty list instead of an exception.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return new BackgroundVideo[0];

            try
            {
                // Extensions are lowercased before the lookup, so "Intro.MP4" counts as a video;
                // names are sorted ignoring case.
                var videos = Directory.EnumerateFiles(folder)
                    .Where(f => VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var result = new System.Collections.Generic.List<BackgroundVideo>();
                foreach (var video in videos)
                {
                    // Image extensions are tried in the listed order, so with both intro.png and
                    // intro.jpg beside intro.mp4, intro.png is used.
                    string thumbnail = ThumbnailExtensions
                        .Select(ext => Path.ChangeExtension(video, ext))
                        .FirstOrDefault(File.Exists);
                    if (thumbnail != null)
                    {
                        // result.Count is the position this video takes in the returned array,
                        // counting only the videos kept.
                        result.Add(new BackgroundVideo(thumbnail, video, result.Count));
                    }
                }
                return result.ToArray();
            }
            catch (Exception e)
            {
                // Any failure while listing is logged and yields an empty list, so the page shows
                // no choices.
                LogHost.Default.Error(e, "Background videos could not be listed: " + folder);
                return new BackgroundVideo[0];
            }
        }
    }
}
