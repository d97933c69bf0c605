using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;

using Splat;

namespace Fennedor.Reactiv.Ink
{
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Windows.Controls;
    using System.Windows.Ink;

    using Fennedor.Helpers.IO;
    using Fennedor.Reactiv.Helpers;
    using Spire.Pdf;
    using Spire.Pdf.Graphics;
    using Spire.Pdf.Widget;


    public class XlsEdit : OfficeBase, IEnableLogger
    {

        /// <summary>
        /// Create the document with strokes drawn onto its pages
        /// </summary>
        /// <param name="source">Excel named source</param>
        /// <param name="dest">PDF destination</param>
        public override async Task<(bool, string)> SaveDocument(string source, string dest, List<StrokeCollection> strokes, System.Windows.Size canvasSize)
        {
            var res = await AppInfo.Instance.ActiveUser.Impersonate<Task<(bool, string)>>(async () =>
            {

                // For example, source D:\docs\Book1.xlsx looks for Book1.xlsx.pdf inside the
                // folder Util.CreateCacheName returns for D:\docs.
                var cachedPdfPath = Path.Combine(Util.CreateCacheName(Path.GetDirectoryName(source)), Path.GetFileName(source) + ".pdf");

                // Must use PDF
                if (!File.Exists(cachedPdfPath))
                {
                    return (false, null);
                }

                using (PdfDocument doc = new PdfDocument(cachedPdfPath))
                {
                    var pageNum = 0;
                    foreach (PdfPageBase page in doc.Pages)
                    {
                        // Pages and collections pair by position. strokes must be non-null and
                        // hold an entry for every page, since nothing here checks either.
                        var strokeCollection = strokes[pageNum];
                        var state = page.Canvas.Save();
                        for (var i = 0; i < strokeCollection.Count; i++)
                        {
                            var stroke = strokeCollection[i];

                            // path for only freehand
                            var pdfPath = new PdfPath();
                            var idx = 0;
                            // The first stylus point only starts the chain and each later point
                            // adds a segment from its predecessor, so a one-point stroke draws
                            // nothing.
                            var firstPoint = stroke.StylusPoints[0];
                            var p1 = new PointF((float)firstPoint.X, (float)firstPoint.Y);
                            foreach (StylusPoint stylusPt in stroke.StylusPoints)
                            {
                                if (idx == 0)
                                {
                                    idx += 1;
                                    continue;
                                }
                                else
                                {
                                    var p2 = new PointF((float)stylusPt.X, (float)stylusPt.Y);
                                    pdfPath.AddLine(p1, p2);
                                    p1 = p2;
                                    idx += 1;
                                }
                            }
                            // For example, Width 4 and Height 6 give (4 + 3) × 0.85 = 5.95.
                            var width = (float)(stroke.DrawingAttributes.Width + (stroke.DrawingAttributes.Height / 2)) * 0.85f;
                            // Alpha is dropped, so ink becomes see-through only in the highlighter
                            // case below, at 0.5.
                            var pen = new PdfPen(System.Drawing.Color.FromArgb(stroke.DrawingAttributes.Color.R, stroke.DrawingAttributes.Color.G, stroke.DrawingAttributes.Color.B), width)
                            {
                                LineJoin = PdfLineJoin.Round,
                                LineCap = PdfLineCap.Round
                            };
                            var transparency = 1.0f;
                            if (stroke.DrawingAttributes.IsHighlighter)
                            {
                                transparency = 0.5f;
                            }
                            // Transparency is set for every stroke, so a highlighter's 0.5 doesn't
                            // carry over to the next stroke.
                            page.Canvas.SetTransparency(transparency);
                            page.Canvas.DrawPath(pen, pdfPath);
                        }
                        // Restoring the saved state ends this page's drawing settings before the
                        // next page.
                        page.Canvas.Restore(state);

                        pageNum += 1;
                    }

                    // Now save
                    try
                    {
                        // Only the save is inside the try; errors from opening or drawing leave as
                        // exceptions. The output goes to the source's folder, not dest's: dest
                        // C:\out\Book1.xlsx.xps gives Book1.xlsx here, then Book1.pdf.
                        var destFileName = Path.GetFileName(dest.Replace(".xps", ""));
                        // Replace removes '.xlsx' wherever it appears in the name, not only at the
                        // end.
                        destFileName = destFileName.Replace(".xlsx", "") + ".pdf";
                        var destPath = Path.Combine(Path.GetDirectoryName(source), destFileName);
                        await IODocHelper.SaveToFileAsync(doc, destPath, FileFormat.PDF);
                        return (true, null);

                    }
                    catch (Exception)
                    {
                        // Save failures return (false, null) with no message.
                        return (false, null);
                    }
                }
            });
            return res;
        }


    }
}
