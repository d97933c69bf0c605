/*
 * Contract for a data service that is opened on one or two media paths, queried for device
 * configuration, device settings, draw-test settings and tap-test settings, and closed. Each query
 * is keyed by a device string and a ShadowSenseVersion and comes in two forms, one of which also
 * takes a media string. Every result is wrapped in DataServiceResult, which is generic over the
 * model type for the four queries. The eleven synchronous members each have an Async twin with the
 * same parameters that returns the same result inside a Task.
 */
using System.Threading.Tasks;

using ShadowSense.Models;

namespace ShadowSense.Services
{
    public interface IDeviceDataService
    {
        DataServiceResult Open(string defaultMediaPath);
        /// <summary>
        /// Takes a base media path as well as the default path; the one-argument overload takes
        /// only the default.
        /// </summary>
        DataServiceResult Open(string baseMediaPath, string defaultMediaPath);
        DataServiceResult Close();
        DataServiceResult<DeviceMediaConfiguration> GetDeviceConfiguration(string device, ShadowSenseVersion version);
        DataServiceResult<DeviceSettings> GetDeviceSettings(string device, ShadowSenseVersion version);
        DataServiceResult<DrawTestSettings> GetDrawTestSettings(string device, ShadowSenseVersion version);
        DataServiceResult<TapTestSettings> GetTapTestSettings(string device, ShadowSenseVersion version);
        /// <summary>
        /// These four overloads repeat the queries above with an extra leading media argument and
        /// keep the same result types.
        /// </summary>
        DataServiceResult<DeviceMediaConfiguration> GetDeviceConfiguration(string media, string device, ShadowSenseVersion version);
        DataServiceResult<DeviceSettings> GetDeviceSettings(string media, string device, ShadowSenseVersion version);
        DataServiceResult<DrawTestSettings> GetDrawTestSettings(string media, string device, ShadowSenseVersion version);
        DataServiceResult<TapTestSettings> GetTapTestSettings(string media, string device, ShadowSenseVersion version);
        /// <summary>
        /// The Task-returning members from here on mirror the synchronous members above, one to
        /// one.
        /// </summary>
        Task<DataServiceResult> OpenAsync(string defaultMediaPath);
        Task<DataServiceResult> OpenAsync(string baseMediaPath, string defaultMediaPath);
        Task<DataServiceResult> CloseAsync();
        Task<DataServiceResult<DeviceMediaConfiguration>> GetDeviceConfigurationAsync(string device, ShadowSenseVersion version);
        Task<DataServiceResult<DeviceSettings>> GetDeviceSettingsAsync(string device, ShadowSenseVersion version);
        Task<DataServiceResult<DrawTestSettings>> GetDrawTestSettingsAsync(string device, ShadowSenseVersion version);
        Task<DataServiceResult<TapTestSettings>> GetTapTestSettingsAsync(string device, ShadowSenseVersion version);
        Task<DataServiceResult<DeviceMediaConfiguration>> GetDeviceConfigurationAsync(string media, string device, ShadowSenseVersion version);
        Task<DataServiceResult<DeviceSettings>> GetDeviceSettingsAsync(string media, string device, ShadowSenseVersion version);
        Task<DataServiceResult<DrawTestSettings>> GetDrawTestSettingsAsync(string media, string device, ShadowSenseVersion version);
        Task<DataServiceResult<TapTestSettings>> GetTapTestSettingsAsync(string media, string device, ShadowSenseVersion version);
    }
}
