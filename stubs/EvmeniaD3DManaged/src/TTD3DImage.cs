// Plain stand-in for evmenia.managed.sdk.TTD3DImage of the mirroring vendor's EvmeniaD3DManaged
// assembly (not here): a D3DImage that shows the Direct3D surfaces of a mirrored device's video.
// Only the members the app uses (ScreenMirrorRenderView, ScreenMirrorThumbnailViewModel): the owner
// window handle, the frame size and Render(surface), which puts the surface up as the back buffer.
using System;
using System.Windows;
using System.Windows.Interop;

namespace evmenia.managed.sdk
{
    public class TTD3DImage : D3DImage
    {
        private int m_pixelWidth;
        private int m_pixelHeight;

        /// <summary>The window the frames are shown in (its handle).</summary>
        public IntPtr WindowOwner { get; set; }

        /// <summary>Size in pixels of the frames that follow.</summary>
        public void SetPixelSize(int pixelWidth, int pixelHeight)
        {
            m_pixelWidth = pixelWidth;
            m_pixelHeight = pixelHeight;
        }

        /// <summary>Shows one received frame; a zero surface clears the image.</summary>
        public void Render(IntPtr surface)
        {
            if (!IsFrontBufferAvailable)
                return;

            Lock();
            try
            {
                SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface);
                if (surface != IntPtr.Zero && m_pixelWidth > 0 && m_pixelHeight > 0)
                    AddDirtyRect(new Int32Rect(0, 0, Math.Min(m_pixelWidth, PixelWidth), Math.Min(m_pixelHeight, PixelHeight)));
            }
            finally
            {
                Unlock();
            }
        }
    }
}
