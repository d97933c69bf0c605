namespace Fennedor.Events
{
    /// <summary>
    /// Sent on the message bus when a modal hosted window opens (true) and closes (false).
    /// </summary>
    public class WindowDialogOpenStateEvent
    {
        public WindowDialogOpenStateEvent(bool isOpen)
        {
            IsOpen = isOpen;
        }

        public bool IsOpen { get; }
    }
}
