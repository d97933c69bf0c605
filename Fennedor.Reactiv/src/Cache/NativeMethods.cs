using System;
using System.Runtime.InteropServices;

namespace Fennedor.Reactiv.Cache
{
    /// <summary>GDI calls of the cache creators: freeing the HBITMAP a System.Drawing bitmap handed to WPF.</summary>
    internal static class NativeMethods
    {
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteObject(IntPtr hObject);
    }
}
