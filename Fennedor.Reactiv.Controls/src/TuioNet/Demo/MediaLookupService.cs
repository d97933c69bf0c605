using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace TuioNet.Demo
{
    /// <summary>
    /// Provides static methods to add items to the media lookup table and find media paths by ID.
    /// </summary>
    public static class MediaLookupService
    {
        // The list to store all media items.
        private static readonly List<MediaItem> _mediaItems;

        // Guards _mediaItems: the watcher reloads it on pool threads while the UI thread looks items up.
        private static readonly object _mediaItemsLock = new object();

        // The workspace root path for relative path resolution.
        private static string? _workspaceRootPath;

        // File system watcher for detecting file changes.
        private static FileSystemWatcher? _fileWatcher;

        // The currently watched file path.
        private static string? _watchedFilePath;

        // Flag to track if the data has been loaded successfully.
        private static bool _hasLoadedSuccessfully = false;

        // Event raised when TUIO config is reloaded successfully.
        public static event EventHandler? TuioConfigReloaded;

        // Event raised when TUIO config parsing fails.
        public static event Action<string, string>? TuioConfigParseFailed;

        /// <summary>
        /// Gets the collection of all media items.
        /// </summary>
        public static IReadOnlyList<MediaItem> MediaItems { get { lock (_mediaItemsLock) return new List<MediaItem>(_mediaItems).AsReadOnly(); } }

        /// <summary>
        /// Gets the number of media items in the collection.
        /// </summary>
        public static int MediaItemCount => _mediaItems.Count;

        /// <summary>
        /// Gets the workspace root path currently being used for relative path resolution.
        /// </summary>
        public static string? WorkspaceRootPath => _workspaceRootPath;

        /// <summary>
        /// Gets the path of the file currently being watched for changes.
        /// </summary>
        public static string? WatchedFilePath => _watchedFilePath;

        /// <summary>
        /// Gets whether the media lookup table was successfully loaded at least once
        /// since the last <see cref="Reset"/> call.
        /// </summary>
        public static bool HasLoadedSuccessfully => _hasLoadedSuccessfully;

        /// <summary>
        /// Static constructor to initialize the media lookup table.
        /// </summary>
        static MediaLookupService()
        {
            // Seeds one item with Id 13 so lookups return content before any file is loaded. Any
            // LoadFromFile or Reset clears it. Its three rotation bands (0–120, 120–240, 240–360)
            // each pick an image at ZOffset 1, drawn above the base layer at ZOffset 0.
            _mediaItems = new List<MediaItem>();
            _mediaItems.Clear();
            _mediaItems.Add(new MediaItem { Id = 13, Position = new Point(-1, -1), Scale = 1, ZIndex = 0, BaseContent = new TuioContentDefinition { ContentType = "media", MediaPath = @"Media\TUIO_BGLayer.png", Position = new Point(0.5, 0.5), Scale = 1, ZOffset = 0 }, RotationMappings = new List<RotationMapping> { new RotationMapping { MinAngle = 0, MaxAngle = 120, Content = new TuioContentDefinition { ContentType = "media", MediaPath = @"Media\KitchenBlue2.png", Position = new Point(0.5, 0.5), Scale = 1, ZOffset = 1 } }, new RotationMapping { MinAngle = 120, MaxAngle = 240, Content = new TuioContentDefinition { ContentType = "media", MediaPath = @"Media\KitchenGreen2.png", Position = new Point(0.5, 0.5), Scale = 1, ZOffset = 1 } }, new RotationMapping { MinAngle = 240, MaxAngle = 360, Content =  new TuioContentDefinition { ContentType = "media", MediaPath = @"Media\KitchenRed2.png", Position = new Point(0.5, 0.5), Scale =1, ZOffset= 1 }}} });
        }

        /// <summary>
        /// Placeholder for adding a media item; currently has no effect.
        /// </summary>
        /// <param name="id">The ID of the media item.</param>
        /// <param name="mediaPath">The file path of the media.</param>
        public static void AddMediaItem(int id, string mediaPath) 
        { 
        }

        /// <summary>
        /// Writes an empty JSON list of media items to a file.
        /// </summary>
        public static void SaveToFile(string filePath)
        {
            try
            { 
                // Writes an empty list so that a following LoadFromFile parses to zero items
                // instead of failing. If the write fails, that load raises FileNotFoundException,
                // which is not a JsonException, so no parse-failure event is raised.
                File.WriteAllText(filePath, "[]");
            }
            catch (Exception)
            {
                // Silently fail - writing is optional
            }
        }

        /// <summary>
        /// Loads media items from a JSON file.
        /// </summary>
        /// <param name="filePath">The path to load the JSON file from.</param>
        /// <param name="workspaceRootPath">The workspace root path for resolving relative paths.</param>
        public static void LoadFromFile(string filePath, string workspaceRootPath)
        {
            // The comparison ignores case, so the same path in different casing counts as a reload
            // of the watched file, not a first load.
            bool isInitialLoad = !string.Equals(_watchedFilePath, filePath, StringComparison.OrdinalIgnoreCase);

            // Both values are stored before the try, so the watcher handler and path resolution
            // use them even when this load fails.
            _workspaceRootPath = workspaceRootPath;
            _watchedFilePath = filePath;

            try
            {
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"The file '{filePath}' was not found.");
                }

                string json = File.ReadAllText(filePath);
                // A file containing just null deserializes to null. The table is then left empty
                // but still counts as a successful load.
                List<MediaItem>? loadedItems = JsonConvert.DeserializeObject<List<MediaItem>>(json);

                // Clearing only after parsing succeeds means a JSON error never reaches this line,
                // so the catch alone decides whether old items survive.
                lock (_mediaItemsLock)
                {
                    _mediaItems.Clear();
                    if (loadedItems != null)
                    {
                        foreach (var item in loadedItems)
                        {
                            // Items are normalized before they are published, so lookups see relative
                            // media paths already resolved against the workspace root.
                            NormalizeItem(item);
                        }

                        _mediaItems.AddRange(loadedItems);
                    }
                }

                // Mark as successfully loaded
                _hasLoadedSuccessfully = true;

                // Set up file watcher after successful load
                SetupFileWatcher(filePath);
            }
            catch (Exception ex)
            {
                RaiseTuioConfigParseFailed(filePath, ex);

                // Old items are kept only when this is a reload of the same file after an earlier
                // success. A first load, or a switch to another file, starts empty so the previous
                // file's items are not served.
                if (!_hasLoadedSuccessfully || isInitialLoad)
                {
                    lock (_mediaItemsLock) _mediaItems.Clear();
                }

                // Setup watcher even if load failed, so we can detect when the file is fixed
                SetupFileWatcher(filePath);
            }
        }

        /// <summary>
        /// Sets up a file system watcher to monitor changes to the specified file.
        /// </summary>
        /// <param name="filePath">The file path to watch.</param>
        private static void SetupFileWatcher(string filePath)
        {
            // Dispose of existing watcher if any
            if (_fileWatcher != null)
            {
                // Events are disabled before disposal so the replaced watcher stops calling
                // OnTuioFileChanged.
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }

            // No watcher is created for a missing file. A file created later is picked up only by
            // another LoadFromFile call.
            if (!File.Exists(filePath))
            {
                return;
            }

            string? directory = Path.GetDirectoryName(filePath);
            string? fileName = Path.GetFileName(filePath);

            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
            {
                return;
            }

            // The filter is the file name, so only this one file is watched. A single save can
            // raise Changed more than once, and each event triggers a full reload.
            _fileWatcher = new FileSystemWatcher(directory, fileName)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                EnableRaisingEvents = true
            };

            _fileWatcher.Changed += OnTuioFileChanged;
        }

        /// <summary>
        /// Event handler for file changes. Attempts to reload the TUIO configuration.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private static void OnTuioFileChanged(object sender, FileSystemEventArgs e)
        {
            // FileSystemWatcher raises this on a thread-pool thread, so TuioConfigReloaded
            // subscribers run off the WPF UI thread. Paths cleared by Reset make an in-flight
            // event do nothing.
            if (string.IsNullOrEmpty(_watchedFilePath) || string.IsNullOrEmpty(_workspaceRootPath))
            {
                return;
            }

            // Small delay to ensure file write is complete
            System.Threading.Thread.Sleep(100);

            try
            {
                // A read that fails because the writer still holds the file lands in the catch
                // unreported, since only JSON errors are reported. Existing items stay, and the
                // next Changed event retries.
                string json = File.ReadAllText(_watchedFilePath);
                List<MediaItem>? loadedItems = JsonConvert.DeserializeObject<List<MediaItem>>(json);

                // Under the lock a lookup never sees a half-filled table, and overlapping reloads do not
                // both add their items.
                lock (_mediaItemsLock)
                {
                    _mediaItems.Clear();
                    if (loadedItems != null)
                    {
                        foreach (var item in loadedItems)
                        {
                            NormalizeItem(item);
                        }

                        _mediaItems.AddRange(loadedItems);
                    }
                }

                // Mark as successfully loaded
                _hasLoadedSuccessfully = true;

                // Notify subscribers that config has been reloaded
                TuioConfigReloaded?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                RaiseTuioConfigParseFailed(_watchedFilePath, ex);

                // Keep existing data
                // The watcher will continue monitoring for future changes
            }
        }

        /// <summary>
        /// Stops watching the current file for changes.
        /// </summary>
        public static void StopFileWatcher()
        {
            if (_fileWatcher != null)
            {
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }
        }

        /// <summary>
        /// Resets the service: stops file watching and clears all cached state so the
        /// next <see cref="LoadFromFile"/> call can initialise it fresh against a new
        /// workspace without leftover media items or a stale workspace root path.
        /// </summary>
        public static void Reset()
        {
            // The watcher stops before state is cleared so no new change event refills the table.
            StopFileWatcher();
            lock (_mediaItemsLock) _mediaItems.Clear();
            _workspaceRootPath = null;
            _watchedFilePath = null;
            // With this flag false, the next load of any file behaves as a first load, and a parse
            // failure leaves the table empty.
            _hasLoadedSuccessfully = false;
        }

        /// <summary>
        /// Retrieves a media item by its ID.
        /// </summary>
        /// <param name="id">The ID of the media item to retrieve.</param>
        /// <returns>The media item if found; otherwise, null.</returns>
        public static MediaItem GetMediaItemById(int id)
        {
            // With duplicate Ids in the file, the first match wins. Returns null when no item
            // matches.
            lock (_mediaItemsLock) return _mediaItems.Find(item => item.Id == id);
        }

        private static IEnumerable<MediaItem> PrepareForSerialization()
        {
            foreach (var item in _mediaItems)
            {
                yield return CloneItem(item, true);
            }
        }

        /// <summary>
        /// Makes a deep copy: content definitions and the mapping list are new objects, so
        /// converting paths on the clone leaves live items unchanged.
        /// </summary>
        private static MediaItem? CloneItem(MediaItem? source, bool toRelative)
        {
            if (source == null)
            {
                return null;
            }

            var clone = new MediaItem
            {
                Id = source.Id,
                Position = source.Position,
                Scale = source.Scale,
                ZIndex = source.ZIndex,
                ZOffset = source.ZOffset,
                ClearOnStart = source.ClearOnStart,
                ClearOnRelease = source.ClearOnRelease,
                BaseContent = CloneContent(source.BaseContent, toRelative),
                RotationMappings = new List<RotationMapping>()
            };

            if (source.RotationMappings != null)
            {
                foreach (var mapping in source.RotationMappings)
                {
                    clone.RotationMappings.Add(new RotationMapping
                    {
                        MinAngle = mapping.MinAngle,
                        MaxAngle = mapping.MaxAngle,
                        MediaPath = toRelative ? ConvertPath(mapping.MediaPath, toRelative) : mapping.MediaPath,
                        Content = CloneContent(mapping.Content, toRelative)
                    });
                }
            }

            return clone;
        }

        private static TuioContentDefinition? CloneContent(TuioContentDefinition? source, bool toRelative)
        {
            if (source == null)
            {
                return null;
            }

            return new TuioContentDefinition
            {
                ContentType = source.ContentType,
                LayoutName = source.LayoutName,
                MediaPath = ConvertPath(source.MediaPath, toRelative),
                Position = source.Position,
                Scale = source.Scale,
                ZOffset = source.ZOffset
            };
        }

        private static void NormalizeItem(MediaItem? item)
        {
            if (item == null)
            {
                return;
            }

            if (item.BaseContent != null)
            {
                NormalizeContent(item.BaseContent);
            }

            if (item.RotationMappings == null)
            {
                return;
            }

            foreach (var mapping in item.RotationMappings)
            {
                // A mapping given only MediaPath gets media content built from that path,
                // inheriting the item's Position, Scale and ZOffset.
                if (mapping.Content == null && !string.IsNullOrEmpty(mapping.MediaPath))
                {
                    mapping.Content = new TuioContentDefinition
                    {
                        ContentType = "media",
                        MediaPath = mapping.MediaPath,
                        Position = item.Position,
                        Scale = item.Scale,
                        ZOffset = item.ZOffset
                    };
                }

                NormalizeContent(mapping.Content);
                // The content copy was resolved by NormalizeContent above. The bare MediaPath is
                // resolved here too, so both end up absolute.
                mapping.MediaPath = ConvertPath(mapping.MediaPath, false);
            }
        }

        private static void NormalizeContent(TuioContentDefinition? content)
        {
            if (content == null)
            {
                return;
            }

            // Layout entries are identified by LayoutName, so their MediaPath is left exactly as
            // written.
            if (TuioContentDefinitionTypes.IsLayout(content.ContentType))
            {
                // Layout content needs no path conversion.
                return;
            }

            content.MediaPath = ConvertPath(content.MediaPath, false);
        }

        /// <summary>
        /// With toRelative false, a relative path is resolved against the workspace root, e.g. root
        /// C:\Work and Media\A.png give C:\Work\Media\A.png. Blank paths, rooted paths, a missing
        /// root, or any exception return the input unchanged.
        /// </summary>
        private static string? ConvertPath(string? path, bool toRelative)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            if (toRelative)
            {
                if (string.IsNullOrWhiteSpace(_workspaceRootPath))
                {
                    return path;
                }

                try
                {
                    // A relative input here resolves against the process current directory, not
                    // the workspace root.
                    string fullPath = Path.GetFullPath(path);
                    // The trailing separator stops root C:\Work from matching C:\Workshop\a.png.
                    // Paths outside the root are returned unchanged.
                    string workspaceRoot = EnsureTrailingSlash(Path.GetFullPath(_workspaceRootPath));

                    if (!fullPath.StartsWith(workspaceRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        return path;
                    }

                    return fullPath.Substring(workspaceRoot.Length)
                        .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                catch
                {
                    return path;
                }
            }

            if (Path.IsPathRooted(path) || string.IsNullOrWhiteSpace(_workspaceRootPath))
            {
                return path;
            }

            try
            {
                return Path.GetFullPath(Path.Combine(_workspaceRootPath, path));
            }
            catch
            {
                return path;
            }
        }

        private static string EnsureTrailingSlash(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.OrdinalIgnoreCase)
                ? path
                : path + Path.DirectorySeparatorChar;
        }

        private static void RaiseTuioConfigParseFailed(string filePath, Exception exception)
        {
            // Only JSON errors reach subscribers. Missing files and I/O errors are dropped here.
            if (exception is not JsonException jsonException)
            {
                return;
            }

            string detail = jsonException is JsonReaderException readerException
                ? $"Line {readerException.LineNumber}, Position {readerException.LinePosition}: {readerException.Message}"
                : jsonException.Message;

            TuioConfigParseFailed?.Invoke(filePath, detail);
        }
    }
}
