// Stand-in for Spire.Pdf: PdfDocument, its pages, sections and canvas, backed by PDFsharp. A document opens a PDF
// file, gives page sizes and rotation, lets paths and text be drawn on its pages and saves as PDF. It has no page
// renderer: SaveAsImage throws NotSupportedException. XPS files cannot be read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Spire.Pdf.Exceptions;
using Spire.Pdf.Graphics;

namespace Spire.Pdf
{
    public enum FileFormat
    {
        PDF,
        XPS,
    }

    public enum PdfPageRotateAngle
    {
        RotateAngle0 = 0,
        RotateAngle90 = 90,
        RotateAngle180 = 180,
        RotateAngle270 = 270,
    }

    public class PdfDocument : IDisposable
    {
        private PdfSharp.Pdf.PdfDocument document;

        public PdfDocument()
        {
            document = new PdfSharp.Pdf.PdfDocument();
            Pages = new PdfPageCollection(this);
            Sections = new PdfSectionCollection(this);
        }

        public PdfDocument(string filename)
            : this()
        {
            LoadFromFile(filename);
        }

        public PdfPageCollection Pages { get; }

        public PdfSectionCollection Sections { get; }

        internal PdfSharp.Pdf.PdfDocument Document => document;

        public void LoadFromFile(string filename)
        {
            LoadFromFile(filename, FileFormat.PDF);
        }

        public void LoadFromFile(string filename, FileFormat format)
        {
            if (format != FileFormat.PDF)
            {
                throw new PdfDocumentException("Reading " + format + " files is not available.");
            }

            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("The file does not exist.", filename);
            }

            try
            {
                document = PdfReader.Open(filename, PdfDocumentOpenMode.Modify);
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                throw new PdfDocumentException("The file is not a readable PDF document: " + ex.Message, ex);
            }

            Pages.Reload();
        }

        public void SaveToFile(string filename)
        {
            SaveToFile(filename, FileFormat.PDF);
        }

        public void SaveToFile(string filename, FileFormat format)
        {
            // Spire.Pdf can also save to other formats such as XPS; this stub throws
            // NotSupportedException for every format but PDF.
            if (format != FileFormat.PDF)
            {
                throw new NotSupportedException("Saving as " + format + " is not available.");
            }

            Pages.EndDrawing();
            document.Save(filename);
        }

        public Image SaveAsImage(int pageIndex, PdfImageType type)
        {
            throw new NotSupportedException("No PDF page renderer is available.");
        }

        public void Dispose()
        {
            Pages.EndDrawing();
            document?.Dispose();
        }
    }

    public class PdfPageCollection : IEnumerable<PdfPageBase>
    {
        private readonly PdfDocument owner;
        private readonly List<PdfPageBase> pages = new List<PdfPageBase>();

        internal PdfPageCollection(PdfDocument owner)
        {
            this.owner = owner;
        }

        public int Count => pages.Count;

        public PdfPageBase this[int index] => pages[index];

        public PdfPageBase Add()
        {
            var page = new PdfPageBase(owner, owner.Document.AddPage());
            pages.Add(page);
            return page;
        }

        internal void Reload()
        {
            pages.Clear();
            foreach (var page in owner.Document.Pages)
            {
                pages.Add(new PdfPageBase(owner, page));
            }
        }

        internal void EndDrawing()
        {
            foreach (var page in pages)
            {
                page.Canvas.EndDrawing();
            }
        }

        public IEnumerator<PdfPageBase> GetEnumerator() => pages.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfSectionCollection
    {
        private readonly PdfDocument owner;

        internal PdfSectionCollection(PdfDocument owner)
        {
            this.owner = owner;
        }

        /// <summary>A section adds its pages to the document's page list.</summary>
        public PdfSection Add() => new PdfSection(owner);
    }

    public class PdfSection
    {
        internal PdfSection(PdfDocument owner)
        {
            Pages = new PdfSectionPageCollection(owner);
        }

        public PdfSectionPageCollection Pages { get; }
    }

    public class PdfSectionPageCollection
    {
        private readonly PdfDocument owner;

        internal PdfSectionPageCollection(PdfDocument owner)
        {
            this.owner = owner;
        }

        public PdfPageBase Add() => owner.Pages.Add();
    }

    public class PdfPageBase
    {
        internal PdfPageBase(PdfDocument owner, PdfSharp.Pdf.PdfPage page)
        {
            Owner = owner;
            Page = page;
            Canvas = new PdfCanvas(this);
        }

        internal PdfDocument Owner { get; }

        internal PdfSharp.Pdf.PdfPage Page { get; }

        /// <summary>The page size in points, as the page is stored (before rotation).</summary>
        public SizeF Size => new SizeF((float)Page.Width.Point, (float)Page.Height.Point);

        public PdfPageRotateAngle Rotation
        {
            get
            {
                var angle = ((Page.Rotate % 360) + 360) % 360;
                return (PdfPageRotateAngle)angle;
            }
        }

        public PdfCanvas Canvas { get; }
    }

    public class PdfGraphicsState
    {
        internal PdfGraphicsState(XGraphicsState state, float transparency)
        {
            State = state;
            Transparency = transparency;
        }

        internal XGraphicsState State { get; }
        internal float Transparency { get; }
    }

    /// <summary>Drawing surface of a page; drawing is appended over the page's content.</summary>
    public class PdfCanvas
    {
        private readonly PdfPageBase page;
        private XGraphics graphics;
        private float transparency = 1f;

        internal PdfCanvas(PdfPageBase page)
        {
            this.page = page;
        }

        public SizeF ClientSize => page.Size;

        internal XGraphics Graphics => graphics ??= XGraphics.FromPdfPage(page.Page, XGraphicsPdfPageOptions.Append);

        public PdfGraphicsState Save() => new PdfGraphicsState(Graphics.Save(), transparency);

        public void Restore(PdfGraphicsState state)
        {
            if (state != null)
            {
                Graphics.Restore(state.State);
                transparency = state.Transparency;
            }
        }

        /// <summary>Alpha (0..1) applied to what is drawn next.</summary>
        public void SetTransparency(float alpha)
        {
            transparency = Math.Max(0f, Math.Min(1f, alpha));
        }

        public void DrawPath(PdfPen pen, PdfPath path)
        {
            if (pen == null || path == null)
            {
                return;
            }

            // SetTransparency reaches only paths, through the pen's alpha here; text drawn by
            // PdfTextWidget keeps its brush colour unchanged, while in Spire.Pdf the canvas
            // transparency applies to everything drawn after the call.
            var color = XColor.FromArgb((int)(pen.Color.A * transparency), pen.Color.R, pen.Color.G, pen.Color.B);
            var xpen = new XPen(color, pen.Width)
            {
                LineJoin = pen.LineJoin == PdfLineJoin.Round ? XLineJoin.Round : pen.LineJoin == PdfLineJoin.Bevel ? XLineJoin.Bevel : XLineJoin.Miter,
                LineCap = pen.LineCap == PdfLineCap.Round ? XLineCap.Round : pen.LineCap == PdfLineCap.Square ? XLineCap.Square : XLineCap.Flat,
            };
            var xpath = new XGraphicsPath();
            foreach (var (from, to) in path.Lines)
            {
                xpath.AddLine(from.X, from.Y, to.X, to.Y);
            }

            Graphics.DrawPath(xpen, xpath);
        }

        internal void EndDrawing()
        {
            graphics?.Dispose();
            graphics = null;
        }
    }
}

namespace Spire.Pdf.Exceptions
{
    public class PdfDocumentException : Exception
    {
        public PdfDocumentException(string message)
            : base(message)
        {
        }

        public PdfDocumentException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

// The app imports this namespace without using a type from it; the marker only lets it exist.
namespace Spire.Pdf.Widget
{
    internal static class NamespaceMarker
    {
    }
}
