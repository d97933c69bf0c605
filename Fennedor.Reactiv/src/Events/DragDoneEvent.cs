/*
 * Message passing on untyped drag arguments, stored exactly as given.
 */
using System.Windows;

namespace Fennedor.Reactiv.Events
{
    public class DragDoneEvent
    {
        public DragDoneEvent(object args)
        {
            Args = args;
        }

        public object Args { get; private set; }
    }
}
