using System.ComponentModel;
using ShadowSense;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The ShadowSense touch bar of an IWB, as the app sees it: whether one is attached and
    /// whether its firmware can pass keyboard and serial data through (phone keyboard, display
    /// OSD menu).
    /// </summary>
    public interface IShadowSenseDeviceService : INotifyPropertyChanged
    {
        bool ShadowSenseDetected { get; }

        bool KeyboardServiceSupported { get; }

        /// <summary>
        /// The open bar, or null.
        /// </summary>
        IShadowSenseDevice Device { get; }
    }
}
