/*
 * Register and Unregister take a device class Guid and return a bool; attach and removal events
 * are delivered through the two observables as DeviceNotificationEventArgs.
 */
using System;

using ShadowSense.Models;

namespace ShadowSense.Upgrade
{
    public interface IDeviceNotification
    {
        IObservable<DeviceNotificationEventArgs> DeviceAttachedObservable { get; }
        IObservable<DeviceNotificationEventArgs> DeviceRemovedObservable { get; }
        bool Register(Guid classGuid);
        bool Unregister(Guid classGuid);
    }
}
