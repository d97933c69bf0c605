/*
 * Connects a WPF D3DImage to native Direct3D devices, surface queues and surface managers, which
 * are held as raw pointers. The constructor creates a Win32 mutex. InitD3D brings up D3D9 and then
 * D3D10 and records success, and any failure triggers a full CleanupD3D. CleanupD3D releases the
 * surfaces, the three surface managers and then both devices. A change of pixel size discards the
 * surfaces and queues a DXGI render, while the actual drawing is handed to the RenderD2D callback
 * through RenderToDXGI. Explicit disposal also closes the mutex; the other disposal path releases
 * only the Direct3D state.
 */
using Fennedor.Reactiv;
using Fennedor.Reactiv.DirectX;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ReactiveUI;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Permissions;


namespace Fennedor.Reactiv.DirectX
{
    using System;
    using System.Windows;
    using System.Windows.Interop;
    using System.Runtime.InteropServices;
    
    public partial class SurfaceQueueInteropHelper : IDisposable
	{
		/// <summary>
		/// Set through the write-only RenderD2D property; while it is null, RenderToDXGI draws
		/// nothing.
		/// </summary>
		public Action<IntPtr, bool> m_renderD2D;
		public D3DImage m_d3dImage;
		public DependencyPropertyChangedEventHandler m_frontBufferAvailableChanged;
		public UInt32 m_pixelWidth;
		public UInt32 m_pixelHeight;
		public unsafe HWND__* m_hwnd;
		public unsafe void* m_mtx;
		public unsafe IDirect3D9Ex* m_pD3D9;
		public unsafe IDirect3DDevice9Ex* m_pD3D9Device;
		public unsafe void* m_D3D10Device;
		public unsafe void* m_D3D11Device;
		public unsafe ISurfaceQueue* m_ABQueue;
		public unsafe ISurfaceQueue* m_BAQueue;
		public unsafe ISurfaceConsumer* m_ABConsumer;
		public unsafe ISurfaceProducer* m_BAProducer;
		public unsafe ISurfaceConsumer* m_BAConsumer;
		public unsafe ISurfaceProducer* m_ABProducer;
		public bool m_isD3DInitialized;
		public bool m_areSurfacesInitialized;
		public bool m_shouldSkipRender;
		/// <summary>
		/// All three manager pointers start null, and CleanupD3D sets each one back to null after
		/// releasing it.
		/// </summary>
		public unsafe D3DSurfaceManager* m_dec_surface_manager;
		public unsafe D3DSurfaceManager* m_cam_surface_manager;
		public unsafe D3DSurfaceManager* m_enc_surface_manager;

        public unsafe SurfaceQueueInteropHelper()
		{
			this.m_dec_surface_manager = null;
            this.m_cam_surface_manager = null;
            this.m_enc_surface_manager = null;
            // CreateMutexW with zero arguments makes an unnamed mutex, not initially owned, with
            // default security; only ReleaseAll closes it.
            this.m_mtx = (void*)Module1.CreateMutexW(0L, 0, 0L);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// The DXGI surface pointer and the new-surface flag are passed through to the callback
        /// unchanged.
        /// </summary>
        public void RenderToDXGI(IntPtr pdxgiSurface, [MarshalAs(UnmanagedType.U1)] bool isNewSurface)
        {
            if (null != this.m_renderD2D)
                this.m_renderD2D(pdxgiSurface, isNewSurface);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Teardown order: surfaces first, and only if they are flagged as initialized, then the
        /// three managers, then the D3D10 device before the D3D9 device, the reverse of the order
        /// InitD3D creates them in.
        /// </summary>
        public unsafe void CleanupD3D()
        {
            if (this.m_areSurfacesInitialized)
                this.CleanupSurfaces();
            // Each manager gets the same sequence: fgc, then dib and delete on the re-read field,
            // then the field is nulled, so a repeated CleanupD3D skips a manager that is already
            // released.
            D3DSurfaceManager* decManager = this.m_dec_surface_manager;
            if (decManager != null)
            {
                Module1.fgc(decManager);
                D3DSurfaceManager* manager = this.m_dec_surface_manager;
                if (manager != null)
                {
                    Module1.dib(manager);
                    Module1.delete(manager, 144UL);
                }
                this.m_dec_surface_manager = null;
            }
            D3DSurfaceManager* camManager = this.m_cam_surface_manager;
            if (camManager != null)
            {
                Module1.fgc(camManager);
                D3DSurfaceManager* manager = this.m_cam_surface_manager;
                if (manager != null)
                {
                    Module1.dib(manager);
                    Module1.delete(manager, 144UL);
                }
                this.m_cam_surface_manager = null;
            }
            D3DSurfaceManager* encManager = this.m_enc_surface_manager;
            if (encManager != null)
            {
                Module1.fgc(encManager);
                D3DSurfaceManager* manager = this.m_enc_surface_manager;
                if (manager != null)
                {
                    Module1.dib(manager);
                    Module1.delete(manager, 144UL);
                }
                this.m_enc_surface_manager = null;
            }
            this.m_isD3DInitialized = false;
            this.CleanupD3D10();
            this.CleanupD3D9();
        }
        
        /// <summary>
        /// Results follow the HRESULT rule that a negative value is a failure. When already
        /// initialized, it returns 0 and leaves the devices untouched. If InitD3D9 fails, InitD3D10
        /// is not attempted. Whichever step fails, CleanupD3D runs and the failing step's hr is
        /// returned.
        /// </summary>
        public int InitD3D()
        {
            int hr = 0;
            if (!this.m_isD3DInitialized)
            {
                if ((hr = this.InitD3D9()) >= 0 && (hr = this.InitD3D10()) >= 0)
                    this.m_isD3DInitialized = true;
                else
                    this.CleanupD3D();
            }
            return hr;
        }
        
        public Action<IntPtr, bool> RenderD2D
		{
            set  {
                m_renderD2D = value;
            }
        }

        /// <summary>
        /// Setting the image already held does nothing. When a different image replaces a non-null
        /// one, the old image gets a zero back buffer, done between Lock and Unlock, so it no
        /// longer points at this helper's surface; setting null detaches the old image the same
        /// way.
        /// </summary>
        public unsafe D3DImage D3DImage
		{
			get  {
                return m_d3dImage;
            }
            set  {
                D3DImage d3DImage = this.m_d3dImage;
                if (value != d3DImage)
				{
                    if (null != d3DImage)
					{
                        IntPtr backBuffer = System.IntPtr.Zero;
                        m_d3dImage.Lock();
                        m_d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, backBuffer);
                        m_d3dImage.Unlock();
                    }
                    m_d3dImage = value;
                }
            }
        }
        
        
        public UInt32 PixelWidth
		{
            get  {
                return m_pixelWidth;
            }
        }

        public UInt32 PixelHeight
		{
            get  {
                return m_pixelHeight;
            }
        }
        
        /// <summary>
        /// This acts only when the size really changes. For example, calling SetPixelSize(640, 480)
        /// twice discards the surfaces and queues a render only on the first call.
        /// </summary>
        public void SetPixelSize(UInt32 pixelWidth, UInt32 pixelHeight)
		{
            if (this.m_pixelWidth != pixelWidth || this.m_pixelHeight != pixelHeight)
			{
                this.m_pixelWidth = pixelWidth;
                this.m_pixelHeight = pixelHeight;
                this.CleanupSurfaces();
                this.QueueHelper(SurfaceQueueInteropHelper.QueueRenderMode.RenderDXGI);
            }
        }
        
        /// <summary>
        /// A plain pointer cast in each direction; the window handle itself is not checked.
        /// </summary>
        public unsafe IntPtr HWND
		{
			get  {
                IntPtr hwnd = (IntPtr)(void*)this.m_hwnd;
                GC.KeepAlive(this);
                return hwnd;
            }
            set
			{
				m_hwnd = (HWND__*)(void*)value;
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Queues the same DXGI render as a size change, but leaves the existing surfaces in place.
        /// </summary>
        public void RequestRenderD2D()
        {
            this.QueueHelper(SurfaceQueueInteropHelper.QueueRenderMode.RenderDXGI);
        }

        
        private void ReleaseD3D()
		{
            this.CleanupD3D();
        }
        
        /// <summary>
        /// The non-disposing branch of Dispose(bool) calls ReleaseD3D, which runs only CleanupD3D,
        /// so CloseHandle on the mutex happens only on this path.
        /// </summary>
        private unsafe void ReleaseAll()
		{
			this.CleanupD3D();
            Module1.CloseHandle(m_mtx);
            GC.KeepAlive(this);
        }
        
        [HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.ReleaseAll();
            }
			else
			{
				this.ReleaseD3D();
            }
        }
        
        public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Only RenderDXGI is passed to QueueHelper in this class.
        /// </summary>
        public enum QueueRenderMode
		{
            None,
            RenderDXGI,
        }
    }
}
