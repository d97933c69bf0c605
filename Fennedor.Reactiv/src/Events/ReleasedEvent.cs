/*
 * Message carrying the released ActionModel, stored without checks.
 */
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.Events
{
    public class ReleasedEvent
    {
        public ReleasedEvent(ActionModel obj)
        {
            Action = obj;
        }

        public ActionModel Action { get; private set; }
    }
}
