// Stand-in for CefSharp: the enums the app's code names (only the members it uses).
using System;

namespace CefSharp
{
    public enum CefErrorCode
    {
        None = 0,
        Aborted = -3,
        UnknownUrlScheme = -302,
    }

    /// <summary>
    /// CefSharp has SingletonTab after CurrentTab, so values from NewForegroundTab on are one lower
    /// here.
    /// </summary>
    public enum WindowOpenDisposition
    {
        Unknown,
        CurrentTab,
        NewForegroundTab,
        NewBackgroundTab,
        NewPopup,
        NewWindow,
    }

    public enum CefMenuCommand
    {
        NotFound = -1,
    }

    [Flags]
    public enum CefEventFlags : uint
    {
        None = 0,
        LeftMouseButton = 1 << 4,
        MiddleMouseButton = 1 << 5,
        RightMouseButton = 1 << 6,
    }

    public enum CefReturnValue
    {
        Cancel = 0,
        Continue = 1,
        ContinueAsync = 2,
    }

    public enum MouseButtonType
    {
        Left = 0,
        Middle,
        Right,
    }
}

namespace CefSharp.Enums
{
    public enum CursorType
    {
        Pointer = 0,
    }

    public enum TouchEventType
    {
        Released = 0,
        Pressed,
        Moved,
        Cancelled,
    }
}
