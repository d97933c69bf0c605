/*
 * Message carrying one flick speed as a double, fixed at construction.
 */
namespace Fennedor.Reactiv.Events
{
    public class FlickSpeedEvent
    {
        public FlickSpeedEvent(double speed)
        {
            Speed = speed;
        }

        public double Speed { get; private set; }
    }
}
