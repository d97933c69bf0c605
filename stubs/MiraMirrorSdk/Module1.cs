// Plain stand-in for the native Miracast receiver SDK that the BriroVia wrapper (MiraMirrorManagedApi)
// calls: the assembly's global native functions (Module1), the native MiraMirrorApi object and its
// two setting enums. It keeps the receiver's settings and open/closed state, and reports the simulated
// sender MIRACAST_SIMULATED_SENDER names (stubs/MirrorSimulatedSender), which records the touch, pen
// and key input sent back to it (UIBC); it decodes and shows nothing (the real SDK is a device host and
// is not rebuilt). Compiled into the wrapper's assembly, as the native side of the mixed-mode original is.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using evmenia.miramirror.managed.sdk;
using evmenia.sdk;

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
        internal SimulatedSender Sender;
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
        Receiver(self).Sender?.Leave();
    }

    internal static int MiraMirrorApi_SetCallback(evmenia.miramirror.sdk.MiraMirrorApi* self, ReceiverCallbacks callbacks)
    {
        Receiver(self).Sender = SimulatedSender.Connect("MIRACAST", callbacks);
        return S_OK;
    }

    internal static int MiraMirrorApi_SetD3dWindow(evmenia.miramirror.sdk.MiraMirrorApi* self, string clientId, IntPtr window)
    {
        return SimulatedSender.ShowIn(Receiver(self).Sender, clientId, window);
    }

    // UIBC reports as the sender records them: "touch", "pen" or "key", then each point as
    // "id:x,y/<width>x<height>:down|up:pressure" (a key as "hidCode modifiers").
    internal static int MiraMirrorApi_SendUibcTouchEvent(evmenia.miramirror.sdk.MiraMirrorApi* self, string clientId, ManagedEvmeniaUIBCTouch[] touches)
    {
        return SimulatedSender.Receive(Receiver(self).Sender, clientId, "touch" + string.Concat(touches.Select(t =>
            $" {t.m_id}:{t.m_x},{t.m_y}/{t.m_win_width}x{t.m_win_height}:{(t.m_touchDown ? "down" : "up")}:{t.m_pressure}")));
    }

    internal static int MiraMirrorApi_SendUibcPenEvent(evmenia.miramirror.sdk.MiraMirrorApi* self, string clientId, ManagedEvmeniaUIBCPen[] pens)
    {
        return SimulatedSender.Receive(Receiver(self).Sender, clientId, "pen" + string.Concat(pens.Select(p =>
            $" {p.m_id}:{p.m_x},{p.m_y}/{p.m_win_width}x{p.m_win_height}:{(p.m_tipSwitch ? "down" : "up")}:{p.m_pressure}")));
    }

    internal static int MiraMirrorApi_SendUibcKeyboardEvent(evmenia.miramirror.sdk.MiraMirrorApi* self, string clientId, int hidCode, int modifiers)
    {
        return SimulatedSender.Receive(Receiver(self).Sender, clientId, $"key {hidCode} {modifiers}");
    }

    private static evmenia.miramirror.sdk.MiraMirrorReceiver Receiver(evmenia.miramirror.sdk.MiraMirrorApi* self)
    {
        // A null self (a call after Dispose) fails here as the native call would.
        return (evmenia.miramirror.sdk.MiraMirrorReceiver)GCHandle.FromIntPtr(self->m_impl).Target;
    }
}
