using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ShadowSense.Helpers;
using ShadowSense.Models;
using ShadowSense.Models.Legacy;

namespace ShadowSense.Services
{
    /// <summary>
    /// Discovers devices by scanning media folders for per-version config files, then lazily loads
    /// and caches each device's settings for the newest version not above the requested one.
    /// </summary>
    public class DeviceDataService : IDeviceDataService
    {
        /// <summary>
        /// Media pack subfolders searched under the base path; each name is also used as the media
        /// part of device and cache keys.
        /// </summary>
        static readonly string[] MediaPaths = new[]
        {
            "CMedia",
            "Media",
            "RMedia"
        };

        /// <summary>
        /// Identifies a device within one media pack; matching is case-insensitive through
        /// DeviceKeyComparer.
        /// </summary>
        internal class DeviceKey
        {
            public readonly string Media;
            public readonly string Device;

            public DeviceKey(string media, string device)
            {
                Media = media;
                Device = device;
            }
        }

        internal class DeviceKeyComparer : IEqualityComparer<DeviceKey>
        {
            /// <summary>
            /// Media and device names compare ordinal and case-insensitive, so file names differing
            /// only in case map to the same device.
            /// </summary>
            public bool Equals(DeviceKey x, DeviceKey y)
            {
                if (!string.Equals(x.Media, y.Media, StringComparison.OrdinalIgnoreCase)) { return false; }
                if (!string.Equals(x.Device, y.Device, StringComparison.OrdinalIgnoreCase)) { return false; }
                return true;
            }

            /// <summary>
            /// The hash uses the same case-insensitive comparer as Equals, so keys that are equal
            /// always hash the same.
            /// </summary>
            public int GetHashCode(DeviceKey obj)
            {
                // A null Media or Device makes the comparer throw ArgumentNullException, so
                // lookups with a null media fail inside the caller's try block.
                var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Media);
                return (31 * hash) + StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Device);
            }
        }

        /// <summary>
        /// Identifies one loaded configuration: a media pack, a device and the exact version folder
        /// the files were read from.
        /// </summary>
        internal class CacheKey
        {
            public readonly string Media;
            public readonly string Device;
            public readonly ShadowSenseVersion Version;

            public CacheKey(string media, string device, ShadowSenseVersion version)
            {
                Media = media;
                Device = device;
                Version = version;
            }
        }

        internal class CacheKeyComparer : IEqualityComparer<CacheKey>
        {
            public bool Equals(CacheKey x, CacheKey y)
            {
                if (!string.Equals(x.Media, y.Media, StringComparison.OrdinalIgnoreCase)) { return false; }
                if (!string.Equals(x.Device, y.Device, StringComparison.OrdinalIgnoreCase)) { return false; }
                if (!x.Version.Equals(y.Version)) { return false; }
                return true;
            }

            /// <summary>
            /// Combines the three parts as ((h(media) * 31) + h(device)) * 31 + h(version);
            /// overflow wraps silently, which is fine for a hash.
            /// </summary>
            public int GetHashCode(CacheKey obj)
            {
                var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Media);
                hash = (31 * hash) + StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Device);
                return (31 * hash) + obj.Version.GetHashCode();
            }
        }

        /// <summary>
        /// All four results for one cache key are loaded together; any member can be null when its
        /// file is missing or unreadable.
        /// </summary>
        internal class DictionaryValue
        {
            public DeviceSettings DeviceSettings;
            public DeviceMediaConfiguration DeviceMediaConfiguration;
            public DrawTestSettings DrawTestSettings;
            public TapTestSettings TapTestSettings;
        }

        /// <summary>
        /// For each device, the versions found on disk, kept sorted newest first by
        /// ReverseOrderSort.
        /// </summary>
        AsyncDictionary<DeviceKey, List<ShadowSenseVersion>> devices;

        /// <summary>
        /// Loaded configurations, created on first request through CreateCacheEntry and kept until
        /// Close.
        /// </summary>
        AsyncDictionary<CacheKey, DictionaryValue> cache;

        string baseMediaPath;
        string defaultMediaPath;

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceDataService()
        {
            // The factory ignores the key because every new device starts with an empty version
            // list that discovery then fills.
            devices = new AsyncDictionary<DeviceKey, List<ShadowSenseVersion>>(async (_) => { return await CreateDeviceEntry(); },
                new DeviceKeyComparer());

            cache = new AsyncDictionary<CacheKey, DictionaryValue>(async (key) => { return await CreateCacheEntry(key); },
                new CacheKeyComparer());
        }

        static string GetDefaultBaseMediaPath()
        {
            // Falls back to the entry assembly's folder; GetEntryAssembly can be null when hosted
            // from unmanaged code, which would throw here.
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Prepares the service to service requests and discovers the supported devices.
        /// Note that calling this repeatedly will reset work already done.
        /// </summary>
        /// <param name="defaultMediaPath">
        /// The default media path is the configuration that will be used if a valid config
        /// cannot be found based on the value passed into the Get(X)Async methods as their params.
        /// </param>
        /// <returns>Operation result</returns>
        public DataServiceResult Open(string defaultMediaPath)
        {
            // Blocks on the async version through Task.Run, so the call does not deadlock on a UI
            // synchronization context.
            return RunSynchronous(async () => { return await OpenAsync(null, defaultMediaPath); });
        }

        /// <summary>
        /// Prepares the service to service requests and discovers the supported devices.
        /// Note that calling this repeatedly will reset work already done.
        /// </summary>
        /// <param name="baseMediaPath">
        /// The path containing the version and device configuration subfolders. Can be null or empty
        /// to use the directory that the entry assembly is in.
        /// </param>
        /// <param name="defaultMediaPath">
        /// The default media path is the configuration that will be used if a valid config
        /// cannot be found based on the value passed into the Get(X)Async methods as their params.
        /// </param>
        /// <returns>Operation result</returns>
        public DataServiceResult Open(string baseMediaPath, string defaultMediaPath)
        {
            return RunSynchronous(async () => { return await OpenAsync(baseMediaPath, defaultMediaPath); });
        }

        /// <summary>
        /// Destroys all previously created state.
        /// Note that calling this repeatedly is safe
        /// </summary>
        /// <returns>Operation result</returns>
        public DataServiceResult Close()
        {
            return RunSynchronous(async () => { return await CloseAsync(); });
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public DataServiceResult<DeviceMediaConfiguration> GetDeviceConfiguration(string device, ShadowSenseVersion version)
        {
            return RunSynchronous(async () => { return await GetDeviceConfigurationAsync(device, version); });
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public DataServiceResult<DeviceSettings> GetDeviceSettings(string device, ShadowSenseVersion version)
        {
            return RunSynchronous(async () => { return await GetDeviceSettingsAsync(device, version); });
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public DataServiceResult<DrawTestSettings> GetDrawTestSettings(string device, ShadowSenseVersion version)
        {
            return RunSynchronous(async () => { return await GetDrawTestSettingsAsync(device, version); });
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public DataServiceResult<TapTestSettings> GetTapTestSettings(string device, ShadowSenseVersion version)
        {
            return RunSynchronous(async () => { return await GetTapTestSettingsAsync(device, version); });
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="media">Media pack type</param>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public DataServiceResult<DeviceMediaConfiguration> GetDeviceConfiguration(string media, string device, ShadowSenseVersion version)
        {
            return RunSynchronous(async () => { return await GetDeviceConfigurationAsync(media, device, version); });
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="media">Media pack type</param>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public DataServiceResult<DeviceSettings> GetDeviceSettings(string media, string device, ShadowSenseVersion version)
        {
            return RunSynchronous(async () => { return await GetDeviceSettingsAsync(media, device, version); });
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="media">Media pack type</param>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public DataServiceResult<DrawTestSettings> GetDrawTestSettings(string media, string device, ShadowSenseVersion version)
        {
            return RunSynchronous(async () => { return await GetDrawTestSettingsAsync(media, device, version); });
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="media">Media pack type</param>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public DataServiceResult<TapTestSettings> GetTapTestSettings(string media, string device, ShadowSenseVersion version)
        {
            return RunSynchronous(async () => { return await GetTapTestSettingsAsync(media, device, version); });
        }

        /// <summary>
        /// Prepares the service to service requests and discovers the supported devices.
        /// Note that calling this repeatedly will reset work already done.
        /// </summary>
        /// <param name="defaultMediaPath">
        /// The default media path is the configuration that will be used if a valid config
        /// cannot be found based on the value passed into the Get(X)Async methods as their params.
        /// </param>
        /// <returns>Operation result</returns>
        public Task<DataServiceResult> OpenAsync(string defaultMediaPath)
        {
            return OpenAsync(null, defaultMediaPath);
        }

        /// <summary>
        /// Prepares the service to service requests and discovers the supported devices.
        /// Note that calling this repeatedly will reset work already done.
        /// </summary>
        /// <param name="baseMediaPath">
        /// The path containing the version and device configuration subfolders. Can be null or empty
        /// to use the directory that the entry assembly is in.
        /// </param>
        /// <param name="defaultMediaPath">
        /// The default media path is the configuration that will be used if a valid config
        /// cannot be found based on the value passed into the Get(X)Async methods as their params.
        /// </param>
        /// <returns>Operation result</returns>
        public Task<DataServiceResult> OpenAsync(string baseMediaPath, string defaultMediaPath)
        {
            // Runs on the thread pool because directory scanning is blocking I/O.
            return Task.Run(async () =>
            {
                try
                {
                    // reset work done by any earlier open
                    await cache.ClearAsync();
                    await devices.ClearAsync();

                    // defaults, if not passed as args
                    this.baseMediaPath = string.IsNullOrEmpty(baseMediaPath) ? GetDefaultBaseMediaPath() : baseMediaPath;
                    // This path is used as the media pack name by the overloads that take no media
                    // argument, so it should be one of MediaPaths.
                    this.defaultMediaPath = defaultMediaPath;

                    // discover devices
                    foreach (var mediaPath in MediaPaths)
                    {
                        var supportedMedia = Path.Combine(this.baseMediaPath, mediaPath);
                        if (Directory.Exists(supportedMedia))
                        {
                            var versionsDirectory = new DirectoryInfo(supportedMedia);
                            // Folders whose names do not parse as a version are skipped silently.
                            var dirs = versionsDirectory.GetDirectories("*.*");
                            foreach (var version in dirs)
                            {
                                if (ShadowSenseVersion.TryParse(version.Name, out ShadowSenseVersion parsed))
                                {
                                    var deviceDir = new DirectoryInfo(version.FullName);
                                    // Only files ending in _config.xml mark a device as present
                                    // for this version; the matching <device>.xml is optional.
                                    foreach (var file in deviceDir.GetFiles("*_config.xml"))
                                    {
                                        var deviceName = BuildDeviceName(file.Name);
                                        var list = await devices.GetOrAddAsync(new DeviceKey(mediaPath, deviceName));
                                        list.Add(parsed);
                                        // Re-sorting after every add keeps the list newest first,
                                        // which FindCacheEntry relies on to pick the closest older
                                        // version.
                                        list.Sort(ReverseOrderSort);
                                    }
                                }
                            }
                        }
                    }

                    return new DataServiceResult(DataServiceState.OK);
                }
                catch (Exception e)
                {
                    // Failures are returned, not thrown; devices found before the exception stay
                    // registered.
                    return new DataServiceResult(DataServiceState.Exception, e.Message);
                }
            });
        }

        /// <summary>
        /// Destroys all previously created state.
        /// Note that calling this repeatedly is safe
        /// </summary>
        /// <returns>Operation result</returns>
        public Task<DataServiceResult> CloseAsync()
        {
            return Task.Run(async () =>
            {
                try
                {
                    // The cache is cleared before the device lists so no lookup can see a cached
                    // entry for a device that is already gone.
                    await cache.ClearAsync();
                    await devices.ClearAsync();

                    // After Close, the Get methods return FileNotFound until Open is called again.
                    this.baseMediaPath = null;
                    this.defaultMediaPath = null;

                    return new DataServiceResult(DataServiceState.OK);
                }
                catch (Exception e)
                {
                    return new DataServiceResult(DataServiceState.Exception, e.Message);
                }
            });
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public async Task<DataServiceResult<DeviceMediaConfiguration>> GetDeviceConfigurationAsync(string device, ShadowSenseVersion version)
        {
            try
            {
                // Uses the default media path set by Open; before Open it is null, which makes the
                // key hash throw, reported as an Exception result.
                var entry = await FindCacheEntry(defaultMediaPath, device, version);
                // The entry can be found while this member is null because its file was missing;
                // that is still reported as OK with null Data.
                if (entry != null) { return new DataServiceResult<DeviceMediaConfiguration>(DataServiceState.OK, null, entry.DeviceMediaConfiguration); }
                // FileNotFound covers an empty device name, a null version, an unknown device and
                // a request older than every available version.
                return new DataServiceResult<DeviceMediaConfiguration>(DataServiceState.FileNotFound);
            }
            catch (Exception e)
            {
                return new DataServiceResult<DeviceMediaConfiguration>(DataServiceState.Exception, e.Message);
            }
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public async Task<DataServiceResult<DeviceSettings>> GetDeviceSettingsAsync(string device, ShadowSenseVersion version)
        {
            try
            {
                var entry = await FindCacheEntry(defaultMediaPath, device, version);
                if (entry != null) { return new DataServiceResult<DeviceSettings>(DataServiceState.OK, null, entry.DeviceSettings); }
                return new DataServiceResult<DeviceSettings>(DataServiceState.FileNotFound);
            }
            catch (Exception e)
            {
                return new DataServiceResult<DeviceSettings>(DataServiceState.Exception, e.Message);
            }
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public async Task<DataServiceResult<DrawTestSettings>> GetDrawTestSettingsAsync(string device, ShadowSenseVersion version)
        {
            try
            {
                var entry = await FindCacheEntry(defaultMediaPath, device, version);
                if (entry != null) { return new DataServiceResult<DrawTestSettings>(DataServiceState.OK, null, entry.DrawTestSettings); }
                return new DataServiceResult<DrawTestSettings>(DataServiceState.FileNotFound);
            }
            catch (Exception e)
            {
                return new DataServiceResult<DrawTestSettings>(DataServiceState.Exception, e.Message);
            }
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public async Task<DataServiceResult<TapTestSettings>> GetTapTestSettingsAsync(string device, ShadowSenseVersion version)
        {
            try
            {
                var entry = await FindCacheEntry(defaultMediaPath, device, version);
                if (entry != null) { return new DataServiceResult<TapTestSettings>(DataServiceState.OK, null, entry.TapTestSettings); }
                return new DataServiceResult<TapTestSettings>(DataServiceState.FileNotFound);
            }
            catch (Exception e)
            {
                return new DataServiceResult<TapTestSettings>(DataServiceState.Exception, e.Message);
            }
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="media">Media pack type</param>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public async Task<DataServiceResult<DeviceMediaConfiguration>> GetDeviceConfigurationAsync(string media, string device, ShadowSenseVersion version)
        {
            try
            {
                // The media name must match a MediaPaths folder name, ignoring case.
                var entry = await FindCacheEntry(media, device, version);
                if (entry != null) { return new DataServiceResult<DeviceMediaConfiguration>(DataServiceState.OK, null, entry.DeviceMediaConfiguration); }
                return new DataServiceResult<DeviceMediaConfiguration>(DataServiceState.FileNotFound);
            }
            catch (Exception e)
            {
                return new DataServiceResult<DeviceMediaConfiguration>(DataServiceState.Exception, e.Message);
            }
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="media">Media pack type</param>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public async Task<DataServiceResult<DeviceSettings>> GetDeviceSettingsAsync(string media, string device, ShadowSenseVersion version)
        {
            try
            {
                var entry = await FindCacheEntry(media, device, version);
                if (entry != null) { return new DataServiceResult<DeviceSettings>(DataServiceState.OK, null, entry.DeviceSettings); }
                return new DataServiceResult<DeviceSettings>(DataServiceState.FileNotFound);
            }
            catch (Exception e)
            {
                return new DataServiceResult<DeviceSettings>(DataServiceState.Exception, e.Message);
            }
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="media">Media pack type</param>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public async Task<DataServiceResult<DrawTestSettings>> GetDrawTestSettingsAsync(string media, string device, ShadowSenseVersion version)
        {
            try
            {
                var entry = await FindCacheEntry(media, device, version);
                if (entry != null) { return new DataServiceResult<DrawTestSettings>(DataServiceState.OK, null, entry.DrawTestSettings); }
                return new DataServiceResult<DrawTestSettings>(DataServiceState.FileNotFound);
            }
            catch (Exception e)
            {
                return new DataServiceResult<DrawTestSettings>(DataServiceState.Exception, e.Message);
            }
        }

        /// <summary>
        /// Gets a configuration for a specific device and version, rolling back to a prior
        /// version if the device is not supported on a specific version.
        /// </summary>
        /// <param name="media">Media pack type</param>
        /// <param name="device">Device name</param>
        /// <param name="version">Media pack version</param>
        /// <returns>Operation result</returns>
        public async Task<DataServiceResult<TapTestSettings>> GetTapTestSettingsAsync(string media, string device, ShadowSenseVersion version)
        {
            try
            {
                var entry = await FindCacheEntry(media, device, version);
                if (entry != null) { return new DataServiceResult<TapTestSettings>(DataServiceState.OK, null, entry.TapTestSettings); }
                return new DataServiceResult<TapTestSettings>(DataServiceState.FileNotFound);
            }
            catch (Exception e)
            {
                return new DataServiceResult<TapTestSettings>(DataServiceState.Exception, e.Message);
            }
        }

        /// <summary>
        /// Create a new device entry from constituent parts
        /// </summary>
        /// <returns>Device entry</returns>
        Task<List<ShadowSenseVersion>> CreateDeviceEntry()
        {
            // The new list is empty; OpenAsync adds versions to it directly.
            return Task.Run(() =>
            {
                return new List<ShadowSenseVersion>();
            });
        }

        /// <summary>
        /// Reversed comparison gives newest first, e.g. 2.1, 2.0, 1.5.
        /// </summary>
        static int ReverseOrderSort(ShadowSenseVersion x, ShadowSenseVersion y)
        {
            return y.CompareTo(x);
        }

        /// <summary>
        /// Strips the suffix ignoring case, e.g. "ABC_Config.XML" gives "ABC"; a name without the
        /// suffix is returned whole.
        /// </summary>
        static string BuildDeviceName(string filePath)
        {
            var idx = filePath.IndexOf("_config.xml", StringComparison.OrdinalIgnoreCase);
            return (idx < 0) ? filePath : filePath.Substring(0, idx);
        }

        string BuildDeviceSettingsPath(CacheKey key)
        {
            // Version.ToString() must rebuild the folder name exactly as found on disk, or
            // File.Exists fails and the entry loads empty.
            return Path.Combine(baseMediaPath, key.Media, key.Version.ToString(), key.Device + "_config.xml");
        }

        string BuildDeviceMediaConfigurationPath(CacheKey key)
        {
            // The media layout file has the same base name as the settings file but without
            // _config, e.g. ABC.xml next to ABC_config.xml.
            return Path.Combine(baseMediaPath, key.Media, key.Version.ToString(), key.Device + ".xml");
        }

        async Task<DictionaryValue> FindCacheEntry(string searchMedia, string searchDevice, ShadowSenseVersion searchVersion)
        {
            // An empty device name or null version yields null rather than an error.
            if ((!string.IsNullOrEmpty(searchDevice)) && (searchVersion != null))
            {
                var list = await devices.GetAsync(new DeviceKey(searchMedia, searchDevice));
                if (list != null)
                {
                    foreach (var version in list)
                    {
                        // The first version not newer than the request is the newest usable one,
                        // since the list is sorted newest first; e.g. a request for 2.5 with 3.0,
                        // 2.0, 1.0 available picks 2.0.
                        if (searchVersion.CompareTo(version) >= 0)
                        {
                            // The key holds the folder version actually found, not the requested
                            // one, so every request falling back to the same folder shares one
                            // entry.
                            return await cache.GetOrAddAsync(new CacheKey(searchMedia, searchDevice, version));
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the files for one version folder and fills the media layout with values only the
        /// older settings format holds.
        /// </summary>
        async Task<DictionaryValue> CreateCacheEntry(CacheKey key)
        {
            var settingsPath = BuildDeviceSettingsPath(key);
            OldDeviceSettings oldDeviceSettings = null;
            DeviceSettings deviceSettings = null;
            if (File.Exists(settingsPath))
            {
                // throwException is set, so a malformed file throws out of the factory instead of
                // leaving a partial entry.
                var deviceSettingsResult = await XmlHelper.ReadFromFileAsync<OldDeviceSettings>(settingsPath, throwException: true);
                if (deviceSettingsResult.Successful)
                {
                    oldDeviceSettings = deviceSettingsResult.Data;
                    // DeviceSettings is a clone, so the augmentation below, which reads
                    // oldDeviceSettings, never touches the returned settings.
                    deviceSettings = oldDeviceSettings.Clone();
                }
            }

            var deviceConfigPath = BuildDeviceMediaConfigurationPath(key);
            DeviceMediaConfiguration fileDevice = null;
            if (File.Exists(deviceConfigPath))
            {
                var deviceMediaConfigurationResult = await XmlHelper.ReadFromFileAsync<DeviceMediaConfiguration>(deviceConfigPath, throwException: true);
                if (deviceMediaConfigurationResult.Successful)
                {
                    fileDevice = deviceMediaConfigurationResult.Data;
                    // Screen size comes from the settings file; without it the size is 0.
                    fileDevice.ScreenWidth = oldDeviceSettings?.ScreenWidth ?? 0;
                    fileDevice.ScreenHeight = oldDeviceSettings?.ScreenHeight ?? 0;
                }
            }

            // Missing settings or a non-positive timeout both give the 60 default.
            int testTimeout = oldDeviceSettings?.TestTimeout ?? 60;
            if (testTimeout <= 0) { testTimeout = 60; }

            DrawTestSettings drawTestConfiguration = null;
            TapTestSettings tapTestConfiguration = null;

            if (oldDeviceSettings != null)
            {
                // Cloned so setting the timeout does not change the loaded settings object.
                drawTestConfiguration = oldDeviceSettings.DrawTestConfig?.Clone();
                if (drawTestConfiguration != null) { drawTestConfiguration.TestTimeout = testTimeout; }

                // With no settings file both test settings stay null; with one, tap settings
                // always exist, with an empty dot list when none are configured.
                tapTestConfiguration = new TapTestSettings
                {
                    TestTimeout = testTimeout,
                    Dots = oldDeviceSettings.TapTestConfig ?? new List<TapTestDot>()
                };

                // augment by what is missing in config.xml
                if (fileDevice != null)
                {
                    // The media layout takes its version from the settings file, not from the
                    // folder it was found in.
                    fileDevice.Version = new ShadowSenseVersion(oldDeviceSettings.VersionNumber);

                    // Sensor bars get the slave version when set, otherwise an empty version.
                    var slaveVersion = (oldDeviceSettings?.Slaves?.VersionNumber != null) ? oldDeviceSettings.Slaves.VersionNumber.Clone() : new ShadowSenseVersion();
                    int cameraCount = 0;
                    foreach (var sensorBar in fileDevice.SensorBars)
                    {
                        // Each bar gets its own copy so changing one bar's version cannot change
                        // another's.
                        sensorBar.Version = new ShadowSenseVersion(slaveVersion.Clone());
                        // Tracks the largest camera count over all bars; bars with fewer cameras
                        // do not lower it.
                        cameraCount = Math.Max(cameraCount, sensorBar.Cameras.Count);

                        var cameras = sensorBar.Cameras;
                        foreach (var camera in cameras)
                        {
                            var leds = camera.Leds;
                            foreach (var led in leds)
                            {
                                // int.MinValue marks a minimum absent from the file; it is derived
                                // as Value times LedThresholdMin, raised to at least
                                // LedThresholdMinCap, e.g. 200 x 0.5 with cap 120 gives 120.
                                if (led.Min == int.MinValue)
                                {
                                    if (led.Value != 0)
                                    {
                                        // The cast truncates toward zero before the cap is
                                        // applied.
                                        led.Min = Math.Max((int)(led.Value * oldDeviceSettings.LedThresholdMin), oldDeviceSettings.LedThresholdMinCap);
                                    }
                                    else
                                    {
                                        // A zero LED value forces a zero minimum, ignoring the
                                        // cap.
                                        led.Min = 0;
                                    }
                                }

                                // int.MaxValue marks a missing maximum; it becomes Value times
                                // LedThresholdMax, lowered to at most LedThresholdMaxCap, e.g. 200
                                // x 1.5 with cap 250 gives 250.
                                if (led.Max == int.MaxValue)
                                {
                                    if (led.Value != 0)
                                    {
                                        led.Max = Math.Min((int)(led.Value * oldDeviceSettings.LedThresholdMax), oldDeviceSettings.LedThresholdMaxCap);
                                    }
                                    else
                                    {
                                        led.Max = 0;
                                    }
                                }
                            }
                        }
                    }

                    fileDevice.LEDOrientation = oldDeviceSettings.LEDOrientation;
                    fileDevice.VisibilityUsage = oldDeviceSettings.VisibilityUsage;
                    // Zero when the layout has no sensor bars.
                    fileDevice.CamerasPerSensorBar = cameraCount;
                }
            }

            return new DictionaryValue
            {
                DeviceSettings = deviceSettings,
                DeviceMediaConfiguration = fileDevice,
                DrawTestSettings = drawTestConfiguration,
                TapTestSettings = tapTestConfiguration
            };
        }

        /// <summary>
        /// Task.Run keeps continuations off the caller's context so blocking on GetResult does not
        /// deadlock; exceptions are rethrown unwrapped.
        /// </summary>
        static TResult RunSynchronous<TResult>(Func<Task<TResult>> action)
        {
            return Task.Run(action).GetAwaiter().GetResult();
        }
    }
}
