// Stand-in for FM.LiveSwitch.ManagedCondition (library not served): a monitor condition.
// The caller holds the monitor on this object (Monitor.Enter/lock) around Halt and Pulse.
using System.Threading;

namespace FM.LiveSwitch
{
    public class ManagedCondition
    {
        /// <summary>
        /// Releases the caller's lock and waits until Pulse or the timeout; true when pulsed.
        /// </summary>
        public bool Halt(int timeoutMillis)
        {
            return Monitor.Wait(this, timeoutMillis);
        }

        public void Pulse()
        {
            Monitor.Pulse(this);
        }
    }
}
