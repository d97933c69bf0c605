// Stand-in for CefSharp: the value types the app's code names.
using System;

namespace CefSharp
{
    /// <summary>A mouse position with modifier flags, as sent to a browser host.</summary>
    public struct MouseEvent
    {
        public MouseEvent(int x, int y, CefEventFlags modifiers)
        {
            X = x;
            Y = y;
            Modifiers = modifiers;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public CefEventFlags Modifiers { get; set; }
    }

    /// <summary>One touch point, as sent to a browser host.</summary>
    public class TouchEvent
    {
        public int Id { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float RadiusX { get; set; }
        public float RadiusY { get; set; }
        public float RotationAngle { get; set; }
        public float Pressure { get; set; }
        public CefSharp.Enums.TouchEventType Type { get; set; }
        public CefEventFlags Modifiers { get; set; }
    }

    /// <summary>A browser cookie.</summary>
    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public DateTime? Expires { get; set; }
    }
}

namespace CefSharp.Structs
{
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct CursorInfo
    {
        public IntPtr Buffer { get; set; }
        public Size Size { get; set; }
    }
}

// The app imports these namespaces without using a type from them; the markers only let them exist.
namespace CefSharp.DevTools.HeadlessExperimental
{
    internal static class NamespaceMarker
    {
    }
}

namespace CefSharp.DevTools.WebAuthn
{
    internal static class NamespaceMarker
    {
    }
}
