/*
 * Message carrying one flag, true to fade in, which cannot change after construction.
 */
namespace Fennedor.Reactiv.Events
{
        public class CleanUIHandleFadeEvent
        {
                public CleanUIHandleFadeEvent(bool fadeIn)
                {
                        FadeIn = fadeIn;
                }

                public bool FadeIn { get; }
        }
}
