/*
 * Payload carrying one MediaItemViewModel in the settable MIVM property.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Events
{
    public class ResetToolbarEvent
    {
        public MediaItemViewModel MIVM { get; set; }
    }
}
