/*
 * Burns freehand ink into a PDF. Each page of the source gets the stroke collection at the same
 * index, drawn as paths of straight segments, and the whole document is then written to the
 * destination. SaveDocument runs inside the active user's Impersonate call and opens the source
 * with Spire.Pdf. It walks pages and strokes in step and passes each stroke through Rotate so its
 * coordinates follow the page's rotation. Stroke width, colour and highlighter state map onto a
 * PdfPen and the canvas transparency, and any exception is returned as (false, message).
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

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


    public class PDFEdit : OfficeBase, IEnableLogger
    {

        /// <summary>
        /// Create the document with strokes drawn onto its pages
        /// </summary>
        /// <param name="source">PDF source</param>
        /// <param name="dest">PDF destination</param>
        public override async Task<(bool, string)> SaveDocument(string source, string dest, List<StrokeCollection> strokes, System.Windows.Size canvasSize)
        {
            // The load, draw and save all run in the lambda given to the active user's
            // Impersonate. The task it returns is awaited, so its tuple is this method's result.
            var res = await AppInfo.Instance.ActiveUser.Impersonate<Task<(bool, string)>>(async () =>
            {

                try
                {
                    using (PdfDocument doc = new PdfDocument(source))
                    {
                        // With a null or empty stroke list no page is touched, and the source is
                        // still saved unchanged to dest.
                        if (strokes != null && strokes.Count > 0)
                        {
                            var pageNum = 0;
                            foreach (PdfPageBase page in doc.Pages)
                            {
                                // Pages and stroke collections pair by position, so strokes needs
                                // an entry for every page. A shorter list throws here and the
                                // catch turns that into (false, message); extra entries are
                                // ignored.
                                var strokeCollection = strokes[pageNum];
                                // The saved canvas state is restored once this page's strokes are
                                // drawn, undoing the settings changed for them before the next
                                // page.
                                var state = page.Canvas.Save();
                                for (var i = 0; i < strokeCollection.Count; i++)
                                {
                                    // Rotate returns the stroke itself for unrotated pages and a
                                    // transformed clone otherwise, so the caller's strokes are
                                    // never modified.
                                    var stroke = Rotate(strokeCollection[i], page.Rotation, canvasSize);

                                    // path for only freehand
                                    var pdfPath = new PdfPath();
                                    var idx = 0;
                                    // A WPF Stroke always holds at least one stylus point, so
                                    // index 0 exists. The loop below skips that point and joins
                                    // each later point to its predecessor, so a one-point stroke
                                    // yields an empty path.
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
                                    // Pen width mixes both tip dimensions and scales by 0.85. For
                                    // example, Width 4 and Height 6 give (4 + 3) × 0.85 = 5.95.
                                    var width = (float)(stroke.DrawingAttributes.Width + (stroke.DrawingAttributes.Height / 2)) * 0.85f;
                                    // Only red, green and blue are copied, so the pen itself is
                                    // opaque and see-through ink comes only from the transparency
                                    // set below.
                                    var pen = new PdfPen(System.Drawing.Color.FromArgb(stroke.DrawingAttributes.Color.R, stroke.DrawingAttributes.Color.G, stroke.DrawingAttributes.Color.B), width)
                                    {
                                        LineJoin = PdfLineJoin.Round,
                                        LineCap = PdfLineCap.Round
                                    };
                                    var transparency = 1.0f;
                                    // Highlighters draw at half opacity. Each stroke sets the
                                    // value explicitly, so a highlighter doesn't carry its 0.5
                                    // over to the next stroke.
                                    if (stroke.DrawingAttributes.IsHighlighter)
                                    {
                                        transparency = 0.5f;
                                    }
                                    page.Canvas.SetTransparency(transparency);
                                    page.Canvas.DrawPath(pen, pdfPath);

                                }
                                page.Canvas.Restore(state);

                                pageNum += 1;
                            }
                        }

                        // Saving happens after every page is drawn and while the document is still
                        // open inside the using.
                        await IODocHelper.SaveToFileAsync(doc, dest, FileFormat.PDF);
                        return (true, null);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while opening, drawing or saving is reported through the message
                    // instead of being thrown to the caller.
                    return (false, ex.Message);
                }
            });
            return res;
        }

        /// <summary>
        /// Maps a stroke's canvas coordinates through a fixed matrix chosen by the page's rotation.
        /// WPF Matrix(m11, m12, m21, m22, offsetX, offsetY) sends (x, y) to (x·m11 + y·m21 +
        /// offsetX, x·m12 + y·m22 + offsetY).
        /// </summary>
        private Stroke Rotate(Stroke stroke, PdfPageRotateAngle rotateAngle, System.Windows.Size canvasSize)
        {
            if (rotateAngle == PdfPageRotateAngle.RotateAngle0)
            {
                // Nothing to rotate, source matches ink
                return stroke;
            }

            // Identity stays in effect for any angle the switch does not list.
            var trans = System.Windows.Media.Matrix.Identity;
            switch (rotateAngle)
            {
                case PdfPageRotateAngle.RotateAngle90:
                    // At 90°, (x, y) becomes (y, W − x). On a 600×800 canvas, (100, 50) becomes
                    // (50, 500).
                    trans = new System.Windows.Media.Matrix(0, -1, 1, 0, 0, canvasSize.Width);
                    break;
                case PdfPageRotateAngle.RotateAngle180:
                    // At 180°, (x, y) becomes (W − x, H − y). On a 600×800 canvas, (100, 50)
                    // becomes (500, 750).
                    trans = new System.Windows.Media.Matrix(-1, -0, 0, -1, canvasSize.Width, canvasSize.Height);
                    break;
                case PdfPageRotateAngle.RotateAngle270:
                    // At 270°, (x, y) becomes (H − y, x). On a 600×800 canvas, (100, 50) becomes
                    // (750, 100).
                    trans = new System.Windows.Media.Matrix(0, 1, -1, 0, canvasSize.Height, 0);
                    break;
            }
            // The clone is transformed so the stroke in the caller's collection is left as it was.
            // Passing false leaves the stylus tip shape untransformed.
            Stroke trStroke = stroke.Clone();
            trStroke.Transform(trans, false);
            return trStroke;
        }
    }
}
