/*
 * Message with no payload; its type alone is the signal.
 */
namespace Fennedor.Reactiv.Events
{
    public class SplashScreenCloseEvent
    {
        public SplashScreenCloseEvent()
        {
        }
    }
}
