/*
 * Turns Windows device-change messages into two Rx streams for the interface classes registered
 * through this object. Register stores, per class GUID, the handle that RegisterDeviceNotification
 * returns. The static Win32Native.DeviceChange event delivers every message, and OnDeviceChange
 * passes on only those whose handle is in that map, split into arrivals and completed removals.
 * The handle map also serves as the lock for Register, Unregister, the handler and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// Plug and unplug notifications for the device interface classes registered with it, for
    /// desktop programs (ServiceDeviceNotification is the service form). Each class is registered
    /// once with RegisterDeviceNotification; arrival and removal messages for it become
    /// DeviceAttached/DeviceRemoved events.
    /// </summary>
    public class DeviceNotification : IDeviceNotification, IDisposable
    {
        /// <summary>
        /// Maps each class GUID to its notification handle, with at most one per class; Dispose
        /// unregisters exactly what is listed here.
        /// </summary>
        private readonly Dictionary<Guid, IntPtr> handles = new Dictionary<Guid, IntPtr>();
        private readonly Subject<DeviceNotificationEventArgs> deviceAttachedObservable = new Subject<DeviceNotificationEventArgs>();
        private readonly Subject<DeviceNotificationEventArgs> deviceRemovedObservable = new Subject<DeviceNotificationEventArgs>();
        private bool disposed;

        public DeviceNotification()
        {
            // The static event keeps this instance reachable and receiving messages until Dispose
            // removes the handler.
            Win32Native.DeviceChange += this.OnDeviceChange;
        }

        public IObservable<DeviceNotificationEventArgs> DeviceAttachedObservable => this.deviceAttachedObservable;

        public IObservable<DeviceNotificationEventArgs> DeviceRemovedObservable => this.deviceRemovedObservable;

        /// <summary>False if the class is already registered or the registration fails.</summary>
        public bool Register(Guid classGuid)
        {
            lock (this.handles)
            {
                if (this.handles.ContainsKey(classGuid)) return false;

                var filter = new Win32Native.DEV_BROADCAST_DEVICEINTERFACE
                {
                    dbcc_size = Marshal.SizeOf<Win32Native.DEV_BROADCAST_DEVICEINTERFACE>(),
                    dbcc_devicetype = Win32Native.DeviceBroadcastType.DEVTYP_DEVICEINTERFACE,
                    dbcc_classguid = classGuid,
                };
                // The filter sits in unmanaged memory only for the call; the finally frees it on
                // success, failure and early return alike.
                IntPtr pFilter = Marshal.AllocHGlobal(filter.dbcc_size);
                try
                {
                    Marshal.StructureToPtr(filter, pFilter, false);
                    var handle = Win32Native.RegisterDeviceNotification(IntPtr.Zero, pFilter, Win32Native.DEVICE_NOTIFY_WINDOW_HANDLE);
                    // A zero handle means the system refused; nothing is stored, so the class can
                    // be tried again.
                    if (handle == IntPtr.Zero) return false;
                    this.handles.Add(classGuid, handle);
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(pFilter);
                }
            }
        }

        public bool Unregister(Guid classGuid)
        {
            lock (this.handles)
            {
                if (!this.handles.TryGetValue(classGuid, out var handle)) return false;
                // The entry is dropped before the native call, so the class can be registered
                // again even when unregistering reports failure.
                this.handles.Remove(classGuid);
                return Win32Native.UnregisterDeviceNotification(handle);
            }
        }

        private void OnDeviceChange(IntPtr handle, int eventType, Win32Native.DEV_BROADCAST_DEVICEINTERFACE data)
        {
            lock (this.handles)
            {
                // Drops messages for handles registered by other instances, and any message that
                // arrives once Dispose has begun.
                if (this.disposed || !this.handles.ContainsValue(handle)) return;
            }

            var args = new DeviceNotificationEventArgs(data.dbcc_classguid, data.dbcc_name);
            // Events are raised outside the lock, so subscribers never run while it is held; other
            // event types are ignored.
            if (eventType == Win32Native.DBT_DEVICEARRIVAL)
                this.deviceAttachedObservable.OnNext(args);
            else if (eventType == Win32Native.DBT_DEVICEREMOVECOMPLETE)
                this.deviceRemovedObservable.OnNext(args);
        }

        public void Dispose()
        {
            lock (this.handles)
            {
                // The flag turns a second Dispose into a no-op.
                if (this.disposed) return;
                this.disposed = true;
                foreach (var handle in this.handles.Values)
                {
                    Win32Native.UnregisterDeviceNotification(handle);
                }
                this.handles.Clear();
            }

            Win32Native.DeviceChange -= this.OnDeviceChange;
            this.deviceAttachedObservable.Dispose();
            this.deviceRemovedObservable.Dispose();
        }
    }
}
