using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using Fennedor.Helpers;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;

namespace Fennedor.Reactiv.Controls.Viewer
{
    /// <summary>A web link on a PDF page: its target and its area in page points, top-left origin.</summary>
    public class PdfHyperlinkInfo
    {
        public string Url { get; set; }

        public Rect Bounds { get; set; }
    }

    /// <summary>One rendered page of a document's PDF and the web links on it.</summary>
    public class PdfDocPageInfo
    {
        public BitmapSource BitmapSource { get; set; }

        public IList<PdfHyperlinkInfo> Hyperlinks { get; set; }
    }

    /// <summary>
    /// Reads pages of a document's (backing) PDF for the viewer (FlipView): the page rendered
    /// through PdfiumViewer at <see cref="RenderDpi"/>, and its URI link
    /// annotations read with PDFsharp.
    /// </summary>
    public static class PdfDocHelper
    {
        public const float RenderDpi = 150f;

        /// <summary>Page <paramref name="pageIndex"/> (0-based) of the PDF; null when the file is missing.</summary>
        public static PdfDocPageInfo GetPdfDocPageInfo(string pdfPath, int pageIndex)
        {
            if (string.IsNullOrEmpty(pdfPath) || !System.IO.File.Exists(pdfPath))
                return null;

            var info = new PdfDocPageInfo();
            using (var pdf = PdfiumViewer.PdfDocument.Load(pdfPath))
            {
                if (pageIndex < 0 || pageIndex >= pdf.PageCount)
                    return null;
                var size = pdf.PageSizes[pageIndex];
                var w = (int)Math.Round(size.Width * RenderDpi / 72f);
                var h = (int)Math.Round(size.Height * RenderDpi / 72f);
                using (var image = pdf.Render(pageIndex, w, h, RenderDpi, RenderDpi, false))
                    info.BitmapSource = ImageHelper.GetBitmapImage(image);
            }

            info.Hyperlinks = GetHyperlinks(pdfPath, pageIndex);
            return info;
        }

        /// <summary>The URI links of the page; an empty list when the PDF cannot be read for them.</summary>
        public static IList<PdfHyperlinkInfo> GetHyperlinks(string pdfPath, int pageIndex)
        {
            var ret = new List<PdfHyperlinkInfo>();
            try
            {
                using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
                {
                    if (pageIndex < 0 || pageIndex >= doc.PageCount)
                        return ret;
                    var page = doc.Pages[pageIndex];
                    var pageHeight = page.Height.Point;
                    var annotations = page.Elements.GetArray("/Annots");
                    if (annotations == null)
                        return ret;
                    foreach (var item in annotations.Elements)
                    {
                        var annotation = (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
                        if (annotation == null || annotation.Elements.GetName("/Subtype") != "/Link")
                            continue;
                        var action = annotation.Elements.GetDictionary("/A");
                        var uri = action?.Elements.GetString("/URI");
                        if (string.IsNullOrEmpty(uri))
                            continue;
                        var rect = annotation.Elements.GetRectangle("/Rect");
                        // PDF rectangles count from the bottom left; the viewer's from the top left.
                        ret.Add(new PdfHyperlinkInfo
                        {
                            Url = uri,
                            Bounds = new Rect(Math.Min(rect.X1, rect.X2), pageHeight - Math.Max(rect.Y1, rect.Y2), Math.Abs(rect.X2 - rect.X1), Math.Abs(rect.Y2 - rect.Y1)),
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Encrypted or damaged files show the page without links.
            }
            return ret;
        }

        /// <summary>The link as the page control keeps it (area in rendered pixels); null for an empty area.</summary>
        public static HyperlinkData ToHyperlinkData(PdfHyperlinkInfo info)
        {
            if (info == null || info.Bounds.IsEmpty || info.Bounds.Width <= 0 || info.Bounds.Height <= 0)
                return null;
            var scale = RenderDpi / 72.0;
            return new HyperlinkData
            {
                Url = info.Url,
                Bounds = new Rect(info.Bounds.X * scale, info.Bounds.Y * scale, info.Bounds.Width * scale, info.Bounds.Height * scale),
            };
        }
    }
}
