/*
 * Embeds ink strokes into an existing .xlsx workbook. For each sheet named in the strokes, it
 * ensures the worksheet has a drawings part and a worksheet drawing. Then, for every stroke set,
 * it writes an InkML part under /xl/ink/, a PNG image, and a two-cell anchor that ties them
 * together by relationship IDs. One saver closure per document hands out ink file numbers above
 * those already in the package, so new parts never reuse a name. Chart and dialog sheets are
 * skipped, and the document is saved once after all sheets.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.InkML;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Ink.Excel
{
    public static class XlsxInk
    {
        /// <summary>
        /// Writes one InkML document to the package and returns the created part together with the
        /// number used in its file name.
        /// </summary>
        public delegate (PackagePart part, int fileNo) InkSaverFunc(DocumentFormat.OpenXml.InkML.Ink inkML);

        public static void AddInk(
        string fileName,List<SpreadsheetInkStrokes> spreadsheetInkStrokes)
        {
            // The stream is disposed when this method returns, after the overload below has saved
            // the document.
            using var fileStream = Fennedor.Helpers.IO.File.Open(fileName, FileMode.Open, FileAccess.ReadWrite);
            XlsxInk.AddInk(fileStream, spreadsheetInkStrokes);
        }

        public static void AddInk(
            FileStream fileStream, List<SpreadsheetInkStrokes> spreadsheetInkStrokes)
        {
            if (fileStream == null) throw new ArgumentNullException(nameof(fileStream));
            if (spreadsheetInkStrokes == null) throw new ArgumentNullException(nameof(spreadsheetInkStrokes));    

            // Opened as editable; the using disposes the document after the explicit Save at the
            // end.
            using var doc = SpreadsheetDocument.Open(fileStream, true);
            // Created once so that ink file numbers keep rising across every sheet processed
            // below.
            var inkSaverFunc = InkPackageSaver(doc.GetPackage());

            var workbookPart = doc.WorkbookPart;
            var sheetParts = workbookPart.VisibleSheetParts().ToList();

            // standard character width is the width of the maximum digit in the default cell font at this size, rounded to keep a whole number of pixels
            var characterWidth = workbookPart.WorkbookStylesPart.Stylesheet.GetStandardCharacterWidth(1); // width in characters

            // Process data for each worksheet in turn
            foreach (var worksheetStrokes in spreadsheetInkStrokes.GroupBy(x => x.SheetName))
            {
                // Null when no sheet has that name; null is neither a chart sheet nor a dialog
                // sheet, so it falls through to the throw below.
                var sheet = workbookPart.GetSheetByName(worksheetStrokes.Key);
                switch (sheet)
                {
                    case WorksheetPart worksheetPart:
                        var drawingsPart = worksheetPart.GetOrAddDrawingsPart();

                        var worksheetDrawing = drawingsPart.GetOrAddWorksheetDrawing();

                        worksheetDrawing.AddInk(worksheetStrokes, inkSaverFunc);
                        break;
                    default:
                        if (sheet is ChartsheetPart
                            || sheet is DialogsheetPart) { break; } // skip chart and dialog sheets
                        throw new System.FormatException("Invalid sheet part");
                }
            }
            doc.Save();
        }

        /// <summary>
        /// Return a sequence of non-hidden sheets
        /// </summary>
        /// <param name="workbookPart"></param>
        /// <returns></returns>
        private static IEnumerable<OpenXmlPart> VisibleSheetParts(this WorkbookPart workbookPart)
        {
            // A sheet with no state attribute counts as visible; hidden and very hidden sheets are
            // left out.
            return workbookPart.Workbook.Sheets.Elements<Sheet>()
                .Where(x => x.State == null || !x.State.HasValue || x.State.Value == SheetStateValues.Visible)
                .Select(x => workbookPart.GetPartById(x.Id!));
        }

        /// <summary>
        /// Get a worksheet part by its sheet name
        /// </summary>
        /// <param name="workbookPart"></param>
        /// <param name="sheetName"></param>
        /// <returns></returns>
        private static OpenXmlPart GetSheetByName(this WorkbookPart workbookPart, string sheetName)
        {
            // Sheet names are compared with ordinal equality, so case must match; the first match
            // wins, and null is returned when none matches.
            return workbookPart.Workbook.Sheets.Elements<Sheet>()
                    .Where(x => x.Name == sheetName)
                    .Select(x => workbookPart.GetPartById(x.Id!))
                    .FirstOrDefault();
        }

        // Collect an unused worksheet relationship ID and updates the relationships of the worksheet part.
        private static DrawingsPart GetOrAddDrawingsPart(this WorksheetPart worksheetPart)
        {
            // Reuses an existing drawings part. Otherwise the new relationship ID is one past the
            // number GetMaxRelationshipId reports for the sheet part (a result of 2 gives "rId3"),
            // and the drawing reference is added to the sheet XML and saved.
            if (worksheetPart.DrawingsPart != null) return worksheetPart.DrawingsPart;
            var newRelationshipId = worksheetPart.OpenXmlPackage.GetPackage().
                GetPart(worksheetPart.Uri)!.GetMaxRelationshipId() + 1;
            var relationshipId = $"rId{newRelationshipId}";

            var drawingsPart = worksheetPart.AddNewPart<DrawingsPart>(relationshipId);
            worksheetPart.Worksheet.AddDrawing(new Drawing() { Id = relationshipId });
            worksheetPart.Worksheet.Save();
            return drawingsPart;
        }

        /// <summary>
        /// Add a drawing element to a worksheet
        /// </summary>
        /// <param name="worksheet"></param>
        /// <param name="drawing"></param>
        private static void AddDrawing(this Worksheet worksheet, Drawing drawing)
        {
            // schema order

            string[] itemsAfterDrawing = new string[] {
                "legacyDrawing", "legacyDrawingHF", "drawingHF", "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst" };

            // SpreadsheetML fixes the order of worksheet children, and drawing must come before
            // each of these. Inserting before the first one present, such as tableParts, keeps the
            // order valid; with none present, the drawing goes last.
            var afterItem = worksheet.ChildElements.FirstOrDefault(x => itemsAfterDrawing.Contains(x.LocalName));
            if (afterItem != null)
            {
                worksheet.InsertBefore(drawing, afterItem);
            }
            else
            {
                worksheet.Append(drawing);
            }            
        }

        // Ensure the drawings part is a worksheet drawing
        private static DocumentFormat.OpenXml.Drawing.Spreadsheet.WorksheetDrawing GetOrAddWorksheetDrawing( this DrawingsPart drawingsPart)
        {
            // A newly added drawings part has no root element yet, so one is created before
            // anchors are appended.
            if (drawingsPart.WorksheetDrawing == null)
            {
                drawingsPart.WorksheetDrawing = WorksheetDrawing.CreateWorksheetDrawing();
            }

            return drawingsPart.WorksheetDrawing;
        }

        /// <summary>
        /// Write the ink strokes to the worksheet drawing as a custom element.
        /// </summary>
        /// <param name="worksheetDrawing"></param>
        /// <param name="worksheetStrokes"></param>
        /// <param name="inkSaverFunc"></param>
        private static void AddInk(this DocumentFormat.OpenXml.Drawing.Spreadsheet.WorksheetDrawing worksheetDrawing,
            IEnumerable<SpreadsheetInkStrokes> worksheetStrokes, InkSaverFunc inkSaverFunc)
        {
            // Relationship and drawing IDs both start one past the current maxima in this drawing,
            // so the new ones do not collide with existing drawings.
            var drawingsPart = worksheetDrawing.DrawingsPart;
            var packagePart = drawingsPart.OpenXmlPackage.GetPackage().GetPart(drawingsPart.Uri);
            var newRelationshipId = packagePart!.GetMaxRelationshipId() + 1;
            var newDrawingId = worksheetDrawing.GetMaxNonVisualPropertyId() + 1;

            foreach (var data in worksheetStrokes)
            {
                var fileNo = inkSaverFunc(data.InkStrokes.ToInkML()).fileNo;
                // Each stroke set takes two relationship IDs in turn, first for its ink part and
                // then for its image. With a current maximum of rId3, the first set uses rId4 and
                // rId5 and the second uses rId6 and rId7.
                var customXmlPartRelationshipId = $"rId{newRelationshipId++}";
                // The target is relative to the drawing part, so it resolves to the ink part
                // written by the saver when the drawing sits one folder below /xl/, as in
                // /xl/drawings/.
                var customXmlUri = new Uri($"../ink/ink{fileNo}.xml", UriKind.Relative);
                packagePart.CreateRelationship(customXmlUri, TargetMode.Internal,
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXml",
                    customXmlPartRelationshipId);

                // Named after the file number, so /xl/ink/ink7.xml gives "Ink 7".
                var name = $"Ink {fileNo}";
                var imagePartRelationshipId = $"rId{newRelationshipId++}";

                var imagePart = drawingsPart.SaveImage(data.Image, imagePartRelationshipId);
                var twoCellAnchor = WorksheetDrawing.CreateTwoCellAnchor(data.DrawingPosition, customXmlPartRelationshipId,
                newDrawingId, name, imagePartRelationshipId);

                worksheetDrawing.Append(twoCellAnchor);

                // Each anchor gets its own non-visual drawing ID.
                newDrawingId++;
            }

            
        }

        /// <summary>
        /// Returns the number in a package URI of the form /xl/ink/inkN.xml, matching the prefix
        /// and extension without regard to case. For example, "/xl/ink/ink12.xml" is 17 characters,
        /// so the 2 characters after the 11-character prefix give 12. Any other URI, or a
        /// non-numeric middle, gives null.
        /// </summary>
        private static int? ParseInkFileNumber(string uri)
        {
            if (uri.StartsWith("/xl/ink/ink", StringComparison.OrdinalIgnoreCase) &&
                uri.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(uri.Substring(
                    "/xl/ink/ink".Length, uri.Length - "/xl/ink/ink".Length - ".xml".Length), out var inkFileNumber))
                return inkFileNumber;
            return null;
        }

        /// <summary>
        /// Prepending 0 makes the result 0 for a package with no ink parts, so the first new part
        /// is ink1.xml.
        /// </summary>
        private static int GetMaxInkFileNo(this Package package)
        {
            return package.GetParts()
                .Select(x => ParseInkFileNumber(x.Uri.ToString()))
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .Prepend(0)
                .Max();
        }

        /// <summary>
        /// Initializes an InkPartSaver that uses tha maximum file no
        /// currently used in the package, incrementing as each new file is written.
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        private static InkSaverFunc InkPackageSaver(Package package)
        {
            // Captured by the closure and advanced on each call: existing ink1 and ink3 give 4
            // first, then 5.
            int nextInkFileNo = package.GetMaxInkFileNo() + 1;

            // Save Ink to a file and append the ink relationship to the drawing
            return (inkML) => {
                var fileNo = nextInkFileNo++;                
                var inkUri = new Uri($"/xl/ink/ink{fileNo}.xml", UriKind.Relative);
                // Created directly in the underlying package with the InkML content type;
                // FileMode.Create gives it a fresh stream for the InkML content.
                var customXmlPart = package.CreatePart(inkUri, "application/inkml+xml");
                using (var stream = customXmlPart.GetStream(FileMode.Create))
                    inkML.Save(stream);

                return (part: customXmlPart, fileNo);
            };
        }

        /// <summary>
        /// Save an image to the drawing part
        /// </summary>
        /// <param name="drawingsPart"></param>
        /// <param name="image"></param>
        /// <param name="rId"></param>
        /// <returns></returns>
        private static ImagePart SaveImage(this DrawingsPart drawingsPart, Image image, string rId)
        {
            // Adds the PNG as an image part of the drawing under the given relationship ID, which
            // is the ID the anchor refers to.
            var imagePart = drawingsPart.AddImagePart(ImagePartType.Png, rId);
            using (var stream = imagePart.GetStream(FileMode.Create))
                image.Save(stream, ImageFormat.Png);
            return imagePart;            
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from builds without the DEBUG symbol.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void WriteRelationships(SpreadsheetDocument doc)
        {
            foreach (var pair in doc.Parts)
            {
            }
            foreach (var pair in doc.WorkbookPart.Parts)
            {
            }
            foreach (var wsPart in doc.WorkbookPart.WorksheetParts)
            {
                foreach (var pair in wsPart.Parts)
                {
                }
            }
            foreach (var wsPart in doc.WorkbookPart.WorksheetParts)
            {
                var sheetFile = wsPart.OpenXmlPackage.GetPackage().GetPart(wsPart.Uri);
                foreach (var relationship in sheetFile.GetRelationships())
                {
                }
            }
        }
    }
}
