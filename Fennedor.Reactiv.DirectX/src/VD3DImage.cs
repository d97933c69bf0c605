/*
 * Extends WPF's D3DImage with a SurfaceQueueInteropHelper that is created on demand, bound to the
 * owner window and to this image, and sent every pixel size change. The helper is created by the
 * first SetPixelSize or EnsureHelper call. Explicit Dispose or doDestroy disposes it and clears
 * the reference, so a later SetPixelSize builds a new one.
 */
using Fennedor.Reactiv;
using Fennedor.Reactiv.DirectX;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ReactiveUI;
using System.Runtime.InteropServices;

namespace Fennedor.Reactiv.DirectX
{
    public class VD3DImage : D3DImage, IDisposable
	{
        public SurfaceQueueInteropHelper Helper;
        public DependencyProperty WindowOwnerProperty;
        public IntPtr WindowOwner;

        public VD3DImage(IntPtr WindowOwner)
        {
            this.WindowOwner = WindowOwner;
        }
        
        private void ReleaseHelper()
		{
            SurfaceQueueInteropHelper Helper = this.Helper;
            if (Helper != null)
            {
                Helper.Dispose();
                this.Helper = null;
            }
        }

        /// <summary>
        /// Does the same as ReleaseHelper; when the helper is already null, a second call does
        /// nothing.
        /// </summary>
        public void doDestroy()
		{
            SurfaceQueueInteropHelper Helper = this.Helper;
            if (Helper != null)
            {
                Helper.Dispose();
                this.Helper = null;
            }
        }

        /// <summary>
        /// The window handle is set on the helper before the helper is attached to this image, and
        /// a helper that already exists is kept as it is.
        /// </summary>
        public void EnsureHelper()
        {
            if (null == this.Helper)
			{
                this.Helper = new SurfaceQueueInteropHelper();
                this.Helper.HWND = this.WindowOwner;
                this.Helper.D3DImage = this;
            }
        }

        /// <summary>
        /// The int to UInt32 cast is unchecked by default, so a negative size wraps; for example,
        /// -1 becomes 4294967295.
        /// </summary>
        public void SetPixelSize(int pixelWidth, int pixelHeight)
		{
            this.EnsureHelper();
            this.Helper.SetPixelSize((UInt32)pixelWidth, (UInt32)pixelHeight);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The non-disposing path does nothing, so the helper is released only by explicit disposal
        /// or doDestroy.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
            if (disposing)
			{
				this.ReleaseHelper();
			}
		}

        public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
        }
    }
}
