/*
 * Provides a base implementation of IDocument for Office formats. The one substantial path,
 * SaveDocument, finds a cached XPS copy of the source and overlays one stroke collection on each
 * page. It writes the result to a new XPS file on a dedicated STA thread, then releases both
 * packages and forces garbage collection. The other virtual members return fixed results for
 * subclasses to override, and XpsConvert turns an XPS file into a PDF with Spire.Pdf. Two
 * immutable long-valued structs, RectL and PointL, carry rectangles and points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Fennedor.Helpers.IO;
using DOX = DocumentFormat.OpenXml;
using F = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using File = Fennedor.Helpers.IO.File;
using Path = System.IO.Path;
using Window = System.Windows.Window;
using System.Linq;
using System.Collections.Concurrent;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Security.Policy;
using Splat;
using Ookii.Dialogs.Wpf;

namespace Fennedor.Reactiv.Ink
{
    public abstract class OfficeBase : IDocument, IEnableLogger
    {
        protected string SourceFilePath { get; set; }

        protected string TargetFileName { get; set; }

        protected string ExtractFolderPath { get; set; }

        /// <summary>
        /// The default ignores both arguments and reports success with an empty reason.
        /// </summary>
        public virtual Task<(bool ok, string reason)> SaveNative(string filePath, string name)
        {
            return Task.FromResult<(bool ok, string reason)>((true, string.Empty));
        }

        /// <summary>
        /// Closes an opened XPS document's package and removes it from PackageStore; a document
        /// that was never opened is skipped.
        /// </summary>
        private static void ReleasePackage(XpsDocument? document)
        {
            // SaveDocument's finally block passes both documents here even if either constructor
            // threw, so either may still be null.
            if (document == null)
            {
                return;
            }

            var uri = document.Uri;
            // GetPackage returns null when nothing is registered under the URI, so the close is
            // conditional, but the entry is removed regardless.
            var package = System.IO.Packaging.PackageStore.GetPackage(uri);
            package?.Close();
            System.IO.Packaging.PackageStore.RemovePackage(uri);
        }

        public virtual Task<(bool ok, string reason)> SaveDocument(string source, string dest, List<StrokeCollection> strokes, Size canvasSize)
        {
            // The cached XPS is named after the source file with ".xps" appended, e.g. "deck.pptx"
            // becomes "deck.pptx.xps" inside the cache folder for the source's directory; without
            // it the method returns (false, null) before starting any thread.
            var cacheName = Util.CreateCacheName(Path.GetDirectoryName(source));
            var sourceFile = Path.Combine(cacheName, $"{Path.GetFileName(source)}.xps");
            if (!File.Exists(sourceFile))
            {
                return Task.FromResult<(bool ok, string reason)>((false, null));
            }

            bool ok = true;
            // The worker runs in STA because WPF elements such as InkCanvas and FixedPage require
            // a single-threaded apartment.
            var t = new Thread(() =>
            {
                XpsDocument? s = null;
                XpsDocument? d = null;
                try
                {
                    s = new XpsDocument(sourceFile, FileAccess.Read);
                    d = new XpsDocument(dest, FileAccess.Write);
                    var dp = s.GetFixedDocumentSequence().DocumentPaginator;

                    XpsDocumentWriter dw = XpsDocument.CreateXpsDocumentWriter(d);
                    // Strokes are indexed by page, so the list needs at least PageCount entries; a
                    // shorter list throws inside the try and makes ok false.
                    for (var i = 0; i < dp.PageCount; i++)
                    {
                        using (var page = dp.GetPage(i))
                        {
                            var v = page.Visual as FixedPage;

                            // The fully transparent background lets the page content show through
                            // under the ink.
                            var child = new InkCanvas
                            {
                                Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                                Strokes = strokes[i]
                            };
                            v.Children.Add(child);

                            (page.Visual as FixedPage).UpdateLayout();
                        }
                    }
                    // All pages are written in one pass, after every page has received its ink
                    // overlay.
                    dw.Write(dp);

                    d.Close();
                    s.Close();
                }
                catch (Exception ex)
                {
                    this.Log().Error("Error saving document " + source, ex);
                    // Failures are only logged; the caller sees ok false with a null reason.
                    ok = false;
                }
                finally
                {
                    ReleasePackage(s);
                    ReleasePackage(d);

                    // Collecting, waiting for finalizers and collecting again lets objects freed
                    // by finalizers be reclaimed before the thread ends.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            });

            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Join blocks the caller until the worker finishes, so the returned Task is already
            // completed and the call is synchronous.
            t.Join();

            return Task.FromResult<(bool ok, string reason)>((ok, null));
        }

        /// <summary>
        /// Switches between ink directly drawn on the PowerPoint slide, or strokes of ink being converted as XML elements
        /// in the frontmost slide, existing in PresentationZone off the physical slide.
        /// </summary>
        /// <param name="strokes"></param>
        public virtual bool ModifyOpenXML(List<StrokeCollection> strokes)
        {
            // The default reports that no OpenXML modification took place.
            return false;
        }

        public static bool XpsConvert(string input_filename, string output_filename, IFullLogger? fullLogger = null)
        {
            try
            {
                using var pdfDocument = new Spire.Pdf.PdfDocument();
                pdfDocument.LoadFromFile(input_filename, Spire.Pdf.FileFormat.XPS);
                pdfDocument.SaveToFile(output_filename, Spire.Pdf.FileFormat.PDF);

                return true;
            }
            catch (Exception)
            {
                // The exception is dropped; only a fixed debug message is logged, and only when a
                // logger is given.
                fullLogger?.Debug("Error converting XPS to PDF");
                return false;
            }
        }
    }

    /// <summary>
    /// RectL stores its values as given, with no check for negative width or height.
    /// </summary>
    public readonly struct RectL
    {
        public long X { get; }
        public long Y { get; }
        public long Width { get; }
        public long Height { get; }

        public RectL(long x, long y, long width, long height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public override string ToString()
        {
            // Doubled braces print literal braces, e.g. "{X=1, Y=2, Width=3, Height=4}".
            return string.Format("{{X={0}, Y={1}, Width={2}, Height={3}}}", X, Y, Width, Height);
        }
    }

    public readonly struct PointL
    {
        public long X { get; }
        public long Y { get; }

        public PointL(long x, long y)
        {
            this.X = x;
            this.Y = y;
        }

        public override string ToString()
        {
            return string.Format("{{X={0}, Y={1}}}", X, Y);
        }
    }
}
