/*
 * Message carrying the MediaItemViewModel to remove. ExitWorkspace stays false unless the caller
 * marks the removal as part of leaving the workspace.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
    public class RemoveMediaItemEvent
    {
        public RemoveMediaItemEvent(MediaItemViewModel mi, bool exitWorkspace = false)
        {
            MediaItemViewModel = mi;
            ExitWorkspace = exitWorkspace;
        }

        public MediaItemViewModel MediaItemViewModel { get; private set; }

        public bool ExitWorkspace { get; private set; }
    }
}
