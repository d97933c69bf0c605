// Plain stand-in for the native types of the Direct3D/DXGI/surface-queue renderer that
// Fennedor.Reactiv.DirectX holds by pointer. Each object is a block of unmanaged memory whose
// first field is a handle to the stand-in's managed state (StandInObject); these pointers are not
// real COM objects and must not reach real Direct3D or WPF interop calls.
using System;
using System.Runtime.InteropServices;

/// <summary>Window handle target (opaque).</summary>
public struct HWND__
{
    public int unused;
}

[StructLayout(LayoutKind.Sequential)]
public struct IDirect3D9Ex
{
    internal IntPtr handle;
}

[StructLayout(LayoutKind.Sequential)]
public struct IDirect3DDevice9Ex
{
    internal IntPtr handle;
}

[StructLayout(LayoutKind.Sequential)]
public struct ISurfaceQueue
{
    internal IntPtr handle;
}

[StructLayout(LayoutKind.Sequential)]
public struct ISurfaceProducer
{
    internal IntPtr handle;
}

[StructLayout(LayoutKind.Sequential)]
public struct ISurfaceConsumer
{
    internal IntPtr handle;
}

/// <summary>Native surface manager; 144 bytes, freed with Module1.dib + Module1.delete.</summary>
[StructLayout(LayoutKind.Sequential, Size = 144)]
public struct D3DSurfaceManager
{
    internal IntPtr handle;
}

/// <summary>Desktop capture on one adapter output (recorder side).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ScreenCapture
{
    internal IntPtr handle;
}

/// <summary>Audio input device capture (recorder side).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct AudioCapture
{
    internal IntPtr handle;
}

/// <summary>Encoder and file writer (recorder side).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MediaWriter
{
    internal IntPtr handle;
}

/// <summary>Untyped object box for objects the caller holds as void* (devices, surfaces, handles).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ObjectBox
{
    internal IntPtr handle;
}
