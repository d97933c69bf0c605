/*
 * Message with no payload; subscribers react to its type alone.
 */
namespace Fennedor.Reactiv.Events
{
    public class WorkspaceLoadCompletedEvent
    {
        public WorkspaceLoadCompletedEvent()
        {
        }
    }
}
