// Plain stand-in: the managed state behind the stand-in native objects (see NativeTypes.cs).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal abstract class StandInObject
{
    internal int RefCount = 1;

    internal virtual void OnFinalRelease()
    {
    }
}

internal sealed class MutexObject : StandInObject
{
    internal readonly Mutex Mutex;

    internal MutexObject(bool initialOwner)
    {
        Mutex = new Mutex(initialOwner);
    }

    internal override void OnFinalRelease()
    {
        Mutex.Dispose();
    }
}

/// <summary>The stand-in machine has one display adapter with one output.</summary>
internal sealed class Direct3D9Object : StandInObject
{
    internal const uint AdapterCount = 1;
}

internal sealed class Device9Object : StandInObject
{
    internal uint Adapter;
    internal IntPtr FocusWindow;
}

internal sealed class Device10Object : StandInObject
{
    internal uint Adapter;
}

/// <summary>A shared surface; owned by its family, not reference counted by the queues.</summary>
internal sealed class SurfaceObject : StandInObject
{
    internal uint Width;
    internal uint Height;
    internal SurfaceFamily Family;
}

/// <summary>The surfaces one queue and its clones pass around; freed with the last queue.</summary>
internal sealed class SurfaceFamily
{
    internal uint Width;
    internal uint Height;
    internal readonly List<IntPtr> Surfaces = new List<IntPtr>();
    internal int QueueCount;
}

internal sealed class SurfaceQueueObject : StandInObject
{
    internal SurfaceFamily Family;
    internal readonly Queue<IntPtr> Ready = new Queue<IntPtr>();

    internal override unsafe void OnFinalRelease()
    {
        Ready.Clear();
        if (--Family.QueueCount == 0)
        {
            foreach (IntPtr surface in Family.Surfaces)
                Module1.Release((void*)surface);
            Family.Surfaces.Clear();
        }
    }
}

/// <summary>A producer or consumer end; keeps its queue alive.</summary>
internal sealed class QueueEndObject : StandInObject
{
    internal IntPtr Queue;
    internal IntPtr Device;
    internal bool IsProducer;

    internal override unsafe void OnFinalRelease()
    {
        Module1.Release((void*)Queue);
    }
}

internal sealed class SurfaceManagerObject : StandInObject
{
    internal readonly List<IntPtr> Surfaces = new List<IntPtr>();
}

/// <summary>
/// The stand-in display output: fixed size, shows a black desktop. Frames are produced at the
/// rate they are asked for.
/// </summary>
internal sealed class ScreenCaptureObject : StandInObject
{
    internal const int OutputWidth = 1280;
    internal const int OutputHeight = 720;
    internal uint Adapter;
    internal bool UseDxgi;
    internal long FramesCaptured;
}

/// <summary>
/// The stand-in audio input: delivers silence at the real-time rate, i.e. as many sample
/// frames as have elapsed on its clock since the last read.
/// </summary>
internal sealed class AudioCaptureObject : StandInObject
{
    internal string DeviceName;
    internal int SampleRate;
    internal int Channels;
    internal readonly Stopwatch Clock = Stopwatch.StartNew();
    internal long FramesDelivered;
}

/// <summary>
/// The stand-in encoder and file writer: writes a plain text file with the stream settings
/// and one line per video frame and audio block it is given (no real encoding).
/// </summary>
internal sealed class MediaWriterObject : StandInObject
{
    internal StreamWriter Writer;
    internal int Width;
    internal int Height;
    internal long VideoFrames;
    internal long AudioFrames;

    internal override void OnFinalRelease()
    {
        Writer?.Dispose();
        Writer = null;
    }
}
