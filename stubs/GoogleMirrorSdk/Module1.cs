// Plain stand-in for the native Google Cast receiver SDK that the evmenia.googlemirror.managed wrapper (GoogleMirrorManagedApi)
// calls: the assembly's global native functions (Module1, under the short names the wrapper calls) and
// the native GoogleMirrorApi object. It keeps the server's open and broadcasting state and reports the
// simulated sender GOOGLECAST_SIMULATED_SENDER names (stubs/MirrorSimulatedSender); it decodes and
// shows nothing (the real SDK is a device host and is not rebuilt). Compiled into the wrapper's
// assembly, as the native side of the mixed-mode original is.
using System;
using System.Runtime.InteropServices;
using evmenia.sdk;

namespace evmenia.googlemirror.sdk
{
    /// <summary>
    /// The native object: 8 bytes (the wrapper allocates that size), holding a handle to the receiver state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GoogleMirrorApi
    {
        internal IntPtr m_impl;
    }

    internal sealed class GoogleMirrorReceiver
    {
        internal bool ServerOpen = true;
        internal bool Broadcasting = true;
        internal SimulatedSender Sender;
    }
}

internal static unsafe class Module1
{
    private const int S_OK = 0;

    internal static void* @new(ulong size)
    {
        return Marshal.AllocHGlobal((IntPtr)(long)size).ToPointer();
    }

    internal static void delete(void* memory)
    {
        if (memory != null)
            Marshal.FreeHGlobal((IntPtr)memory);
    }

    /// <summary>Constructs the native object in place (the wrapper's constructor).</summary>
    internal static evmenia.googlemirror.sdk.GoogleMirrorApi* qb(evmenia.googlemirror.sdk.GoogleMirrorApi* self)
    {
        self->m_impl = GCHandle.ToIntPtr(GCHandle.Alloc(new evmenia.googlemirror.sdk.GoogleMirrorReceiver()));
        return self;
    }

    /// <summary>Destructs the native object (the wrapper's Dispose).</summary>
    internal static void qa(evmenia.googlemirror.sdk.GoogleMirrorApi* self)
    {
        if (self->m_impl == IntPtr.Zero)
            return;
        pv(self);
        GCHandle.FromIntPtr(self->m_impl).Free();
        self->m_impl = IntPtr.Zero;
    }

    /// <summary>Closes the server (the wrapper's CloseServer).</summary>
    internal static void pv(evmenia.googlemirror.sdk.GoogleMirrorApi* self)
    {
        var receiver = Receiver(self);
        receiver.Broadcasting = false;
        receiver.ServerOpen = false;
        receiver.Sender?.Leave();
    }

    /// <summary>Sets the callbacks senders are reported through (the wrapper's SetCallback).</summary>
    internal static int SetCallback(evmenia.googlemirror.sdk.GoogleMirrorApi* self, ReceiverCallbacks callbacks)
    {
        Receiver(self).Sender = SimulatedSender.Connect("GOOGLECAST", callbacks);
        return S_OK;
    }

    /// <summary>Draws a sender's video for a window (the wrapper's SetD3dWindow).</summary>
    internal static int SetD3dWindow(evmenia.googlemirror.sdk.GoogleMirrorApi* self, string clientId, IntPtr window)
    {
        return SimulatedSender.ShowIn(Receiver(self).Sender, clientId, window);
    }

    /// <summary>Resumes broadcasting (the wrapper's ResumeBroadcast).</summary>
    internal static int px(evmenia.googlemirror.sdk.GoogleMirrorApi* self)
    {
        Receiver(self).Broadcasting = true;
        return S_OK;
    }

    /// <summary>Pauses broadcasting (the wrapper's StopBroadcast).</summary>
    internal static int py(evmenia.googlemirror.sdk.GoogleMirrorApi* self)
    {
        Receiver(self).Broadcasting = false;
        return S_OK;
    }

    private static evmenia.googlemirror.sdk.GoogleMirrorReceiver Receiver(evmenia.googlemirror.sdk.GoogleMirrorApi* self)
    {
        // A null self (a call after Dispose) fails here as the native call would.
        return (evmenia.googlemirror.sdk.GoogleMirrorReceiver)GCHandle.FromIntPtr(self->m_impl).Target;
    }
}
