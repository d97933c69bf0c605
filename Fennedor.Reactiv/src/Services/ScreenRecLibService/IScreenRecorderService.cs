using System.Threading.Tasks;
using Screen = Fennedor.Helpers.Screen;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Records a display with microphone and speaker sound to the file named in the config
    /// (implemented by ScreenRecLibService, used by LibraryViewModel's record command).
    /// </summary>
    public interface IScreenRecorderService
    {
        /// <summary>
        /// True once recording runs; false when it could not start.
        /// </summary>
        Task<bool> StartRecordAsync(Screen displayDevice, IAudioDeviceId microphoneDevice, IAudioDeviceId speakerDevice, ScreenRecorderServiceConfig config);

        Task StopRecordAsync();
    }
}
