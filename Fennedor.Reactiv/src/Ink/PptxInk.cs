/*
 * Adds WPF ink to a PowerPoint package as InkML parts shown on their slides. AddInk opens the file
 * read/write, reads the slide size to scale canvas pixels, and requires exactly one stroke list
 * entry per slide in order. For each stroke, AddInkFiles writes a new /ppt/ink/inkN.xml part,
 * links it from the slide with a fresh relationship id and appends a p14 content part to the shape
 * tree at the stroke's scaled bounds. Ink file numbers, relationship ids and shape ids each
 * continue above the largest already present, so new entries don't collide with existing ones.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using Geometry = System.Windows.Media.Geometry;
using Rect = System.Windows.Rect;
using StrokeCollection = System.Windows.Ink.StrokeCollection;
using P14 = DocumentFormat.OpenXml.Office2010.PowerPoint;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.OpenXml.PowerPoint;
using File = Fennedor.Helpers.IO.File;

namespace Fennedor.Reactiv.Ink
{
    /// <summary>
    /// Thrown when the slide count differs from the number of stroke collections, so ink can't be
    /// paired with slides by position.
    /// </summary>
    public class FileChangedException : Exception
    {
        public FileChangedException(String message) : base(message) { }
    }

    public static class PptxInk
    {
        public static void AddInk(string fileName, List<StrokeCollection> strokes, Size canvasSize)
        {
            // Read/write access is needed because the package is edited and saved in place. The
            // stream closes only after the inner AddInk has saved and disposed the document.
            using (var fs = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite))
            {
                AddInk(fs, strokes, canvasSize);
            }
        }

        public static void AddInk(FileStream fileStream, List<StrokeCollection> strokeList, Size canvasSize)
        {
            if (fileStream == null) throw new ArgumentNullException(nameof(fileStream));
            if (strokeList == null) throw new ArgumentNullException(nameof(strokeList));

            using (var doc = PresentationDocument.Open(fileStream, true))
            {
                var slideSize = GetSlideSize(doc);
                // GetSlideSize yields null when the presentation part, the presentation or its
                // slide size element is absent.
                if (slideSize == null) throw new FileFormatException("Invalid PowerPoint file: missing slide size");

                // Convert stroke from canvas pixels to EMUs
                var xFactor = ((double)slideSize.Cx) / UnitHelpers.PixelsToEMUs(canvasSize.Width);
                // The factors map canvas pixels to slide-sized pixels, which are converted to EMUs
                // later. For example, a slide Cx of 12192000 and a 640-pixel canvas (640 × 9525 =
                // 6096000 EMUs) give xFactor 2, so x = 100 lands at 200 pixels.
                var yFactor = ((double)slideSize.Cy) / UnitHelpers.PixelsToEMUs(canvasSize.Height);

                var slides = PowerPointHelper.GetSlidesInOrder(doc, false);
                // Ink lists are paired with slides by index, so a presentation whose slide count
                // has changed is rejected before anything is written.
                if (slides.Count != strokeList.Count)
                {
                    throw new FileChangedException($"Presentation different number of slides ({slides.Count}) than ink ({strokeList.Count})");
                }
                // Numbering resumes above the highest existing ink part: with ink1 to ink4
                // present, new parts start at ink5. Package.CreatePart does not accept a URI that
                // already exists.
                var nextInkFileNo = GetMaxInkFileNo(doc.GetPackage()) + 1;

                var slideIdx = 0;
                foreach (var slidePart in slides)
                {
                    var strokes = strokeList[slideIdx];
                    // A null entry leaves its slide untouched but still uses up its index.
                    // nextInkFileNo is passed by ref so numbering keeps rising across slides.
                    if (strokes != null)
                    {
                        AddInkFiles(slidePart, strokes, ref nextInkFileNo, xFactor, yFactor);
                    }
                    ++slideIdx;
                }

                doc.Save();
            }
        }

        static SlideSize GetSlideSize(PresentationDocument doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            return doc.PresentationPart?.Presentation?.SlideSize;
        }

        /// <summary>
        /// Extracts N from '/ppt/ink/inkN.xml', ignoring case. '/ppt/ink/ink12.xml' gives 12, while
        /// '/ppt/ink/inkA.xml' or a part in another folder gives null.
        /// </summary>
        static int? ParseInkFileNumber(string uri)
        {
            // Ink files placed in ink folder at root, ie '/ppt/ink/inkNN.xml', where NN is an integer
            string item = @"/ppt/ink/ink";
            if (uri.StartsWith(item, StringComparison.OrdinalIgnoreCase) &&
                uri.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) &&
                Int32.TryParse(uri.Substring(item.Length, uri.Length - item.Length - ".xml".Length), out var inkFileNumber))
            {
                return inkFileNumber;
            }
            return null;
        }

        static int GetMaxInkFileNo(Package package)
        {
            // Prepend(0) keeps Max from throwing on a package with no ink parts, so the first new
            // part is ink1.xml.
            return package.GetParts().Select(x => ParseInkFileNumber(x.Uri.ToString())).Where(x => x != null).Select(x => x.Value).Prepend(0).Max();
        }

        /// <summary>
        /// Reads the number after an 'rId' prefix in any case: 'rId7' gives 7, while ids such as
        /// 'R1a2' give null and are skipped.
        /// </summary>
        static int? ParseRelationshipId(string relationshipId)
        {
            string item = @"rId";
            if (relationshipId.StartsWith(item, StringComparison.OrdinalIgnoreCase) &&
                Int32.TryParse(relationshipId.Substring(item.Length), out var idNumber))
            {
                return idNumber;
            }
            return null;
        }

        static int GetMaxRelationshipId(this PackagePart packagePart)
        {
            // Only the slide part's own relationships are counted. With none, Prepend(0) makes the
            // first new id rId1.
            return packagePart.GetRelationships().Select(x => ParseRelationshipId(x.Id)).Where(x => x != null).Select(x => x.Value).Prepend(0).Max();
        }

        /// <summary>
        /// Writes one InkML part, one relationship and one shape-tree entry per stroke. All three
        /// counters advance together, so a stroke's part number, rId and shape id stay matched. An
        /// empty collection adds nothing, but the slide is still saved.
        /// </summary>
        static void AddInkFiles(SlidePart slidePart, StrokeCollection strokes, ref int nextInkFileNo, double xFactor, double yFactor)
        {

            var package = slidePart.OpenXmlPackage.GetPackage();
            var slidePackagePart = package.GetPart(slidePart.Uri);
            var nextRelId = GetMaxRelationshipId(slidePackagePart) + 1;
            var slide = slidePart.Slide;

            var shapeTree = slide.CommonSlideData.ShapeTree;
            // Shape ids must be unique on the slide, so new ones continue from the highest cNvPr
            // id already in the tree.
            var nextNonVisualId = GetMaxNonVisualPropertyId(shapeTree) + 1;

            foreach (var stroke in strokes)
            {
                // Make the skeleton ink xml file
                var inkUri = new Uri($"/ppt/ink/ink{nextInkFileNo}.xml", UriKind.Relative);
                // InkML.ToInkML receives the same scale factors that are used for the shape bounds
                // below.
                using (var stream = package.CreatePart(inkUri, "application/inkml+xml").GetStream(FileMode.Create))
                {
                    var inkFileXml = InkML.ToInkML(stroke, xFactor, yFactor);
                    inkFileXml.Save(stream);
                }
                
                // Link slide to ink xml file
                var rId = "rId" + nextRelId;
                var inkRelativeUri = new Uri($"../ink/ink{nextInkFileNo}.xml", UriKind.Relative);
                // The target is resolved against the slide part's location. The id set here is the
                // one the content part element refers to.
                slidePackagePart.CreateRelationship(inkRelativeUri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXml", rId);

                var strokeBounds = OfficeInk.GetBoundingBoxWithNoInk(stroke);
                // Bounds are scaled the same way as the stroke data. AddInkToShapeTree converts
                // them to EMUs.
                var ptBounds = new Rect(strokeBounds.X * xFactor, strokeBounds.Y * yFactor, strokeBounds.Width * xFactor, strokeBounds.Height * yFactor);
                var name = $"Ink {nextInkFileNo}";
                AddInkToShapeTree(shapeTree, ptBounds, rId, nextNonVisualId, name);

                nextInkFileNo += 1;
                nextRelId += 1;
                nextNonVisualId += 1;
            }
            // Writes the modified shape tree back into the slide part.
            slide.Save(slidePart);
            WriteRelationships(slidePart.OpenXmlPackage as PresentationDocument);
        }


        /// <summary>
        /// Matches by local name in any namespace and returns the first value, or null when there
        /// is none.
        /// </summary>
        static string GetAttribute(this OpenXmlElement element, string localName) =>
            element.GetAttributes().Where(x => x.LocalName == localName).Select(x => x.Value).FirstOrDefault();
        
        /// <summary>
        /// A missing or non-numeric id counts as 0.
        /// </summary>
        static int GetNonVisualPropertyId(this OpenXmlElement element) =>
            Int32.TryParse(element.GetAttribute("id") ?? string.Empty, out var id) ? id : 0;

        static uint GetMaxNonVisualPropertyId(this ShapeTree shapeTree)
        {
            // Collects cNvPr elements at any depth and in any namespace, so grouped shapes and p14
            // ink entries are included.
            var elemments = shapeTree.Descendants().Where(x => x.LocalName == "cNvPr");
            // Prepend(0) makes an empty tree yield 0, and the maximum is never negative, so the
            // cast to uint keeps its value.
            return (uint)elemments.Select(x => x.GetNonVisualPropertyId()).Prepend(0).Max();
        }

        /// <summary>
        /// Wraps the content part in an mc:AlternateContent whose only branch is a p14 Choice. With
        /// no Fallback, an application that doesn't support p14 skips the ink entirely.
        /// </summary>
        static void AddInkToShapeTree(ShapeTree shapeTree, Rect inkBounds, string rId, uint nonVisualId, string inkName)
        {

 
            var alternateContent = new AlternateContent();
            // Declaring the mc and p14 prefixes here lets the Requires value and the p14 children
            // resolve when the slide is serialized.
            alternateContent.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
            
            // This is needed by the markup compatibility. MS version would show OLE object for each ink place (at 0,0).  
            var alternateContentChoice = new AlternateContentChoice()
            {
                Requires = "p14",
            };
            alternateContentChoice.AddNamespaceDeclaration("p14", "http://schemas.microsoft.com/office/powerpoint/2010/main");
            
            // Ink with correct location and size
            var contentPart = new ContentPart()
            {
                BwMode = DocumentFormat.OpenXml.Drawing.BlackWhiteModeValues.Auto,
                Id = rId,
            };

            // The offset and extents convert the scaled pixel bounds at 9525 EMUs per pixel, so x
            // = 200 becomes 1905000.
            contentPart.Append(new P14.NonVisualContentPartProperties(
                new P14.NonVisualDrawingProperties()
                {
                    Id = nonVisualId, Name = inkName}, 
                new P14.NonVisualInkContentPartProperties(),
                new P14.ApplicationNonVisualDrawingProperties()
            ),
            new P14.Transform2D(
                new Offset() { X = UnitHelpers.PixelsToEMUs(inkBounds.X), Y = UnitHelpers.PixelsToEMUs(inkBounds.Y) },
                new Extents() { Cx = UnitHelpers.PixelsToEMUs(inkBounds.Width), Cy = UnitHelpers.PixelsToEMUs(inkBounds.Height) }
            ));
            alternateContentChoice.Append(contentPart);
            alternateContent.Append(alternateContentChoice);

            // Appending at the end places the ink after, and so above, the existing shapes in tree
            // order.
            shapeTree.Append(alternateContent);
        }

        /// <summary>
        /// The Conditional attribute removes calls to this method, including argument evaluation,
        /// from builds without DEBUG.
        /// </summary>
        [Conditional("DEBUG")] // So does not slow down production application
        static void WriteRelationships(PresentationDocument doc)
        {
            foreach (var part in doc.Parts) 
            { 
            } 
            foreach (var part in doc.PresentationPart.Parts) 
            { 
            } 
            foreach (var slide in doc.PresentationPart.SlideParts) 
            { 
                foreach (var part in slide.Parts) 
                { 
                } 
            }
        }
    }
}
