/*
 * Shows an image from a file path and shares decoded bitmaps among every instance through a static
 * dictionary keyed by path, guarded by one lock. Each ImageData entry records which controls
 * currently display it, and the time its last owner let go. Changing ImagePath or unloading
 * removes the control from its entry's owner list. Loading again after an unload requests the
 * bitmap anew. Bitmaps are fetched on a worker thread and their file sizes are added to a running
 * total; when that total passes the limit, the unowned entry released longest ago is evicted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using Fennedor.Helpers;
using Splat;

namespace Fennedor.Reactiv.Controls.UserControls
{
    /// <summary>
    /// Cache entry for one path. In the shown code every change to Owners happens while lockObj is
    /// held, including the constructor's Add, which runs inside TryAddFileToCache.
    /// </summary>
    public class ImageData
    {
        public List<CacheImage> Owners = new List<CacheImage>();

        public ImageData(BitmapImage bmp, CacheImage owner, double sizeInMB)
        {
            BitmapImage = bmp;
            Owners.Add(owner);
            // A new entry starts stamped with its creation time, although it already has an owner,
            // so the stamp only matters once that owner leaves.
            LastOwnedTime = DateTime.UtcNow;
            SizeInMB = sizeInMB;
        }

        public BitmapImage BitmapImage { get; }

        public bool HasOwner => this.Owners.Count > 0;

        /// <summary>
        /// Eviction key: refreshed when the last owner leaves, and the unowned entry with the
        /// smallest value is removed first.
        /// </summary>
        public DateTime LastOwnedTime { get; set; }

        public double SizeInMB { get; }
    }

    public partial class CacheImage : UserControl
    {
        /// <summary>
        /// Running total in megabytes of the cached files; MAX_CACHE_SIZE is the threshold in the
        /// same unit.
        /// </summary>
        private static double CACHE_SIZE_MB = 0;
        private static double MAX_CACHE_SIZE = 500;

        /// <summary>
        /// Single lock shared by the dictionary and every entry's Owners list.
        /// </summary>
        private static object lockObj = new();

        public CacheImage()
        {
            this.InitializeComponent();
            this.Loaded += CacheImage_Loaded;
            this.Unloaded += CacheImage_Unloaded;
        }

        public string ImagePath
        {
            get => (string)GetValue(ImagePathProperty);
            set => SetValue(ImagePathProperty, value);
        }

        /// <summary>
        /// Runs on the thread that set ImagePath; the await resumes there, so ImageHost and the
        /// spinner are updated after the load finishes on a worker thread.
        /// </summary>
        private static async void ImagePathPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CacheImage ci)
            {
                if (e.OldValue is string oldPath)
                {
                    lock (lockObj)
                    {
                        // Because of the short-circuit, the time is stamped only when this control
                        // was actually in the list and was its last owner.
                        if (cachedImages.TryGetValue(oldPath, out var oldId) && oldId.Owners.Remove(ci) && !oldId.HasOwner)
                        {
                            oldId.LastOwnedTime = DateTime.UtcNow;
                        }
                    }
                }

                var img = ci.ImageHost;
                // Reads the new value; a null or blank path yields a null bitmap, which clears the
                // image.
                var bmp = await GetBitmapImage(ci.ImagePath, ci);
                img.Source = bmp;
                ci.LoadingSpinner.Visibility = Visibility.Collapsed;
            }
        }

        public static readonly DependencyProperty ImagePathProperty =
            DependencyProperty.Register("ImagePath", typeof(string), typeof(CacheImage),
                new PropertyMetadata(ImagePathPropertyChangedCallback));

        public Stretch Stretch
        {
            get => (Stretch)GetValue(StretchProperty);
            set => SetValue(StretchProperty, value);
        }

        private static void StretchPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CacheImage ci)
            {
                ci.ImageHost.Stretch = (Stretch)e.NewValue;
            }
        }

        public static readonly DependencyProperty StretchProperty =
            DependencyProperty.Register("Stretch", typeof(Stretch), typeof(CacheImage),
                new PropertyMetadata(StretchPropertyChangedCallback));

        public BitmapScalingMode BitmapScalingMode
        {
            get => (BitmapScalingMode)GetValue(BitmapScalingModeProperty);
            set => SetValue(BitmapScalingModeProperty, value);
        }

        public static readonly DependencyProperty BitmapScalingModeProperty =
            DependencyProperty.Register("BitmapScalingMode", typeof(BitmapScalingMode), typeof(CacheImage),
                new PropertyMetadata(BitmapScalingModePropertyChangedCallback));

        /// <summary>
        /// Set on Unload and cleared after the next Load has fetched the image again, so only a
        /// reload triggers a fetch from Loaded.
        /// </summary>
        public bool RestoreImageOnReload { get; private set; }

        private static void BitmapScalingModePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CacheImage ci && e.NewValue != null)
            {
                RenderOptions.SetBitmapScalingMode(ci, (BitmapScalingMode)e.NewValue);
            }
        }

        /// <summary>
        /// ip is captured before the await so the ownership release uses the path that was shown,
        /// even if ImagePath changes meanwhile.
        /// </summary>
        private async void CacheImage_Unloaded(object sender, RoutedEventArgs e)
        {
            var ip = ImagePath;

            if (ip != null)
            {
                await Task.Run(() =>
                {
                    lock (lockObj)
                    {
                        if (cachedImages.TryGetValue(ip, out var id))
                        {
                            id.Owners.Remove(this);

                            if (!id.HasOwner)
                            {
                                id.LastOwnedTime = DateTime.UtcNow;
                            }
                        }
                    }
                });
            }

            this.RestoreImageOnReload = true;

            if (this.ImagePath == null || !this.ImagePath.StartsWith("pack://"))
            {
                this.ImageHost.Source = null;
            }
        }

        /// <summary>
        /// On the first Load after construction the flag is false, so the image comes from the
        /// ImagePath callback alone.
        /// </summary>
        private async void CacheImage_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.RestoreImageOnReload)
            {
                LoadingSpinner.Visibility = Visibility.Visible;
                var img = ImageHost;
                img.Source = await GetBitmapImage(ImagePath, this);
                this.RestoreImageOnReload = false;
                LoadingSpinner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Order: a cache hit registers the owner and returns the shared bitmap; a miss measures
        /// the file, decodes it inside Workspace.Impersonate via ImageHelper, then adds it. If the
        /// add fails, for example because another load added the same path first, the freshly
        /// decoded bitmap is still returned uncached.
        /// </summary>
        private static Task<BitmapImage> GetBitmapImage(string path, CacheImage owner)
        {
            return Task.Run(() =>
            {
                if (String.IsNullOrWhiteSpace(path))
                {
                    return null;
                }

                BitmapImage returnBmp = null;

                returnBmp = TryGetFileFromCache(path, owner);

                if (returnBmp != null)
                {
                    return returnBmp;
                }

                // The size is measured before decoding; it is 0 for paths that File.Exists
                // rejects, so such images never count toward the limit.
                double fileSize = GetFileSize(path);

                BitmapImage bmp = null;

                bmp = Fennedor.Helpers.IO.Workspace.Impersonate(() =>
                {
                    return Fennedor.Helpers.ImageHelper.GetBitmapImage(path);
                });

                if ((bmp != null))
                {
                    try
                    {
                        if (TryAddFileToCache(path, bmp, owner, fileSize))
                        {
                            // Counted only when the entry was really added, so a failed add leaves
                            // the total unchanged.
                            CACHE_SIZE_MB += fileSize;

                            if (CACHE_SIZE_MB > MAX_CACHE_SIZE)
                            {
                                lock (lockObj)
                                {
                                    // Picks the unowned entry with the oldest LastOwnedTime, and
                                    // at most one entry per add. Example: a total of 498 plus a 5
                                    // MB file gives 503, above 500; evicting a 4 MB entry leaves
                                    // 499.
                                    var oldest = cachedImages.Where(x => !x.Value.HasOwner).OrderBy(x => x.Value.LastOwnedTime).FirstOrDefault();

                                    // With no unowned entry, FirstOrDefault yields a default pair
                                    // whose Value is null, so nothing is removed.
                                    if (oldest.Value != null)
                                    {
                                        cachedImages.Remove(oldest.Key);
                                        GC.SuppressFinalize(oldest.Value.BitmapImage);
                                        GC.Collect(2, GCCollectionMode.Forced);
                                        CACHE_SIZE_MB -= oldest.Value.SizeInMB;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Splat.LogHost.Default.Error(ex.Message, nameof(GetBitmapImage));
                    }

                    returnBmp = bmp;
                }

                return returnBmp;
            });
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        public static void ClearCache()
        {
            // Controls already showing a bitmap keep their Source; later requests decode from disk
            // again.
            lock (lockObj)
            {
                cachedImages.Clear();
            }
        }

        /// <summary>
        /// Keys are the path strings as passed, compared by the default case-sensitive ordinal
        /// comparer, so different spellings of one file become separate entries.
        /// </summary>
        private static volatile Dictionary<string, ImageData> cachedImages = new();

        /// <summary>
        /// Adds owner at most once; a null owner reads the cache without taking ownership.
        /// </summary>
        private static BitmapImage TryGetFileFromCache(string path, CacheImage owner)
        {
            lock (lockObj)
            {
                if (cachedImages.TryGetValue(path, out var bI))
                {
                    if (owner != null && !bI.Owners.Contains(owner))
                    {
                        bI.Owners.Add(owner);
                    }

                    return bI.BitmapImage;
                }
                else
                {
                    return null;
                }
            }
        }

        private static bool TryAddFileToCache(string path, BitmapImage bmp, CacheImage owner, double fileSizeMB)
        {
            lock (lockObj)
            {
                try
                {
                    // Dictionary.Add throws on a duplicate key; that exception is logged and
                    // reported as false.
                    cachedImages.Add(path, new ImageData(bmp, owner, fileSizeMB));
                    return true;
                }
                catch (Exception ex)
                {
                    Splat.LogHost.Default.Error(ex.Message, nameof(TryAddFileToCache));
                    return false;
                }
            }
        }

        /// <summary>
        /// Converts bytes to megabytes by dividing by 2^20, so 3,145,728 bytes gives 3.0. A missing
        /// file or a failed read gives 0.
        /// </summary>
        private static double GetFileSize(string FilePath)
        {
            if (System.IO.File.Exists(FilePath))
            {
                return Fennedor.Helpers.IO.Workspace.Impersonate(() =>
                {
                    try
                    {
                        double sizeMB = ((double)new System.IO.FileInfo(FilePath).Length) / Math.Pow(2, 20);
                        return sizeMB;
                    }
                    catch (Exception ex)
                    {
                        Splat.LogHost.Default.Error(ex.Message, nameof(GetFileSize));
                        return 0;
                    }
                });
            }

            return 0;
        }
    }
}
