/*
 * Loads the media configuration list from a JSON file, answers Id and SubId lookups from it, and
 * reloads it when the file changes or Reload is called. A missing file is replaced by a default
 * list that is also written to disk. A file that fails to read or parse keeps the last good list,
 * or an empty one if nothing has loaded yet, and raises ConfigParseFailed. Reloads raise
 * ConfigReloaded only when they succeed. Each load replaces the list reference in one assignment,
 * so every single lookup sees either the old list or the new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MilaFen.Core.Models;
using Newtonsoft.Json;

namespace MilaFen.Core.Services
{
    public static class MediaLookupService
{
    /// <summary>
    /// Always replaced, never modified in place, so a lookup that has started keeps reading the
    /// list it began with.
    /// </summary>
    private static List<MediaConfig> _mediaConfigs = new();
    private static FileSystemWatcher? _fileWatcher;
    private static string? _configFilePath;
    /// <summary>
    /// Set by the first successful load. It decides whether a failed load falls back to an empty
    /// list or keeps the current one.
    /// </summary>
    private static bool _hasLoadedSuccessfully;
    /// <summary>
    /// The outcome of the most recent load, which the watcher handler and Reload read to decide
    /// whether to raise ConfigReloaded.
    /// </summary>
    private static bool _lastLoadFailed;
    
    public static event EventHandler? ConfigReloaded;
    /// <summary>
    /// The handler receives the file path and a readable reason.
    /// </summary>
    public static event Action<string, string>? ConfigParseFailed;

    /// <summary>
    /// Wraps the list current at the time of the call, so a later reload does not change a view
    /// already taken.
    /// </summary>
    public static IReadOnlyList<MediaConfig> MediaConfigs => _mediaConfigs.AsReadOnly();

    public static string? ConfigFilePath => _configFilePath;

    /// <summary>
    /// Load media configurations from a JSON file
    /// </summary>
    /// <param name="filePath">Path to the configuration file</param>
    public static void LoadFromFile(string filePath)
    {
        // The path is stored even when loading fails, so Reload and the watcher retry the same
        // file.
        _configFilePath = filePath;
        
        // A missing file counts as a successful load of the defaults, which are also written to
        // the path so they can be edited.
        if (!File.Exists(filePath))
        {
            _mediaConfigs = SaveDefaultConfig(filePath);
            _hasLoadedSuccessfully = true;
            _lastLoadFailed = false;
            return;
        }

        try
        {
            var json = File.ReadAllText(filePath);
            // The JSON must be an array of entries, and the literal null yields an empty list
            // rather than an error.
            var configs = JsonConvert.DeserializeObject<List<MediaConfig>>(json);
            _mediaConfigs = configs ?? new List<MediaConfig>();
            _hasLoadedSuccessfully = true;
            _lastLoadFailed = false;
        }
        catch (Exception ex)
        {
            // If load fails, preserve existing configuration
            Console.WriteLine($"Error loading config: {ex.Message}");
            // Read errors, such as a locked file, take this path too, not only bad JSON.
            RaiseConfigParseFailed(filePath, ex);
            _lastLoadFailed = true;
            
            // For example, a good file at startup followed by a broken edit keeps the earlier
            // entries, while a broken file at first start leaves no valid Ids.
            if (!_hasLoadedSuccessfully)
            {
                _mediaConfigs = new List<MediaConfig>();
            }
        }
    }

    /// <summary>
    /// Start watching the configuration file for changes with hot-reload
    /// </summary>
    /// <param name="filePath">Path to the configuration file to watch</param>
    public static void StartFileWatcher(string filePath)
    {
        // Any previous watcher is disposed first, so calling this again does not leave two
        // watchers running.
        StopFileWatcher();

        // With no file there is nothing to watch, and a file created later is not picked up until
        // this is called again.
        if (!File.Exists(filePath))
            return;

        // The full path is resolved first so that a bare name like "mediaConfig.json" gives the
        // working directory rather than an empty directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        var fileName = Path.GetFileName(filePath);
        
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
            return;

        // The filter is the exact file name. A single save often fires several Changed events for
        // LastWrite and Size, and each one causes a reload.
        _fileWatcher = new FileSystemWatcher(directory, fileName)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
        };

        _fileWatcher.Changed += OnConfigFileChanged;
        _fileWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Stop the configuration file watcher
    /// </summary>
    public static void StopFileWatcher()
    {
        if (_fileWatcher != null)
        {
            // Events are switched off before disposal so that no further handler calls begin.
            _fileWatcher.EnableRaisingEvents = false;
            _fileWatcher.Dispose();
            _fileWatcher = null;
        }
    }

    /// <summary>
    /// Handles configuration file change events
    /// </summary>
    private static void OnConfigFileChanged(object sender, FileSystemEventArgs e)
    {
        // Small delay to ensure file is fully written
        System.Threading.Thread.Sleep(100);
        
        // Runs on a watcher thread. The short sleep gives the writer time to finish, and a file
        // that is still half-written fails to parse and keeps the old list.
        if (_configFilePath != null)
        {
            LoadFromFile(_configFilePath);
            
            // A failed parse has already been reported through ConfigParseFailed, so no reload
            // event follows it.
            if (!_lastLoadFailed)
            {
                ConfigReloaded?.Invoke(null, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Reloads the configuration file loaded last; raises ConfigReloaded when it parses
    /// </summary>
    /// <returns>False when nothing was loaded yet or the file failed to parse</returns>
    public static bool Reload()
    {
        if (_configFilePath == null)
            return false;

        // A file that has gone missing by now is recreated from the defaults, and this counts as
        // success.
        LoadFromFile(_configFilePath);
        if (_lastLoadFailed)
            return false;

        ConfigReloaded?.Invoke(null, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Raises config parse failed event with exception details
    /// </summary>
    private static void RaiseConfigParseFailed(string filePath, Exception exception)
    {
        string reason = exception.Message;
        
        if (exception is JsonException jsonEx)
        {
            if (jsonEx is JsonReaderException readerEx)
            {
                reason = $"Line {readerEx.LineNumber}, Position {readerEx.LinePosition}: {readerEx.Message}";
            }
            else
            {
                reason = jsonEx.Message;
            }
        }
        
        ConfigParseFailed?.Invoke(filePath, reason);
    }

    /// <summary>
    /// Get media configuration by ID
    /// </summary>
    public static MediaConfig? GetConfigById(int id)
    {
        // When the file repeats an Id, the first entry wins, and IsValidSubId looks only at that
        // entry's mappings.
        return _mediaConfigs.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// Check if an ID is valid
    /// </summary>
    public static bool IsValidId(int id)
    {
        return _mediaConfigs.Any(c => c.Id == id);
    }

    /// <summary>
    /// Check if a sub-ID is valid for a given media ID
    /// </summary>
    public static bool IsValidSubId(int id, int subId)
    {
        var config = GetConfigById(id);
        // An entry with no mappings accepts no SubId at all.
        return config?.SubIdMappings?.Any(s => s.SubId == subId) == true;
    }

    private static List<MediaConfig> SaveDefaultConfig(string filePath)
    {
        // Three sample entries cover the cases: Id 1 has base content, two sub-IDs and
        // ClearOnStart, Id 2 has base content only, and Id 3 has sub-IDs only.
        var defaultConfigs = new List<MediaConfig>
        {
            new MediaConfig
            {
                Id = 1,
                Description = "Example layout with sub-ID variations",
                BaseContent = new ContentDefinition
                {
                    ContentType = "layout",
                    LayoutName = "DefaultPresentation"
                },
                SubIdMappings = new List<SubIdMapping>
                {
                    new SubIdMapping
                    {
                        SubId = 1,
                        Description = "Presentation Variant 1",
                        Content = new ContentDefinition
                        {
                            ContentType = "layout",
                            LayoutName = "Presentation_Variant1"
                        }
                    },
                    new SubIdMapping
                    {
                        SubId = 2,
                        Description = "Presentation Variant 2",
                        Content = new ContentDefinition
                        {
                            ContentType = "layout",
                            LayoutName = "Presentation_Variant2"
                        }
                    }
                },
                ClearOnStart = true
            },
            new MediaConfig
            {
                Id = 2,
                Description = "Simple video - no sub-IDs",
                BaseContent = new ContentDefinition
                {
                    ContentType = "media",
                    MediaPath = "welcome.mp4"
                }
            },
            new MediaConfig
            {
                Id = 3,
                Description = "Sub-ID only (no base content)",
                BaseContent = null,
                SubIdMappings = new List<SubIdMapping>
                {
                    new SubIdMapping
                    {
                        SubId = 1,
                        Description = "Option A",
                        Content = new ContentDefinition
                        {
                            ContentType = "layout",
                            LayoutName = "OptionA"
                        }
                    },
                    new SubIdMapping
                    {
                        SubId = 2,
                        Description = "Option B",
                        Content = new ContentDefinition
                        {
                            ContentType = "media",
                            MediaPath = "optionB.mp4"
                        }
                    }
                }
            }
        };

        // A failed write is only logged and the defaults are still used in memory. Because no file
        // then exists, StartFileWatcher returns without watching.
        try
        {
            var json = JsonConvert.SerializeObject(defaultConfigs, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving default config: {ex.Message}");
        }

        return defaultConfigs;
    }
}
}
