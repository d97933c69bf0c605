using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using DynamicData;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The screen mirroring service the app resolves through Splat (AirPlay, Chromecast and
    /// Miracast receivers), implemented by ScreenMirrorService over the mirroring wrappers.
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

        IObservable<IChangeSet<BaseThumbnailViewModel, string>> ConnectionChangeSet { get; }

        ReadOnlyObservableCollection<BaseThumbnailViewModel> AirplayClients { get; }

        ReadOnlyObservableCollection<BaseThumbnailViewModel> MiracastClients { get; }

        ReadOnlyObservableCollection<BaseThumbnailViewModel> ChromecastClients { get; }

        BaseThumbnailViewModel GetThumbnailViewModel(string idOrName);

        void DisconnectDevice(string connectionId, ScreenMirrorConnectionType type);

        void SetVolume(string connectionId, ScreenMirrorConnectionType type, int volume);

        void SendUibcTouchEvent(string connectionId, ScreenMirrorConnectionType type, evmenia.miramirror.managed.sdk.ManagedEvmeniaUIBCTouch[] touches);

        void SendUibcPenEvent(string connectionId, ScreenMirrorConnectionType type, evmenia.miramirror.managed.sdk.ManagedEvmeniaUIBCPen[] pens);

        void SendUibcKeyboardEvent(string connectionId, ScreenMirrorConnectionType type, int hidCode, int modifiers);

        Task<string> GetDLLVersion(ScreenMirrorService.ScreenMirrorSelection selection);
    }
}
