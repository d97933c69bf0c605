/*
 * Extracts speaker notes from a PowerPoint document as one WPF FlowDocument per visible slide, in
 * slide order. GetSlidesInOrder supplies the slides. Each slide's notes shapes are then read
 * paragraph by paragraph, joining run text into plain paragraphs with formatting dropped. A slide
 * without notes gets an empty document, so list positions line up with slide positions. The
 * FlowDocuments are built inside UIThreadHelper.Run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Fennedor.Helpers;
using DrawingML = DocumentFormat.OpenXml.Drawing;

namespace Fennedor.Reactiv.OpenXml.PowerPoint;

internal static class PowerPointNotes
{
    public static List<FlowDocument> GetSlideNotes(this PresentationDocument presentation)
    {
        var slideParts = presentation.GetSlidesInOrder();
        if (slideParts is null)
            return new List<FlowDocument>();
        return UIThreadHelper.Run(() =>
          slideParts.Select(x => x.GetNotes() ?? new FlowDocument()).ToList());
    }

    private static Paragraph GetRunsAsText(this DrawingML.Paragraph paragraph)
    {
        var ret = new System.Text.StringBuilder();
        // Only runs with a Text element contribute; line breaks, fields and other non-run children
        // are skipped.
        foreach (var text in paragraph.Elements<DrawingML.Run>().Select(x => x.Text).Where(x => x is not null)
                     .Select(x => x!.InnerText))
        {
            ret.Append(text);

        }
        return new Paragraph(new Run(ret.ToString()));
    }
    private static IEnumerable<Paragraph> GetParagraphs(this TextBody textBody)
    {
        return textBody.Elements<DrawingML.Paragraph>().Select(x => x.GetRunsAsText()); 
    }

    private static FlowDocument GetShapeTreeText(this ShapeTree shapeTree)
    {
        var doc = new FlowDocument();
        // Every shape with a text body contributes, in shape-tree order, not just the notes body
        // placeholder.
        foreach (var paragraph in shapeTree.Elements<Shape>().Where(x => x.TextBody is not null).SelectMany(x => x.TextBody!.GetParagraphs()!))
            doc.Blocks.Add(paragraph);
        return doc;
    }
    private static FlowDocument? GetNotes(this SlidePart slide)
    {
        var notes = slide.NotesSlidePart?.NotesSlide;
        // This returns null rather than an empty document; GetSlideNotes substitutes an empty one.
        if(notes is null)
            return null;
        var shp = notes.CommonSlideData?.ShapeTree;
        if (shp is null)
            return null;

        return shp.GetShapeTreeText();
    }
}
