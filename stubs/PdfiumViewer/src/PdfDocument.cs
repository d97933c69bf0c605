// Stand-in for PdfiumViewer: PdfDocument (load from a stream or file, page count, page sizes in points, render a
// page to a bitmap) and PdfException. Pages are rendered with PDFium through the served Docnet.Core package, on a
// white background.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace PdfiumViewer
{
    public class PdfException : Exception
    {
        public PdfException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }

    public class PdfDocument : IDisposable
    {
        private readonly byte[] bytes;

        private PdfDocument(byte[] bytes)
        {
            this.bytes = bytes;
            try
            {
                using (var reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(1.0)))
                {
                    var sizes = new List<SizeF>();
                    for (var i = 0; i < reader.GetPageCount(); i++)
                    {
                        using (var page = reader.GetPageReader(i))
                        {
                            sizes.Add(new SizeF(page.GetPageWidth(), page.GetPageHeight()));
                        }
                    }

                    PageSizes = sizes.AsReadOnly();
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                throw new PdfException("The document could not be read: " + ex.Message, ex);
            }
        }

        public int PageCount => PageSizes.Count;

        /// <summary>Page sizes in points (1/72 inch).</summary>
        public IList<SizeF> PageSizes { get; }

        public static PdfDocument Load(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return new PdfDocument(copy.ToArray());
            }
        }

        public static PdfDocument Load(string path)
        {
            return new PdfDocument(File.ReadAllBytes(path));
        }

        /// <summary>Renders a page scaled to fit width x height (keeping its aspect ratio).</summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting)
        {
            if (page < 0 || page >= PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }

            using (var reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(Math.Max(1, width), Math.Max(1, height))))
            using (var pageReader = reader.GetPageReader(page))
            {
                var w = pageReader.GetPageWidth();
                var h = pageReader.GetPageHeight();
                var raw = pageReader.GetImage();

                using (var pageBitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    var data = pageBitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        for (var y = 0; y < h; y++)
                        {
                            Marshal.Copy(raw, y * w * 4, data.Scan0 + (y * data.Stride), w * 4);
                        }
                    }
                    finally
                    {
                        pageBitmap.UnlockBits(data);
                    }

                    var result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(result))
                    {
                        g.Clear(Color.White);
                        g.DrawImage(pageBitmap, 0, 0, w, h);
                    }

                    return result;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
