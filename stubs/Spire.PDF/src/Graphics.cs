// Stand-in for Spire.Pdf.Graphics: pens, paths, fonts, brushes, string formats and the text widget the app uses.
// Text is laid out line by line into the given bounds with PDFsharp; with Paginate, lines that do not fit go on
// new pages.
using System;
using System.Collections.Generic;
using System.Drawing;
using PdfSharp.Drawing;

namespace Spire.Pdf.Graphics
{
    public enum PdfImageType
    {
        Bitmap,
        Metafile,
    }

    public enum PdfLineJoin
    {
        Miter,
        Round,
        Bevel,
    }

    public enum PdfLineCap
    {
        Flat,
        Round,
        Square,
    }

    public enum PdfFontFamily
    {
        Helvetica,
        Courier,
        TimesRoman,
    }

    public enum PdfLayoutBreakType
    {
        FitPage,
        FitElement,
    }

    public enum PdfLayoutType
    {
        Paginate,
        OnePage,
    }

    public class PdfPen
    {
        public PdfPen(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; set; }
        public float Width { get; set; }
        public PdfLineJoin LineJoin { get; set; }
        public PdfLineCap LineCap { get; set; }
    }

    public class PdfPath
    {
        internal List<(PointF From, PointF To)> Lines { get; } = new List<(PointF, PointF)>();

        public void AddLine(PointF point1, PointF point2)
        {
            Lines.Add((point1, point2));
        }
    }

    public class PdfFont
    {
        public PdfFont(PdfFontFamily family, float size)
        {
            Family = family;
            Size = size;
        }

        public PdfFontFamily Family { get; }
        public float Size { get; }

        internal XFont ToXFont()
        {
            // Helvetica is drawn as Arial here, and every family goes through a PDFsharp XFont,
            // whereas Spire.Pdf draws a PdfFont of a PdfFontFamily with the PDF standard fonts
            // such as Helvetica.
            var name = Family == PdfFontFamily.TimesRoman ? "Times New Roman" : Family == PdfFontFamily.Courier ? "Courier New" : "Arial";
            return new XFont(name, Size);
        }
    }

    public class PdfBrush
    {
        internal PdfBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black { get; } = new PdfBrush(Color.Black);
    }

    public class PdfStringFormat
    {
        /// <summary>Distance between baselines, in points; 0 uses the font's line height.</summary>
        public float LineSpacing { get; set; }
    }

    public class PdfTextLayout
    {
        public PdfLayoutBreakType Break { get; set; }
        public PdfLayoutType Layout { get; set; }
    }

    public class PdfLayoutResult
    {
        internal PdfLayoutResult(PdfPageBase page, RectangleF bounds)
        {
            Page = page;
            Bounds = bounds;
        }

        public PdfPageBase Page { get; }
        public RectangleF Bounds { get; }
    }

    public class PdfTextWidget
    {
        public PdfTextWidget(string text, PdfFont font, PdfBrush brush)
        {
            Text = text;
            Font = font;
            Brush = brush;
        }

        public string Text { get; set; }
        public PdfFont Font { get; set; }
        public PdfBrush Brush { get; set; }
        public PdfStringFormat StringFormat { get; set; }

        /// <summary>Draws the text into the bounds, one source line per line (long lines are cut at the right edge).</summary>
        public PdfLayoutResult Draw(PdfPageBase page, RectangleF bounds, PdfTextLayout layout)
        {
            var font = Font.ToXFont();
            var brush = new XSolidBrush(XColor.FromArgb(Brush.Color.A, Brush.Color.R, Brush.Color.G, Brush.Color.B));
            var lineHeight = StringFormat != null && StringFormat.LineSpacing > 0 ? StringFormat.LineSpacing : (float)font.GetHeight();
            var lines = (Text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            var paginate = layout == null || layout.Layout == PdfLayoutType.Paginate;

            var y = bounds.Top;
            var lastBottom = y;
            foreach (var line in lines)
            {
                if (y + lineHeight > bounds.Bottom)
                {
                    if (!paginate)
                    {
                        break;
                    }

                    page = page.Owner.Pages.Add();
                    y = 0;
                }

                page.Canvas.Graphics.DrawString(line, font, brush, new XRect(bounds.Left, y, bounds.Width, lineHeight), XStringFormats.TopLeft);
                y += lineHeight;
                lastBottom = y;
            }

            return new PdfLayoutResult(page, new RectangleF(bounds.Left, bounds.Top, bounds.Width, lastBottom - bounds.Top));
        }
    }
}
