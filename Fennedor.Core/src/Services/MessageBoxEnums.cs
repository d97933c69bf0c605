namespace Fennedor.Services
{
    /// <summary>
    /// Button sets of the standard message box; the view model builds the buttons for each.
    /// </summary>
    public enum StandardMessageBoxButton
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCheckMarkAndX,
        Close,
        Delete,
    }

    /// <summary>
    /// Result of a standard message box. None is the unset default; Abort is what a forced close reports.
    /// </summary>
    public enum StandardMessageBoxResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No,
        Abort,
        Delete,
    }

    /// <summary>
    /// Image of a standard message box; Error, Hand, Stop, Exclamation and Warning are shown.
    /// </summary>
    public enum StandardMessageBoxImage
    {
        None,
        Error,
        Hand,
        Stop,
        Question,
        Exclamation,
        Warning,
        Information,
        Done,
        Restart,
    }

    /// <summary>
    /// Result of a custom message box: OK/Cancel or one of up to four custom buttons; Abort on a forced close.
    /// </summary>
    public enum CustomMessageBoxResult
    {
        None,
        OK,
        Cancel,
        Abort,
        Custom1,
        Custom2,
        Custom3,
        Custom4,
    }

    public enum CustomMessageBoxImage
    {
        None,
        Error,
        Hand,
        Stop,
        Question,
        Exclamation,
        Warning,
        Asterisk,
        Information,
    }
}
