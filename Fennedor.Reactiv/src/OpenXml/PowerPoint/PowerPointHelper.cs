using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace Fennedor.Reactiv.OpenXml.PowerPoint;

internal static class PowerPointHelper
{
    /// <summary>
    /// this uses Slide Ids which keeps the order of the slides (were SlideParts does not (due to a bug))
    /// </summary>
    /// <param name="doc">Document to read from</param>
    /// <param name="includeHiddenSlides">Hidden slides are slides that are in the pptx but not shown</param>
    public static List<SlidePart> GetSlidesInOrder(this PresentationDocument doc, bool includeHiddenSlides = false)
    {
        
        // Only a null document throws; a package with no presentation part or no slide id list
        // yields an empty list.
        if (doc == null)
        {
            throw new System.ArgumentNullException("doc");
        }
        var presPart = doc.PresentationPart;
        if (presPart is null)
        {
            return new List<SlidePart>();
        }
        var slideIds = presPart.Presentation?.SlideIdList;
        if (slideIds is null)
        {
            return new List<SlidePart>();
        }
        // Order comes from the SlideIdList entries. Ids that resolve to a part other than a
        // SlidePart are dropped by OfType instead of failing.
        var slides = slideIds
            .Elements<SlideId>()
            .Select(x => presPart.GetPartById(x.RelationshipId!)).OfType<SlidePart>();
        // A slide counts as shown when it has no Show attribute or Show is true. A part with no
        // Slide root is treated as hidden and removed.
        if(!includeHiddenSlides)
            return slides
            .Where(s => s.Slide is not null && (s.Slide.Show is null || (s.Slide!.Show!.HasValue && s.Slide.Show.Value))).ToList();  
        return slides.ToList();
    }

    private static List<SlidePart> GetSlides(PresentationDocument doc, bool includeHiddenSlides = false)
    {
        if (doc == null)
        {
            throw new System.ArgumentNullException("doc");
        }
        var presPart = doc.PresentationPart;
        if (presPart is null)
        {
            return new List<SlidePart>();
        }
        // The order here is the enumeration order of SlideParts, not the SlideIdList order.
        return includeHiddenSlides ? presPart.SlideParts.ToList() : presPart.SlideParts.Where(s => s.Slide is not null && (s.Slide.Show is null || (s.Slide!.Show!.HasValue && s.Slide.Show.Value))).ToList();  
    }
}
