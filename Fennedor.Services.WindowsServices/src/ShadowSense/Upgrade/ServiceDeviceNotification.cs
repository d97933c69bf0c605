using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// Rewritten to assume running as a service aswell as standard.
    /// </summary>
    public class ServiceDeviceNotification : IDeviceNotification, IDisposable
    {
        #region Attributes & Properties

        /// <summary>
        /// Maps each registered device class to the notification handle returned for it. A class
        /// can be registered at most once, and Dispose unregisters every handle still held here.
        /// </summary>
        private readonly Dictionary<Guid, IntPtr> handles = new Dictionary<Guid, IntPtr>();

        private Subject<DeviceNotificationEventArgs> deviceAttachedObservable;
        public IObservable<DeviceNotificationEventArgs> DeviceAttachedObservable
        {
            get
            {
                return deviceAttachedObservable;
            }
        }

        private Subject<DeviceNotificationEventArgs> deviceRemovedObservable;
        public IObservable<DeviceNotificationEventArgs> DeviceRemovedObservable
        {
            get
            {
                return deviceRemovedObservable;
            }
        }

        private bool disposed;
        private HwndSource hwndSource;
        private HwndSourceHook hwndSourceHook;
        private readonly IntPtr serviceHandle;
        #endregion

        #region Constructors & Destructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceDeviceNotification"/> class.
        /// </summary>
        public ServiceDeviceNotification() : this(IntPtr.Zero) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceDeviceNotification"/> class.
        /// </summary>
        /// <param name="serviceHandle">The <see cref="IntPtr"/> containing the service handle.</param>
        public ServiceDeviceNotification(IntPtr serviceHandle)
        {
            // Initializes the event handlers first.
            this.deviceAttachedObservable = new Subject<DeviceNotificationEventArgs>();
            this.deviceRemovedObservable = new Subject<DeviceNotificationEventArgs>();
            this.serviceHandle = serviceHandle;

            // Without a service handle, a zero-size window is created to receive WM_DEVICECHANGE,
            // and the hook turns those messages into observable events. In service mode no window
            // exists and hwndSource stays null.
            if (serviceHandle == IntPtr.Zero)
            {
                this.hwndSource = new HwndSource(0, 0, 0, 0, 0, "fake", IntPtr.Zero);
                // The delegate is kept in a field so it stays referenced while hooked and the same
                // instance can be passed to RemoveHook in Dispose.
                this.hwndSourceHook = new HwndSourceHook(HwndSourceHook);
                this.hwndSource.AddHook(hwndSourceHook);
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="ServiceDeviceNotification"/> class.
        /// </summary>
        ~ServiceDeviceNotification()
        {
            this.Dispose(false);
        }
        #endregion

        #region IDeviceNotification Members
        /// <summary>
        /// Method to register a USB device class with device notifications when using service mode.
        /// </summary>
        /// <param name="classGuid">The <see cref="Guid"/> for the specific device class.</param>
        /// <returns>True if successful, false if exception occurs.</returns>
        public bool Register(Guid classGuid)
        {
            IntPtr pDeviceBroadcastInterface = IntPtr.Zero;

            try
            {
                lock (this.handles)
                {
                    // Returns false for a class that is already registered and keeps the existing
                    // handle.
                    if (this.handles.ContainsKey(classGuid))
                        return false;

                    // dbcc_size must hold the marshalled size of the structure so the system knows
                    // how many bytes to read.
                    int deviceBroadcastInterfaceSize = Marshal.SizeOf<Win32Native.DEV_BROADCAST_DEVICEINTERFACE>();
                    Win32Native.DEV_BROADCAST_DEVICEINTERFACE deviceBroadcastInterface = new Win32Native.DEV_BROADCAST_DEVICEINTERFACE
                    {
                        dbcc_size = deviceBroadcastInterfaceSize,
                        dbcc_devicetype = Win32Native.DeviceBroadcastType.DEVTYP_DEVICEINTERFACE,
                        dbcc_reserved = 0,
                        dbcc_classguid = classGuid
                    };

                    // The unmanaged copy is needed only for the registration call; the finally
                    // block frees it whether registration succeeds or throws.
                    pDeviceBroadcastInterface = Marshal.AllocHGlobal(deviceBroadcastInterfaceSize);
                    Marshal.StructureToPtr(deviceBroadcastInterface, pDeviceBroadcastInterface, true);

                    // The recipient handle and the flag must agree, since the flag tells the
                    // system whether the handle is a window or a service status handle.
                    if (this.serviceHandle == IntPtr.Zero)
                    {
                        var deviceNotificationHandle = Win32Native.RegisterDeviceNotification(this.hwndSource.Handle,
                            pDeviceBroadcastInterface, Win32Native.DEVICE_NOTIFY_WINDOW_HANDLE);

                        this.handles.Add(classGuid, deviceNotificationHandle);
                    }
                    else
                    {
                        var deviceNotificationHandle = Win32Native.RegisterDeviceNotification(this.serviceHandle,
                            pDeviceBroadcastInterface, Win32Native.DEVICE_NOTIFY_SERVICE_HANDLE);

                        this.handles.Add(classGuid, deviceNotificationHandle);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (pDeviceBroadcastInterface != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pDeviceBroadcastInterface);
                    pDeviceBroadcastInterface = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Method to unregister a device class from device notifications when using service mode.
        /// </summary>
        /// <param name="classGuid">The <see cref="Guid"/> for the specific device class.</param>
        /// <returns>True if successful, false if exceptions occur.</returns>
        public bool Unregister(Guid classGuid)
        {
            try
            {
                lock (this.handles)
                {
                    // Returns false for a class that was never registered.
                    if (!this.handles.ContainsKey(classGuid))
                        return false;

                    Win32Native.UnregisterDeviceNotification(this.handles[classGuid]);
                    this.handles.Remove(classGuid);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Window Notification Method
        /// <summary>
        /// Method called by the registered HwndSourceHook to capture window events and produce its own device events.
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only device arrival and removal-complete are acted on; every message passes through
            // with handled left false, so other hooks on the window still see it.
            if (msg == Win32Native.WM_DEVICECHANGE)
            {
                int value = wParam.ToInt32();

                if (value == Win32Native.DBT_DEVICEARRIVAL || value == Win32Native.DBT_DEVICEREMOVECOMPLETE)
                {
                    // The common header is read first because other broadcast types have different
                    // layouts; lParam is read as the larger interface structure only once the type
                    // is confirmed.
                    var deviceBroadcastHeader =
                        Marshal.PtrToStructure<Win32Native.DEV_BROADCAST_HEADER>(lParam);
                    if (deviceBroadcastHeader.dbcc_devicetype == Win32Native.DeviceBroadcastType.DEVTYP_DEVICEINTERFACE)
                    {
                        Win32Native.DEV_BROADCAST_DEVICEINTERFACE deviceBroadcastDeviceInterface =
                            Marshal.PtrToStructure<Win32Native.DEV_BROADCAST_DEVICEINTERFACE>(lParam);

                        DeviceNotificationEventArgs args = new DeviceNotificationEventArgs(
                            deviceBroadcastDeviceInterface.dbcc_classguid, deviceBroadcastDeviceInterface.dbcc_name);

                        // OnNext runs synchronously, so subscribers execute on the window's thread
                        // inside this hook.
                        if (value == Win32Native.DBT_DEVICEARRIVAL)
                            this.deviceAttachedObservable.OnNext(args);
                        else
                            this.deviceRemovedObservable.OnNext(args);
                    }
                }
            }

            return IntPtr.Zero;
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Disposes of anything used within the device id.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Method to dispose of any disposable items.
        /// </summary>
        /// <param name="disposing">True if disposing, false if attempting to finalize.</param>
        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!this.disposed)
            {
                foreach (var entry in this.handles)
                {
                    Win32Native.UnregisterDeviceNotification(entry.Value);
                }

                this.handles.Clear();

                // The hook is removed before the window is disposed so no further device messages
                // reach this instance.
                if (hwndSource != null)
                {
                    hwndSource.RemoveHook(hwndSourceHook);
                    this.hwndSourceHook = null;
                }

                // Disposing the subjects releases their observers; a later OnNext on them would
                // throw ObjectDisposedException.
                SafeDispose(ref this.deviceAttachedObservable);
                SafeDispose(ref this.deviceRemovedObservable);
                SafeDispose(ref this.hwndSource);

                this.disposed = true;
            }
        }

        /// <summary>
        /// Disposes of the object and sets it to its default value making it eligible for garbage collection.
        /// </summary>
        /// <typeparam name="T">Type of object being disposed.</typeparam>
        /// <param name="obj">Object to dispose of and set to null.</param>
        private void SafeDispose<T>(ref T obj) where T : IDisposable
        {
            // Exceptions from Dispose are ignored and the reference is always reset, so a later
            // call finds null and skips it.
            try
            {
                obj?.Dispose();
            }
            catch (Exception)
            {
                // Ignore.
            }
            finally
            {
                obj = default(T);
            }
        }
        #endregion
    }
}
