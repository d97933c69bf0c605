/*
 * Declares an empty class with only a parameterless constructor and no state.
 */
namespace Fennedor.Helpers
{
    public class DebugTimerHelper
    {
        public DebugTimerHelper()
        {
        }
    }
}
