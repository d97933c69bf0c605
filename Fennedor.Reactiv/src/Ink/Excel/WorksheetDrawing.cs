using System;
using System.Drawing;
using System.IO.Packaging;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace Fennedor.Reactiv.Ink.Excel
{
    /// <summary>
    /// Builds the drawing elements XlsxInk puts on a sheet: the empty drawing root and one two-cell
    /// anchor per ink part. The anchor holds the ink as a content part (read by Office 2010 and
    /// later) with the PNG picture as the fallback for other readers.
    /// </summary>
    internal static class WorksheetDrawing
    {
        private const string XdrNs = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        private const string ANs = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string RNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string McNs = "http://schemas.openxmlformats.org/markup-compatibility/2006";
        private const string Xdr14Ns = "http://schemas.microsoft.com/office/excel/2010/spreadsheetDrawing";
        private const string A14Ns = "http://schemas.microsoft.com/office/drawing/2010/main";

        public static Xdr.WorksheetDrawing CreateWorksheetDrawing()
        {
            var drawing = new Xdr.WorksheetDrawing();
            drawing.AddNamespaceDeclaration("xdr", XdrNs);
            drawing.AddNamespaceDeclaration("a", ANs);
            return drawing;
        }

        public static Xdr.TwoCellAnchor CreateTwoCellAnchor(SpreadsheetDrawingPosition position, string inkRelationshipId,
            uint drawingId, string name, string imageRelationshipId)
        {
            var p = position;
            var xml =
                $"<xdr:twoCellAnchor editAs=\"oneCell\" xmlns:xdr=\"{XdrNs}\" xmlns:a=\"{ANs}\" xmlns:r=\"{RNs}\">" +
                $"<xdr:from><xdr:col>{p.FromColumn}</xdr:col><xdr:colOff>{p.FromColumnOffset}</xdr:colOff><xdr:row>{p.FromRow}</xdr:row><xdr:rowOff>{p.FromRowOffset}</xdr:rowOff></xdr:from>" +
                $"<xdr:to><xdr:col>{p.ToColumn}</xdr:col><xdr:colOff>{p.ToColumnOffset}</xdr:colOff><xdr:row>{p.ToRow}</xdr:row><xdr:rowOff>{p.ToRowOffset}</xdr:rowOff></xdr:to>" +
                $"<mc:AlternateContent xmlns:mc=\"{McNs}\">" +
                $"<mc:Choice xmlns:xdr14=\"{Xdr14Ns}\" Requires=\"xdr14\">" +
                $"<xdr14:contentPart r:id=\"{inkRelationshipId}\">" +
                $"<xdr14:nvContentPartPr><xdr14:cNvPr id=\"{drawingId}\" name=\"{name}\"/><xdr14:cNvContentPartPr/></xdr14:nvContentPartPr>" +
                "<xdr14:nvPr macro=\"\"/>" +
                "<xdr14:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/></xdr14:xfrm>" +
                "</xdr14:contentPart></mc:Choice>" +
                "<mc:Fallback><xdr:pic>" +
                $"<xdr:nvPicPr><xdr:cNvPr id=\"{drawingId}\" name=\"{name}\"/><xdr:cNvPicPr/></xdr:nvPicPr>" +
                $"<xdr:blipFill><a:blip r:embed=\"{imageRelationshipId}\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill>" +
                "<xdr:spPr><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr>" +
                "</xdr:pic></mc:Fallback></mc:AlternateContent>" +
                "<xdr:clientData/></xdr:twoCellAnchor>";
            return new Xdr.TwoCellAnchor(xml);
        }

        /// <summary>
        /// Highest id of any non-visual drawing property (cNvPr) in the drawing, 0 when none.
        /// </summary>
        public static uint GetMaxNonVisualPropertyId(this Xdr.WorksheetDrawing worksheetDrawing)
        {
            return worksheetDrawing.Descendants()
                .Where(x => x.LocalName == "cNvPr")
                .Select(x => x.GetAttributes().FirstOrDefault(a => a.LocalName == "id").Value)
                .Select(v => uint.TryParse(v, out var id) ? id : 0u)
                .Prepend(0u)
                .Max();
        }

        /// <summary>
        /// Highest number N of the part's relationship ids of the form rIdN, 0 when none.
        /// </summary>
        public static int GetMaxRelationshipId(this PackagePart packagePart)
        {
            return packagePart.GetRelationships()
                .Select(x => x.Id.StartsWith("rId", StringComparison.OrdinalIgnoreCase)
                             && int.TryParse(x.Id.Substring(3), out var n) ? n : 0)
                .Prepend(0)
                .Max();
        }

        /// <summary>
        /// Excel's standard character width in pixels (at 96 dpi) times the given number of
        /// characters: the widest digit of the workbook's default font (the first font of the
        /// stylesheet), rounded to whole pixels.
        /// </summary>
        public static double GetStandardCharacterWidth(this Stylesheet stylesheet, double characters)
        {
            var font = stylesheet?.Fonts?.Elements<DocumentFormat.OpenXml.Spreadsheet.Font>().FirstOrDefault();
            var fontName = font?.GetFirstChild<FontName>()?.Val?.Value ?? "Calibri";
            var fontSize = font?.GetFirstChild<FontSize>()?.Val?.Value ?? 11d;

            using var bitmap = new Bitmap(1, 1);
            bitmap.SetResolution(96, 96);
            using var graphics = Graphics.FromImage(bitmap);
            using var gdiFont = new System.Drawing.Font(fontName, (float)fontSize, GraphicsUnit.Point);
            var maxDigit = Enumerable.Range(0, 10)
                .Max(d => graphics.MeasureString(d.ToString(), gdiFont, PointF.Empty, StringFormat.GenericTypographic).Width);
            return Math.Round(maxDigit) * characters;
        }
    }
}
