// Stand-in for FM.LiveSwitch.ManagedThread (library not served): runs one callback on its own
// background thread once Start is called.
using System.Threading;

namespace FM.LiveSwitch
{
    public class ManagedThread
    {
        private readonly Thread thread;

        public ManagedThread(Action0 loop)
        {
            thread = new Thread(() => loop());
            thread.IsBackground = true;
        }

        public void Start()
        {
            thread.Start();
        }
    }
}
