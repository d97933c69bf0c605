/*
 * Message forwarding one NAudio WaveInEventArgs, which holds the captured buffer and its recorded
 * byte count.
 */
using NAudio.Wave;

namespace Fennedor.Reactiv.Events
{
    public class AudioUpdateEvent
    {
        public AudioUpdateEvent(WaveInEventArgs args)
        {
            Args = args;
        }

        public WaveInEventArgs Args { get; private set; }
    }
}
