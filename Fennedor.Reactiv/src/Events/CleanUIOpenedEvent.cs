/*
 * Message recording which CleanUIOpenedSource value triggered it; the value is fixed at
 * construction.
 */
namespace Fennedor.Reactiv.Events
{
        public class CleanUIOpenedEvent
        {
                public CleanUIOpenedEvent(CleanUIOpenedSource source)
                {
                        Source = source;
                }

                public CleanUIOpenedSource Source { get; }
        }
}
