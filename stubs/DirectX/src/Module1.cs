// Plain stand-in for the native global functions of Fennedor.Reactiv.DirectX (kernel32
// mutex/handle calls, d3d9 / d3d10_1 device creation, the surface queue, the surface manager
// teardown and the recorder's screen/audio capture and file writer). It keeps real object
// state and reference counts but renders, captures and encodes nothing.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public static unsafe class Module1
{
    public const uint D3D_SDK_VERSION = 32;
    public const uint INFINITE = 0xFFFFFFFF;

    private const int S_OK = 0;
    private const int E_POINTER = unchecked((int)0x80004003);
    private const int E_INVALIDARG = unchecked((int)0x80070057);
    private const int E_FAIL = unchecked((int)0x80004005);
    private const int D3DERR_INVALIDCALL = unchecked((int)0x8876086C);
    private const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
    private const int DXGI_ERROR_WAS_STILL_DRAWING = unchecked((int)0x887A000A);
    private const uint WAIT_OBJECT_0 = 0;
    private const uint WAIT_TIMEOUT = 0x102;

    // ---- object plumbing -------------------------------------------------------------------

    private static T* Create<T>(StandInObject state) where T : unmanaged
    {
        T* p = (T*)Marshal.AllocHGlobal(sizeof(T));
        for (int i = 0; i < sizeof(T); i++)
            ((byte*)p)[i] = 0;
        *(IntPtr*)p = GCHandle.ToIntPtr(GCHandle.Alloc(state));
        return p;
    }

    private static TState Get<TState>(void* p) where TState : StandInObject
    {
        if (p == null)
            return null;
        IntPtr handle = *(IntPtr*)p;
        return handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target as TState;
    }

    public static uint AddRef(void* p)
    {
        StandInObject state = Get<StandInObject>(p);
        return (uint)Interlocked.Increment(ref state.RefCount);
    }

    /// <summary>Drops one reference; at zero the object is torn down and its memory freed.</summary>
    public static uint Release(void* p)
    {
        StandInObject state = Get<StandInObject>(p);
        int left = Interlocked.Decrement(ref state.RefCount);
        if (left == 0)
        {
            state.OnFinalRelease();
            GCHandle.FromIntPtr(*(IntPtr*)p).Free();
            *(IntPtr*)p = IntPtr.Zero;
            Marshal.FreeHGlobal((IntPtr)p);
        }
        return (uint)left;
    }

    // ---- kernel32 --------------------------------------------------------------------------

    public static void* CreateMutexW(long lpMutexAttributes, int bInitialOwner, long lpName)
    {
        // lpName and lpMutexAttributes are ignored, so each call makes a new unnamed mutex,
        // whereas in Windows a named mutex is shared by every caller that opens the same name.
        return Create<ObjectBox>(new MutexObject(bInitialOwner != 0));
    }

    public static uint WaitForSingleObject(void* hHandle, uint dwMilliseconds)
    {
        Mutex mutex = Get<MutexObject>(hHandle).Mutex;
        // A mutex abandoned by a thread that exited makes WaitOne throw AbandonedMutexException
        // here, where Windows returns WAIT_ABANDONED instead.
        bool signalled = dwMilliseconds == INFINITE ? mutex.WaitOne() : mutex.WaitOne((int)Math.Min(dwMilliseconds, int.MaxValue));
        return signalled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
    }

    public static int ReleaseMutex(void* hMutex)
    {
        // When the calling thread does not own the mutex, Mutex.ReleaseMutex throws
        // ApplicationException here, whereas the Windows call returns 0; otherwise the result is
        // 1.
        Get<MutexObject>(hMutex).Mutex.ReleaseMutex();
        return 1;
    }

    public static int CloseHandle(void* hObject)
    {
        if (Get<StandInObject>(hObject) == null)
            return 0;
        Release(hObject);
        return 1;
    }

    // ---- d3d9 / d3d10_1 --------------------------------------------------------------------

    public static int Direct3DCreate9Ex(uint sdkVersion, IDirect3D9Ex** ppD3D)
    {
        if (ppD3D == null)
            return E_POINTER;
        if (sdkVersion != D3D_SDK_VERSION)
            return D3DERR_INVALIDCALL;
        *ppD3D = Create<IDirect3D9Ex>(new Direct3D9Object());
        return S_OK;
    }

    /// <summary>Creates a device on the given adapter; keeps its Direct3D object alive.</summary>
    public static int CreateDeviceEx(IDirect3D9Ex* pD3D, uint adapter, HWND__* hFocusWindow, IDirect3DDevice9Ex** ppDevice)
    {
        if (ppDevice == null)
            return E_POINTER;
        if (Get<Direct3D9Object>(pD3D) == null || adapter >= Direct3D9Object.AdapterCount)
            return D3DERR_INVALIDCALL;
        *ppDevice = Create<IDirect3DDevice9Ex>(new Device9Object { Adapter = adapter, FocusWindow = (IntPtr)hFocusWindow });
        return S_OK;
    }

    public static int D3D10CreateDevice1(uint adapter, void** ppDevice)
    {
        if (ppDevice == null)
            return E_POINTER;
        if (adapter >= Direct3D9Object.AdapterCount)
            return DXGI_ERROR_NOT_FOUND;
        *ppDevice = Create<ObjectBox>(new Device10Object { Adapter = adapter });
        return S_OK;
    }

    // ---- surface queue ---------------------------------------------------------------------

    /// <summary>Creates a queue holding numSurfaces new shared surfaces, all ready to dequeue.</summary>
    public static int CreateSurfaceQueue(uint width, uint height, uint numSurfaces, void* pCreatingDevice, ISurfaceQueue** ppQueue)
    {
        if (ppQueue == null)
            return E_POINTER;
        if (width == 0 || height == 0 || numSurfaces == 0 || Get<StandInObject>(pCreatingDevice) == null)
            return E_INVALIDARG;
        var family = new SurfaceFamily { Width = width, Height = height, QueueCount = 1 };
        var queue = new SurfaceQueueObject { Family = family };
        for (uint i = 0; i < numSurfaces; i++)
        {
            IntPtr surface = (IntPtr)Create<ObjectBox>(new SurfaceObject { Width = width, Height = height, Family = family });
            family.Surfaces.Add(surface);
            queue.Ready.Enqueue(surface);
        }
        *ppQueue = Create<ISurfaceQueue>(queue);
        return S_OK;
    }

    /// <summary>Creates an empty queue that passes the same surfaces as the source queue.</summary>
    public static int CloneSurfaceQueue(ISurfaceQueue* pQueue, ISurfaceQueue** ppClone)
    {
        if (ppClone == null)
            return E_POINTER;
        SurfaceQueueObject source = Get<SurfaceQueueObject>(pQueue);
        if (source == null)
            return E_INVALIDARG;
        source.Family.QueueCount++;
        *ppClone = Create<ISurfaceQueue>(new SurfaceQueueObject { Family = source.Family });
        return S_OK;
    }

    public static int OpenProducer(ISurfaceQueue* pQueue, void* pDevice, ISurfaceProducer** ppProducer)
    {
        if (ppProducer == null)
            return E_POINTER;
        if (Get<SurfaceQueueObject>(pQueue) == null || Get<StandInObject>(pDevice) == null)
            return E_INVALIDARG;
        AddRef(pQueue);
        *ppProducer = Create<ISurfaceProducer>(new QueueEndObject { Queue = (IntPtr)pQueue, Device = (IntPtr)pDevice, IsProducer = true });
        return S_OK;
    }

    public static int OpenConsumer(ISurfaceQueue* pQueue, void* pDevice, ISurfaceConsumer** ppConsumer)
    {
        if (ppConsumer == null)
            return E_POINTER;
        if (Get<SurfaceQueueObject>(pQueue) == null || Get<StandInObject>(pDevice) == null)
            return E_INVALIDARG;
        AddRef(pQueue);
        *ppConsumer = Create<ISurfaceConsumer>(new QueueEndObject { Queue = (IntPtr)pQueue, Device = (IntPtr)pDevice, IsProducer = false });
        return S_OK;
    }

    /// <summary>Hands a surface of the queue's family to its consumer side.</summary>
    public static int Enqueue(ISurfaceProducer* pProducer, void* pSurface)
    {
        QueueEndObject end = Get<QueueEndObject>(pProducer);
        SurfaceObject surface = Get<SurfaceObject>(pSurface);
        if (end == null || !end.IsProducer || surface == null)
            return E_INVALIDARG;
        SurfaceQueueObject queue = Get<SurfaceQueueObject>((void*)end.Queue);
        if (surface.Family != queue.Family)
            return E_INVALIDARG;
        queue.Ready.Enqueue((IntPtr)pSurface);
        return S_OK;
    }

    /// <summary>Takes the oldest ready surface; DXGI_ERROR_WAS_STILL_DRAWING when none is ready.</summary>
    public static int Dequeue(ISurfaceConsumer* pConsumer, void** ppSurface)
    {
        if (ppSurface == null)
            return E_POINTER;
        QueueEndObject end = Get<QueueEndObject>(pConsumer);
        if (end == null || end.IsProducer)
            return E_INVALIDARG;
        SurfaceQueueObject queue = Get<SurfaceQueueObject>((void*)end.Queue);
        if (queue.Ready.Count == 0)
            return DXGI_ERROR_WAS_STILL_DRAWING;
        *ppSurface = (void*)queue.Ready.Dequeue();
        return S_OK;
    }

    // ---- D3DSurfaceManager teardown ---------------------------------------------------------

    /// <summary>Releases the surfaces the manager holds.</summary>
    public static void fgc(D3DSurfaceManager* pManager)
    {
        SurfaceManagerObject manager = Get<SurfaceManagerObject>(pManager);
        if (manager == null)
            return;
        foreach (IntPtr surface in manager.Surfaces)
            Release((void*)surface);
        manager.Surfaces.Clear();
    }

    /// <summary>Destructor: drops the manager's managed state.</summary>
    public static void dib(D3DSurfaceManager* pManager)
    {
        IntPtr handle = *(IntPtr*)pManager;
        if (handle != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(handle).Free();
            *(IntPtr*)pManager = IntPtr.Zero;
        }
    }

    /// <summary>operator delete (sized) for native blocks.</summary>
    public static void delete(void* p, ulong size)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }

    // ---- recorder: screen capture, audio capture, file writer -------------------------------

    /// <summary>Opens the first output of the adapter (desktop duplication or GDI copy).</summary>
    public static int CreateScreenCapture(uint adapter, bool useDirectX, ScreenCapture** ppCapture, int* pWidth, int* pHeight)
    {
        if (ppCapture == null || pWidth == null || pHeight == null)
            return E_POINTER;
        if (adapter >= Direct3D9Object.AdapterCount)
            return DXGI_ERROR_NOT_FOUND;
        *ppCapture = Create<ScreenCapture>(new ScreenCaptureObject { Adapter = adapter, UseDxgi = useDirectX });
        *pWidth = ScreenCaptureObject.OutputWidth;
        *pHeight = ScreenCaptureObject.OutputHeight;
        return S_OK;
    }

    /// <summary>Copies the current desktop image (32-bit BGRA rows of the given pitch) into pBuffer.</summary>
    public static int CaptureFrame(ScreenCapture* pCapture, byte* pBuffer, int pitch)
    {
        ScreenCaptureObject capture = Get<ScreenCaptureObject>(pCapture);
        if (capture == null || pBuffer == null || pitch < ScreenCaptureObject.OutputWidth * 4)
            return E_INVALIDARG;
        // Here every pixel of the OutputWidth by OutputHeight area is written as opaque black
        // (0xFF000000) instead of desktop content, and the bytes of a row past OutputWidth*4 are
        // left as they were.
        for (int y = 0; y < ScreenCaptureObject.OutputHeight; y++)
        {
            uint* row = (uint*)(pBuffer + (long)y * pitch);
            for (int x = 0; x < ScreenCaptureObject.OutputWidth; x++)
                row[x] = 0xFF000000;
        }
        capture.FramesCaptured++;
        return S_OK;
    }

    /// <summary>Opens an audio input device by name (16-bit PCM, interleaved).</summary>
    public static int CreateAudioCapture(char* deviceName, int sampleRate, int channels, AudioCapture** ppCapture)
    {
        if (ppCapture == null)
            return E_POINTER;
        if (deviceName == null || sampleRate <= 0 || channels <= 0)
            return E_INVALIDARG;
        *ppCapture = Create<AudioCapture>(new AudioCaptureObject { DeviceName = new string(deviceName), SampleRate = sampleRate, Channels = channels });
        return S_OK;
    }

    /// <summary>Reads up to maxFrames sample frames that have arrived since the last read.</summary>
    public static int ReadAudio(AudioCapture* pCapture, short* pBuffer, int maxFrames, int* pFramesRead)
    {
        AudioCaptureObject capture = Get<AudioCaptureObject>(pCapture);
        if (capture == null || pBuffer == null || pFramesRead == null)
            return E_INVALIDARG;
        // No device is opened; zeroed frames are paced by the clock instead: with SampleRate
        // 48000, after 0.5 s arrived is 24000, so a first call with maxFrames 1024 returns 1024
        // silent frames, and later calls catch up toward the clock.
        long arrived = capture.Clock.ElapsedTicks * capture.SampleRate / System.Diagnostics.Stopwatch.Frequency;
        int frames = (int)Math.Min(arrived - capture.FramesDelivered, maxFrames);
        for (int i = 0; i < frames * capture.Channels; i++)
            pBuffer[i] = 0;
        capture.FramesDelivered += frames;
        *pFramesRead = frames;
        return S_OK;
    }

    /// <summary>Creates the output file; channels 0 means a file without audio.</summary>
    public static int CreateMediaWriter(char* path, int width, int height, int fps, int videoBitrate,
        int sampleRate, int channels, int audioBitrate, MediaWriter** ppWriter)
    {
        if (ppWriter == null)
            return E_POINTER;
        if (path == null || width <= 0 || height <= 0)
            return E_INVALIDARG;
        StreamWriter writer;
        try
        {
            // Instead of a media container, the file is a plain ASCII text log: this header line,
            // one line per video frame or audio block, and a trailer from FinishMediaWriter.
            writer = new StreamWriter(new string(path), false, Encoding.ASCII);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
        {
            return ex.HResult < 0 ? ex.HResult : E_FAIL;
        }
        writer.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "stand-in media file; video {0}x{1} {2} fps {3} kbit/s; audio {4} Hz {5} ch {6} kbit/s",
            width, height, fps, videoBitrate, sampleRate, channels, audioBitrate));
        *ppWriter = Create<MediaWriter>(new MediaWriterObject { Writer = writer, Width = width, Height = height });
        return S_OK;
    }

    /// <summary>Encodes one BGRA frame; the timestamp is in 100 ns units.</summary>
    public static int WriteVideoFrame(MediaWriter* pWriter, byte* pFrame, int pitch, long timestamp)
    {
        MediaWriterObject writer = Get<MediaWriterObject>(pWriter);
        if (writer == null || writer.Writer == null || pFrame == null)
            return E_INVALIDARG;
        writer.VideoFrames++;
        // pFrame and pitch are never read, so no image data reaches the file; only a counter line
        // is written.
        writer.Writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "V {0} {1} {2}x{3}", writer.VideoFrames, timestamp, writer.Width, writer.Height));
        return S_OK;
    }

    /// <summary>Encodes a block of interleaved 16-bit samples; the timestamp is in 100 ns units.</summary>
    public static int WriteAudio(MediaWriter* pWriter, short* pSamples, int frames, long timestamp)
    {
        MediaWriterObject writer = Get<MediaWriterObject>(pWriter);
        if (writer == null || writer.Writer == null || pSamples == null)
            return E_INVALIDARG;
        writer.AudioFrames += frames;
        // The samples are never read; only their frame count and timestamp are logged.
        writer.Writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "A {0} {1}", frames, timestamp));
        return S_OK;
    }

    /// <summary>Writes the trailer and closes the file.</summary>
    public static int FinishMediaWriter(MediaWriter* pWriter)
    {
        MediaWriterObject writer = Get<MediaWriterObject>(pWriter);
        if (writer == null || writer.Writer == null)
            return E_INVALIDARG;
        writer.Writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "end {0} video frames, {1} audio sample frames", writer.VideoFrames, writer.AudioFrames));
        writer.Writer.Dispose();
        writer.Writer = null;
        return S_OK;
    }
}
