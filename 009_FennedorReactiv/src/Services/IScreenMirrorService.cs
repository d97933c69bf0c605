using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The screen mirroring service the app resolves through Splat (AirPlay, Chromecast and
    /// Miracast receivers). Only the members whose types are in the build are declared here; the
    /// implementation (ScreenMirrorService over the mirroring wrappers) is a later job.
    /// Callers watch the *ServerRunning flags with WhenAnyValue, so the service raises
    /// PropertyChanged.
    /// </summary>
    public interface IScreenMirrorService : INotifyPropertyChanged
    {
        bool AirPlayServerRunning { get; }

        bool ChromecastServerRunning { get; }

        bool MiracastServerRunning { get; }

        /// <summary>
        /// Starts the receivers, writing progress into the given text block.
        /// </summary>
        Task StartServers(TextBlock progressText);
    }
}
