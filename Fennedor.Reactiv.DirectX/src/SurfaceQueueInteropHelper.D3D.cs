using System;
using System.Windows;
using System.Windows.Interop;


namespace Fennedor.Reactiv.DirectX
{
    public partial class SurfaceQueueInteropHelper
    {
        // One shared surface passes back and forth between the two devices.
        private const uint SurfaceCount = 1;

        // True until the first render onto surfaces created by InitSurfaces.
        private bool m_isNewSurface;

        /// <summary>
        /// Creates the Direct3D 9Ex object and its device on the default adapter, focused on the
        /// owner window. Returns a negative status on failure; InitD3D then cleans up.
        /// </summary>
        private unsafe int InitD3D9()
        {
            IDirect3D9Ex* pD3D9;
            int hr = Module1.Direct3DCreate9Ex(Module1.D3D_SDK_VERSION, &pD3D9);
            if (hr < 0)
                return hr;
            this.m_pD3D9 = pD3D9;
            IDirect3DDevice9Ex* pDevice;
            hr = Module1.CreateDeviceEx(this.m_pD3D9, 0u, this.m_hwnd, &pDevice);
            if (hr < 0)
                return hr;
            this.m_pD3D9Device = pDevice;
            return hr;
        }

        /// <summary>
        /// Creates the Direct3D 10.1 device the render callback draws with, on the default adapter.
        /// </summary>
        private unsafe int InitD3D10()
        {
            void* pDevice;
            int hr = Module1.D3D10CreateDevice1(0u, &pDevice);
            if (hr < 0)
                return hr;
            this.m_D3D10Device = pDevice;
            return hr;
        }

        private unsafe void CleanupD3D9()
        {
            if (this.m_pD3D9Device != null)
            {
                Module1.Release(this.m_pD3D9Device);
                this.m_pD3D9Device = null;
            }
            if (this.m_pD3D9 != null)
            {
                Module1.Release(this.m_pD3D9);
                this.m_pD3D9 = null;
            }
        }

        private unsafe void CleanupD3D10()
        {
            if (this.m_D3D10Device != null)
            {
                Module1.Release(this.m_D3D10Device);
                this.m_D3D10Device = null;
            }
        }

        /// <summary>
        /// Builds the two queues at the current pixel size: BA (D3D9 to D3D10) starts holding the
        /// surfaces, AB (D3D10 to D3D9) is its clone and starts empty. The D3D10 side produces
        /// into AB and consumes from BA; the D3D9 side the other way round.
        /// </summary>
        private unsafe int InitSurfaces()
        {
            ISurfaceQueue* pQueue;
            int hr = Module1.CreateSurfaceQueue(this.m_pixelWidth, this.m_pixelHeight, SurfaceCount, this.m_D3D10Device, &pQueue);
            if (hr >= 0)
            {
                this.m_BAQueue = pQueue;
                hr = Module1.CloneSurfaceQueue(this.m_BAQueue, &pQueue);
            }
            if (hr >= 0)
            {
                this.m_ABQueue = pQueue;
                ISurfaceProducer* pProducer;
                hr = Module1.OpenProducer(this.m_ABQueue, this.m_D3D10Device, &pProducer);
                this.m_ABProducer = pProducer;
            }
            if (hr >= 0)
            {
                ISurfaceConsumer* pConsumer;
                hr = Module1.OpenConsumer(this.m_ABQueue, this.m_pD3D9Device, &pConsumer);
                this.m_ABConsumer = pConsumer;
            }
            if (hr >= 0)
            {
                ISurfaceProducer* pProducer;
                hr = Module1.OpenProducer(this.m_BAQueue, this.m_pD3D9Device, &pProducer);
                this.m_BAProducer = pProducer;
            }
            if (hr >= 0)
            {
                ISurfaceConsumer* pConsumer;
                hr = Module1.OpenConsumer(this.m_BAQueue, this.m_D3D10Device, &pConsumer);
                this.m_BAConsumer = pConsumer;
            }
            if (hr >= 0)
            {
                this.m_areSurfacesInitialized = true;
                this.m_isNewSurface = true;
            }
            else
                this.CleanupSurfaces();
            return hr;
        }

        /// <summary>
        /// Releases the queue ends, then the queues. Safe when nothing was created.
        /// </summary>
        private unsafe void CleanupSurfaces()
        {
            this.m_areSurfacesInitialized = false;
            if (this.m_ABProducer != null) { Module1.Release(this.m_ABProducer); this.m_ABProducer = null; }
            if (this.m_ABConsumer != null) { Module1.Release(this.m_ABConsumer); this.m_ABConsumer = null; }
            if (this.m_BAProducer != null) { Module1.Release(this.m_BAProducer); this.m_BAProducer = null; }
            if (this.m_BAConsumer != null) { Module1.Release(this.m_BAConsumer); this.m_BAConsumer = null; }
            if (this.m_ABQueue != null) { Module1.Release(this.m_ABQueue); this.m_ABQueue = null; }
            if (this.m_BAQueue != null) { Module1.Release(this.m_BAQueue); this.m_BAQueue = null; }
        }

        /// <summary>
        /// Renders one frame: takes a free surface on the D3D10 side, lets the callback draw on
        /// it, passes it to the D3D9 side and shows it in the D3DImage, then returns it to the
        /// D3D10 side. Devices and surfaces are created on first use. Nothing happens without an
        /// image or with a zero size.
        /// </summary>
        private unsafe void QueueHelper(QueueRenderMode mode)
        {
            if (mode != QueueRenderMode.RenderDXGI || this.m_d3dImage == null || this.m_pixelWidth == 0 || this.m_pixelHeight == 0)
                return;
            Module1.WaitForSingleObject(this.m_mtx, Module1.INFINITE);
            try
            {
                if (this.InitD3D() < 0)
                    return;
                if (!this.m_areSurfacesInitialized && this.InitSurfaces() < 0)
                    return;

                void* pSurface;
                if (Module1.Dequeue(this.m_BAConsumer, &pSurface) < 0)
                    return;
                this.RenderToDXGI((IntPtr)pSurface, this.m_isNewSurface);
                this.m_isNewSurface = false;
                if (Module1.Enqueue(this.m_ABProducer, pSurface) < 0)
                    return;

                void* pSurface9;
                if (Module1.Dequeue(this.m_ABConsumer, &pSurface9) < 0)
                    return;
                this.m_d3dImage.Lock();
                this.m_d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, (IntPtr)pSurface9);
                this.m_d3dImage.AddDirtyRect(new Int32Rect(0, 0, (int)this.m_pixelWidth, (int)this.m_pixelHeight));
                this.m_d3dImage.Unlock();
                Module1.Enqueue(this.m_BAProducer, pSurface9);
            }
            finally
            {
                Module1.ReleaseMutex(this.m_mtx);
            }
        }
    }
}
