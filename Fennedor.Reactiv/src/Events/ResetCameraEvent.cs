/*
 * Message naming the camera to reset by its moniker string.
 */
namespace Fennedor.Reactiv.Events
{
    public class ResetCameraEvent
    {
        public ResetCameraEvent(string moniker)
        {
            Moniker = moniker;
        }

        public string Moniker { get; private set; }
    }
}
