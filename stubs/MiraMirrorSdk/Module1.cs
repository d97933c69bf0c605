// Plain stand-in for the native Miracast receiver SDK that the 018 wrapper (MiraMirrorManagedApi)
// calls: the assembly's global native functions (Module1), the native MiraMirrorApi object and its
// two setting enums. It keeps the receiver's settings and open/closed state; it receives, decodes and
// shows nothing (the real SDK is a device host and is not rebuilt). Compiled into the wrapper's assembly,
// as the native side of the mixed-mode original is.
using System;
using System.Runtime.InteropServices;

namespace evmenia.miramirror.sdk
{
    // The values come from the caller as plain ints; no member names are used by the wrapper.
    internal enum MiraMirrorInterfacePasswordType_
    {
    }

    internal enum MiraMirrorInterfaceMirrorQuality_
    {
    }

    /// <summary>
    /// The native object: 8 bytes (the wrapper allocates that size), holding a handle to the receiver state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MiraMirrorApi
    {
        internal IntPtr m_impl;
    }

    internal sealed class MiraMirrorReceiver
    {
        internal MiraMirrorInterfacePasswordType_ PasswordType;
        internal MiraMirrorInterfaceMirrorQuality_ Quality;
        internal bool ServerOpen = true;
    }
}

internal static unsafe class Module1
{
    private const int S_OK = 0;

    internal static void* operator_new(ulong size)
    {
        return Marshal.AllocHGlobal((IntPtr)(long)size).ToPointer();
    }

    internal static void operator_delete(void* memory)
    {
        if (memory != null)
            Marshal.FreeHGlobal((IntPtr)memory);
    }

    internal static void operator_delete(void* memory, ulong size)
    {
        operator_delete(memory);
    }

    internal static evmenia.miramirror.sdk.MiraMirrorApi* MiraMirrorApi_Construct(evmenia.miramirror.sdk.MiraMirrorApi* self)
    {
        self->m_impl = GCHandle.ToIntPtr(GCHandle.Alloc(new evmenia.miramirror.sdk.MiraMirrorReceiver()));
        return self;
    }

    internal static void MiraMirrorApi_Destruct(evmenia.miramirror.sdk.MiraMirrorApi* self)
    {
        if (self->m_impl == IntPtr.Zero)
            return;
        MiraMirrorApi_CloseServer(self);
        GCHandle.FromIntPtr(self->m_impl).Free();
        self->m_impl = IntPtr.Zero;
    }

    internal static int MiraMirrorApi_SetPasswordType(evmenia.miramirror.sdk.MiraMirrorApi* self,
        evmenia.miramirror.sdk.MiraMirrorInterfacePasswordType_ passwordType)
    {
        Receiver(self).PasswordType = passwordType;
        return S_OK;
    }

    internal static int MiraMirrorApi_SetMirroringQuality(evmenia.miramirror.sdk.MiraMirrorApi* self,
        evmenia.miramirror.sdk.MiraMirrorInterfaceMirrorQuality_ quality)
    {
        Receiver(self).Quality = quality;
        return S_OK;
    }

    internal static void MiraMirrorApi_CloseServer(evmenia.miramirror.sdk.MiraMirrorApi* self)
    {
        Receiver(self).ServerOpen = false;
    }

    private static evmenia.miramirror.sdk.MiraMirrorReceiver Receiver(evmenia.miramirror.sdk.MiraMirrorApi* self)
    {
        // A null self (a call after Dispose) fails here as the native call would.
        return (evmenia.miramirror.sdk.MiraMirrorReceiver)GCHandle.FromIntPtr(self->m_impl).Target;
    }
}
