/*
 * Message setting the volume of one screen mirror connection, identified by id and connection
 * type. The integer volume is stored as given, with no range check.
 */
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Events
{
    public class ScreenMirrorVolumeEvent
    {
        public ScreenMirrorVolumeEvent(string connectionId, ScreenMirrorConnectionType connectionType, int v)
        {
            ConnectionId = connectionId;
            ConnectionType = connectionType;
            Volume = v;
        }

        public string ConnectionId { get; private set; }

        public ScreenMirrorConnectionType ConnectionType { get; private set; }

        public int Volume { get; private set; }
    }
}
