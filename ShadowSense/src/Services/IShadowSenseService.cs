using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ShadowSense.Services
{
    /// <summary>
    /// API service for accessing a Touch device.
    /// </summary>
    public interface IShadowSenseService
    {
        /// <summary>
        /// Gets an indicator that the service is running.
        /// </summary>
        bool Running { get; }

        /// <summary>
        /// Starts the service.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the service.
        /// </summary>
        void Stop();

        /// <summary>
        /// Gets the device attached observable.
        /// </summary>
        IObservable<ShadowSenseDeviceInfo> DeviceInsertedObservable { get; }

        /// <summary>
        /// Gets the device removed observable.
        /// </summary>
        IObservable<ShadowSenseDeviceInfo> DeviceRemovedObservable { get; }

        /// <summary>
        /// Gets the refresh observable.
        /// </summary>
        IObservable<ShadowSenseRefreshType> DeviceRefreshObservable { get; }

        /// <summary>
        /// Gets the list of attached TUIO devices.
        /// </summary>
        IList<ShadowSenseDeviceInfo> AllDevices { get; }

        /// <summary>
        /// Gets the list of attached application devices.
        /// </summary>
        IList<ShadowSenseDeviceInfo> HidDevices { get; }

        /// <summary>
        /// Gets the list of attached upgrade devices.
        /// </summary>
        IList<ShadowSenseDeviceInfo> DfuDevices { get; }

        /// <summary>
        /// Looks up a device by its path; the returned info carries no open device.
        /// </summary>
        ShadowSenseDeviceInfo GetInfo(string devicePath);
        /// <summary>
        /// When ensureOpen is true, the device is requested already opened.
        /// </summary>
        IShadowSenseDevice GetDevice(string devicePath, bool ensureOpen);
        /// <summary>
        /// Async form of GetInfo.
        /// </summary>
        Task<ShadowSenseDeviceInfo> GetInfoAsync(string devicePath);
        /// <summary>
        /// Async form of GetDevice, with the same ensureOpen meaning.
        /// </summary>
        Task<IShadowSenseDevice> GetDeviceAsync(string devicePath, bool ensureOpen);

        IShadowSenseDevice GetDevice(string devicePath, bool ensureOpen, ConnectionType connectionType);
        Task<IShadowSenseDevice> GetDeviceAsync(string devicePath, bool ensureOpen, ConnectionType connectionType);

        /// <summary>
        /// Executes the driver uninstall and service restart.
        /// </summary>
        /// <param name="runAsExternalApp">Execute using other application</param>
        /// <returns>The result of the action</returns>
        UninstallAndRescanAsyncResult UninstallAndRescan(bool runAsExternalApp);

        /// <summary>
        /// Executes the driver uninstall and service restart. The TUIO service must be restarted.
        /// </summary>
        /// <param name="devicePath">The device path</param>
        /// <param name="runAsExternalApp">Execute using other application</param>
        /// <returns>The result of the action</returns>
        UninstallAndRescanAsyncResult UninstallAndRescan(string devicePath, bool runAsExternalApp);

        /// <summary>
        /// Asynchronously executes the driver uninstall and service restart. The TUIO service will be restarted.
        /// </summary>
        /// <param name="runAsExternalApp">Execute using other application</param>
        /// <returns>The result of the action</returns>
        Task<UninstallAndRescanAsyncResult> UninstallAndRescanAsync(bool runAsExternalApp);

        /// <summary>
        /// Asynchronously executes the driver uninstall and service restart. The TUIO service will be restarted.
        /// </summary>
        /// <param name="devicePath">The device path</param>
        /// <param name="runAsExternalApp">Execute using other application</param>
        /// <returns>The result of the action</returns>
        Task<UninstallAndRescanAsyncResult> UninstallAndRescanAsync(string devicePath, bool runAsExternalApp);
    }
}
