/*
 * Writes pen strokes into a Word .docx package as floating ink drawings. AddInk opens the document
 * and starts three counters above what the document already holds: ink part numbers, drawing ids
 * and z-order. For each page, AddInkFiles writes one InkML part per stroke, links it from the main
 * part with a new relationship id, and builds an anchored Run through CreateInkRun. Transform then
 * rebuilds the body through TransformState, which puts each page's runs where its "_ReactivApp<n>"
 * bookmark stands and does not clone those bookmarks. The parts and relationships are created
 * before the new body is assigned and saved.
 */
using System;
using System.Windows;
using System.Windows.Ink;
using System.IO;
using System.IO.Packaging;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using RunsOnPage = System.Collections.Generic.List<DocumentFormat.OpenXml.Wordprocessing.Run>;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using ParagraphProperties = DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using RunProperties = DocumentFormat.OpenXml.Wordprocessing.RunProperties;
using NonVisualGraphicFrameDrawingProperties = DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties;
using Office2010 = DocumentFormat.OpenXml.Office2010;
using Anchor = DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor;

namespace Fennedor.Reactiv.Ink.Word
{
    /// <summary> DocX specific logic for updating Word files with Ink strokes.
    /// Each stroke is stored as an InkML part and added as a Run holding an ink Drawing, placed at the page marked by a "_ReactivApp" bookmark.
    /// </summary>
	static class DocxInk
	{
		/// <summary>
		/// Floor for the z-order scan: GetMaxRelativeHeight prepends it, so a document without
		/// anchors still gives new ink this value plus one.
		/// </summary>
		private const uint BelowTextRelativeHeight = 251658240;

        /// <summary> Convenience method for opening the file stream and calling AddInk(FileStream fileStream, ...) </summary>
        /// <param name="fileName"> Local path to Word document </param>
        /// <param name="positionedStrokesList"> List of positioned strokes to add to the canvas </param>
		public static void AddInk(string fileName, List<PositionedStrokeCollection> positionedStrokesList, Size canvasSize)
		{
			// Opened read-write because the package is edited in place; the stream is disposed
			// only after the inner AddInk has saved.
			using (FileStream fs = Fennedor.Helpers.IO.File.Open(fileName, FileMode.Open, FileAccess.ReadWrite))
			{
				AddInk(fs, positionedStrokesList, canvasSize);
			}
		}

        /// <summary> Adds each stroke as an InkML part with a relationship from the main document part, and inserts the ink Runs at the bookmarked pages.
        /// OpenXML represents ink by using a Run containing an Ink Drawing as opposed to a regular text run, at the same level as other text runs. </summary>
        /// <param name="fileStream"> FileStream to the document being written. </param>
        /// <param name="positionedStrokeList"> List of positioned strokes to add to the canvas </param>
        /// <param name="canvasSize">Size of current canvas display</param>
		public static void AddInk(FileStream fileStream, List<PositionedStrokeCollection> positionedStrokeList, Size canvasSize)
		{
			if (fileStream == null)
				throw new ArgumentNullException(nameof(fileStream));

			if (positionedStrokeList == null)
				throw new ArgumentNullException(nameof(positionedStrokeList));

			// Opened editable; disposing the document at the end of the using block closes the
			// package after Save.
			using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.Open(fileStream, true))
			{
				// Ink part numbers continue after the highest existing /word/ink/inkN.xml, e.g.
				// parts ink3 and ink7 give a start of 8, so CreatePart never meets a taken name.
				int inkFileNameCounter = GetMaxInkFileNo(wordprocessingDocument.GetPackage()) + 1;
				var documentRoot = wordprocessingDocument.MainDocumentPart?.Document?.Body;
				if (documentRoot == null)
					throw new FileFormatException("Word file does not have a body");

				// DocProperties ids are scanned across main, header, footer, footnote and endnote
				// parts, and new ids start above the largest.
				uint inkNonVisualId = wordprocessingDocument.GetMaxNonVisualPropertyId() + 1;
				// Every new ink drawing shares this one z-order, one above the highest
				// front-of-text anchor.
				uint inkZOrder = (uint)wordprocessingDocument.GetMaxRelativeHeight() + 1;

				var inkRunsList = new List<RunsOnPage>();
				
				// Index i holds the runs for page i+1, which Transform reads as runList[n-1] for
				// bookmark n; null entries for skipped pages keep the indexes aligned.
				for (int pageNoIndex = 0; pageNoIndex < positionedStrokeList.Count; ++pageNoIndex)
				{
					RunsOnPage pageInkList = null;
					var positionedStrokes = positionedStrokeList[pageNoIndex];
					// A null collection, no strokes or page info that is not OK gives a null
					// entry, so that page's bookmark inserts nothing.
					if (positionedStrokes != null && positionedStrokes.Strokes.Count > 0 && positionedStrokes.WordPageInfo.IsOk)
					{
						// The same factors scale both the InkML coordinates and the bounding box,
						// so the drawing frame matches the ink it holds.
						double xFactor = 1.3333;
						double yFactor = 1.3333;
						// Counters go by ref so numbering keeps running from one page to the next.
						pageInkList = AddInkFiles(wordprocessingDocument.MainDocumentPart, positionedStrokes, ref inkFileNameCounter, ref inkNonVisualId, inkZOrder, xFactor, yFactor);
					}
					inkRunsList.Add(pageInkList);
				}
				// Transform builds a fresh tree instead of editing in place; the cast holds
				// because the root is a Body and shallow clones keep their type.
				Body newDocument = (Body)Transform(documentRoot, inkRunsList);
				wordprocessingDocument.MainDocumentPart.Document.Body = newDocument;
				wordprocessingDocument.Save();
			}
		}

		/// <summary>
		/// Yields the main part first, then each header and footer, then footnotes and endnotes
		/// when present; both maximum scans use this set.
		/// </summary>
		public static IEnumerable<OpenXmlPart> ContentParts(this WordprocessingDocument doc)
		{
			yield return doc.MainDocumentPart;
			foreach (HeaderPart part in doc.MainDocumentPart.HeaderParts)
				yield return part;
			foreach (FooterPart part in doc.MainDocumentPart.FooterParts)
				yield return part;
			if (doc.MainDocumentPart.FootnotesPart != null)
				yield return doc.MainDocumentPart.FootnotesPart;
			if (doc.MainDocumentPart.EndnotesPart != null)
				yield return doc.MainDocumentPart.EndnotesPart;
		}

		/// <summary>
		/// Prepend(0) keeps Max defined when there are no DocProperties, so the first new id is
		/// then 1.
		/// </summary>
		public static uint GetMaxNonVisualPropertyId(this WordprocessingDocument doc)
		{
			return ContentParts(doc)
				.Where(x => x.RootElement != null)
				.SelectMany(x => x.RootElement.Descendants<DocProperties>().Select(pr => (uint)pr.Id))
				.Prepend(0u)
				.Max();
		}

        /// <summary>
        /// Only anchors with a RelativeHeight that are not behind text count, so new ink lands
        /// above the content already in front.
        /// </summary>
        private static uint GetMaxRelativeHeight(this WordprocessingDocument doc)
        {
            return ContentParts(doc)
				.Where(x => x.RootElement != null)
				.SelectMany(x => x.RootElement.Descendants<Anchor>())
				.Where(x => x.RelativeHeight.HasValue && (!x.BehindDoc.HasValue || !x.BehindDoc))
				.Select(x => (uint)x.RelativeHeight)
				.Prepend(BelowTextRelativeHeight)
				.Max();
        }

		/// <summary>
		/// Strips prefix and suffix case-insensitively: "/word/ink/ink12.xml" gives 12, while
		/// "/word/ink/inkA.xml" gives null.
		/// </summary>
		private static int? ParseInkFileNumber(string uri)
		{
			if (uri.StartsWith("/word/ink/ink", StringComparison.OrdinalIgnoreCase) && uri.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
			    && int.TryParse(uri.Substring("/word/ink/ink".Length, uri.Length - "/word/ink/ink".Length - ".xml".Length), out int result))
			{
				return result;
			}
			return null;
		}

		/// <summary>
		/// Scans every part in the package, not only those related to the main part.
		/// </summary>
		private static int GetMaxInkFileNo(Package package)
		{
			return package.GetParts()
				.Select(x => ParseInkFileNumber(x.Uri.ToString()))
				.Where(x => x.HasValue)
				.Select(x => x.Value)
				.Prepend(0)
				.Max();
		}

		/// <summary>
		/// "rId5" gives 5; ids in any other form give null and are ignored by GetMaxRelationshipId.
		/// </summary>
		private static int? ParseRelationshipId(string relationshipId)
		{
			if (relationshipId.StartsWith("rId", StringComparison.OrdinalIgnoreCase)
			    && int.TryParse(relationshipId.Substring("rId".Length), out int result))
			{
				return result;
			}

			return null;
		}

		/// <summary>
		/// New ids start one above the highest numeric rId, e.g. rId1 to rId9 give rId10 next.
		/// </summary>
		private static int GetMaxRelationshipId(this PackagePart packagePart)
		{
			return packagePart.GetRelationships()
				.Select(x => ParseRelationshipId(x.Id))
				.Where(x => x.HasValue)
				.Select(x => x.Value)
				.Prepend(0)
				.Max();
		}

		/// <summary>
		/// Creates one part, one relationship and one run per stroke, all sharing zOrder. The
		/// relationship id is recomputed on each call from the part's relationships, which include
		/// those created for earlier pages.
		/// </summary>
		private static RunsOnPage AddInkFiles(MainDocumentPart docPart, PositionedStrokeCollection positionedStrokes, ref int nextInkFileNo, ref uint nextNonVisualId,
			uint zOrder, double xFactor, double yFactor)
		{
			var package = docPart.OpenXmlPackage.GetPackage();
			// Relationships are made through System.IO.Packaging on the main part's package part,
			// not through the SDK part objects.
			var packagePart = package.GetPart(docPart.Uri);
			int maxRelationId = packagePart.GetMaxRelationshipId() + 1;

			var inkRunsOnPage = new RunsOnPage();
			foreach (var stroke in positionedStrokes.Strokes)
			{
				var newInkUri = new Uri($"/word/ink/ink{nextInkFileNo}.xml", UriKind.Relative);
				var packagePartInk = package.CreatePart(newInkUri, "application/inkml+xml");
				using (var stream = packagePartInk.GetStream(FileMode.Create))
				{
					var inkRoot = InkML.ToInkML(stroke, xFactor, yFactor);
					inkRoot.Save(stream);
				}    

				var rId = "rId" + maxRelationId.ToString();
				// Resolved against the main part under /word/, so it points at the same part as
				// newInkUri.
				var relativeUri = new Uri($"ink/ink{nextInkFileNo}.xml", UriKind.Relative);
				packagePart.CreateRelationship(relativeUri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXml", rId);

				// Bounds are measured from the original stroke, scaled by the same factors used
				// for the InkML.
				var inkBounds = GetTranslatedInkBoundingBox(stroke, positionedStrokes.WordPageInfo.Value, xFactor, yFactor);
				var inkName = "Ink " + nextInkFileNo.ToString();
				var inkRun = CreateInkRun(inkBounds, rId, nextNonVisualId, zOrder, inkName, isAbsolute: true);
				inkRunsOnPage.Add(inkRun);

				++nextInkFileNo;
				++maxRelationId;
				++nextNonVisualId;
			}
			return inkRunsOnPage;
		}

		/// <summary>
		/// Scales the stroke's bounds, and for a page inside a table subtracts the page origin
		/// (Left or Top minus cell padding, points converted to pixels), then converts to EMUs.
		/// Outside a table the offset stays 0, e.g. X 30 with factor 1.3333 gives about 40 before
		/// conversion.
		/// </summary>
		private static RectL GetTranslatedInkBoundingBox(Stroke stroke, WordPageInfo pageInfo, double xFactor, double yFactor)
		{
			var strokeBounds = OfficeInk.GetBoundingBoxWithNoInk(stroke);

			double pageXOffset = 0;
			double pageYOffset = 0;
			if (pageInfo.IsInTable) 
			{
				pageXOffset = UnitHelpers.PointsToPixels(pageInfo.Left - pageInfo.TableInfo.CellLeftPadding);
				pageYOffset = UnitHelpers.PointsToPixels(pageInfo.Top - pageInfo.TableInfo.CellTopPadding);
			}
			Rect translated = new Rect(strokeBounds.X * xFactor - pageXOffset, strokeBounds.Y * yFactor - pageYOffset, strokeBounds.Width * xFactor, strokeBounds.Height * yFactor);
			return UnitHelpers.PixelsToEMUs(translated);
		}

		/// <summary>
		/// "_ReactivApp3" gives 3, while a bare "_ReactivApp" or a non-numeric suffix gives null;
		/// the prefix test is case-sensitive.
		/// </summary>
		private static int? ParseReactivBookmark(string name)
		{
			if (name != null && name.StartsWith("_ReactivApp") && int.TryParse(name.Substring("_ReactivApp".Length), out int result))
			{
				return result;
			}
			return null;
		}

		/// <summary>
		/// Ink is refused when the properties name a text, picture, combo box, drop-down, checkbox
		/// or date control; any other control, including one with no type element, allows it.
		/// </summary>
		private static bool AllowsInk(this SdtBlock sdtBlock)
		{
			foreach (var child in sdtBlock.SdtProperties.Elements())
			{
				if (child is SdtContentText || child is SdtContentPicture || child is SdtContentComboBox || child is SdtContentDropDownList
					|| child is Office2010.Word.SdtContentCheckBox || child is SdtContentDate)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A single-line text control or any of the other refused types qualifies; a multi-line
		/// text control does not.
		/// </summary>
		private static bool IsConvertableToSdtRun(this SdtBlock sdtBlock)
		{
			foreach (var child in sdtBlock.SdtProperties.Elements())
			{
				if (child is SdtContentText sdtContentText && !GetValueOrDefault(sdtContentText.MultiLine))
					return true;

				if (child is SdtContentPicture || child is SdtContentComboBox || child is SdtContentDropDownList
				    || child is Office2010.Word.SdtContentCheckBox || child is SdtContentDate)
				{
					return true;
				}
			}
			return false;
		}

		private static bool GetValueOrDefault(OnOffValue onOffValue)
		{
			if (onOffValue == null)
				return false;

			if (!onOffValue.HasValue)
				return false;

			return onOffValue.Value;
		}

		/// <summary>
		/// Works only when the block's first paragraph has exactly one child besides its
		/// properties. It returns a new paragraph wrapping a clone of that paragraph's first run in
		/// an inline SdtRun with the block's properties, and drops the rest of the block.
		/// </summary>
		private static Paragraph ToParagraphSdtRun(this SdtBlock sdtBlock)
		{
			var sdtParagraph = sdtBlock.SdtContentBlock.GetFirstChild<Paragraph>();
			if (sdtParagraph == null)
				return null;

			if (sdtParagraph.ChildElements.Count(x => !(x is ParagraphProperties)) > 1)
				return null;

			OpenXmlElement run = sdtParagraph.GetFirstChild<Run>()?.CloneNode(deep: true);

			SdtRun sdtRun = new SdtRun(
				                sdtBlock.SdtProperties?.CloneNode(deep: true),
				                sdtBlock.GetFirstChild<SdtEndCharProperties>()?.CloneNode(deep: true),
				                new SdtContentRun(run));
            return (Paragraph)sdtParagraph.CloneNode(deep: false).With(sdtParagraph.ParagraphProperties?.CloneNode(deep: true), sdtRun);
		}

		/// <summary>
		/// Starts with no pending runs; the assert checks afterwards that every bookmark's runs
		/// found a paragraph.
		/// </summary>
		private static OpenXmlElement Transform(OpenXmlElement root, List<RunsOnPage> runList)
		{
			var state = new TransformState()
			{
				runList = runList,
				bookmarkList = new List<string>(),
				runsToInsert = null,
				lastBookmarkedPage = 0,
				inRestrictedArea = 0
			};
			OpenXmlElement result = (OpenXmlElement)state.RecurseElements(root);
			System.Diagnostics.Debug.Assert(state.runsToInsert == null);
			return result;
		}

		/// <summary>
		/// Shared across the recursion. runsToInsert holds runs set by a bookmark until a paragraph
		/// takes them. inRestrictedArea counts how deeply the walk sits inside ink-refusing
		/// controls. bookmarkList keeps the ids of matched bookmarks so their ends can be skipped.
		/// </summary>
		private sealed class TransformState
		{
			public int lastBookmarkedPage;
			public RunsOnPage runsToInsert;
			public List<RunsOnPage> runList;
			public List<string> bookmarkList;
			public int inRestrictedArea;

			/// <summary>
			/// Returns a cloned element, a list of runs, or null, and hands these results to With.
			/// </summary>
			public object RecurseElements(OpenXmlElement element)
			{
				OpenXmlElement newNode;

				switch (element)
				{
					case BookmarkStart bookmarkStart:
						var page = ParseReactivBookmark(bookmarkStart.Name);
						if (page.HasValue)
						{
							lastBookmarkedPage = page.Value;
							// Bookmark n selects runList[n-1], so "_ReactivApp1" picks the first
							// page's runs.
							runsToInsert = runList[page.Value - 1];
							bookmarkList.Add(bookmarkStart.Id);
							// Inside a refusing control the runs stay pending for the next
							// paragraph outside it.
							if (inRestrictedArea > 0)
							{
								return null;
							}
							// A bookmark directly inside a paragraph is replaced by the runs at
							// its own spot; elsewhere they wait for the next paragraph.
							if (bookmarkStart.Parent is Paragraph)
							{
								var ret = runsToInsert;
								runsToInsert = null;
								return ret;
							}
							return null;
						}
						break;

					case BookmarkEnd bookmarkEnd:
						string bookmarkEndId = bookmarkEnd.Id;
						// An end is skipped only when its start was already matched, so an end met
						// before its start is kept.
						if (bookmarkEndId != null && bookmarkList.Contains(bookmarkEndId))
						{
							return null;
						}
						break;

					case Paragraph oldParagraph:
						if (inRestrictedArea == 0 && runsToInsert != null)
						{
							List<Run> insertAfter = runsToInsert;
							runsToInsert = null;
							// Runs go right after the paragraph properties, ahead of the old
							// content, which is still recursed so bookmarks inside it are handled.
							newNode = oldParagraph.CloneNode(deep: false).With(
								oldParagraph.ParagraphProperties?.CloneNode(deep: true),
								insertAfter,
								oldParagraph.ChildElements.Where(x => !(x is ParagraphProperties)).Select(x => RecurseElements(x)).ToArray());
							return newNode;
						}
						break;

					case SdtBlock block:
						if (!block.AllowsInk())
						{
							//Convert output run into SdtRun
							if (inRestrictedArea == 0 && runsToInsert != null && block.IsConvertableToSdtRun() && block.ToParagraphSdtRun() is Paragraph newParagraph)
							{
								return RecurseElements(newParagraph);
							}

							// A counter rather than a flag, so nested refusing controls restore
							// the right depth on the way out.
							++inRestrictedArea;
							var ret = block.CloneNode(deep: false).With(block.Select(RecurseElements).ToArray());
							--inRestrictedArea;

							return ret;
						}

						break;
				}

				// Default path: shallow clone with recursively transformed children.
				return element.CloneNode(deep: false).With(element.Select(RecurseElements).ToArray());
			}
		}

		/// <summary>
		/// Builds Run, AlternateContent, a Choice requiring "wpi", Drawing, Anchor and Graphic,
		/// whose GraphicData holds an ink ContentPart pointing at the InkML part through rId.
		/// </summary>
		private static Run CreateInkRun(RectL inkBounds, string rId, uint nonVisualId, uint zOrder, string inkName, bool isAbsolute)
		{
			var run = new Run();
			RunProperties runProperties1 = new RunProperties(new NoProof());

			AlternateContent alternateContent = new AlternateContent();

			AlternateContentChoice alternateContentChoice = new AlternateContentChoice() { Requires = "wpi" };

			var drawing = new Drawing();

			// Floating, in front of text, laid out in cell and overlap allowed; RelativeHeight
			// takes the shared z-order.
			var anchor = new Anchor
                { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U
                ,SimplePos = false, RelativeHeight = zOrder, BehindDoc = false, Locked = false
                ,LayoutInCell = true, AllowOverlap = true };
			var simplePosition = new SimplePosition() { X = 0L, Y = 0L };

			// AddInkFiles passes isAbsolute true, so both offsets are measured from the page, in
			// EMUs from GetTranslatedInkBoundingBox.
			var horizontalPosition = new HorizontalPosition(
                new PositionOffset(){ Text = inkBounds.X.ToString() })
			{ RelativeFrom = isAbsolute ? HorizontalRelativePositionValues.Page : HorizontalRelativePositionValues.Column };

			var verticalPosition = new VerticalPosition(
                new PositionOffset(){ Text = inkBounds.Y.ToString() })
			{ RelativeFrom = isAbsolute ? VerticalRelativePositionValues.Page : VerticalRelativePositionValues.Paragraph };

			// Extent and the Transform2D extents use the same size, so the frame and the ink
			// content agree.
			var extent = new Extent() { Cx = inkBounds.Width, Cy = inkBounds.Height };
			var effectExtent = new EffectExtent() { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L };
			var wrapNone = new WrapNone();
			// The id must be unique in the document; it comes from the caller's running
			// nextNonVisualId.
			var docProperties3 = new DocProperties() { Id = nonVisualId, Name = inkName };
			var nonVisualGraphicFrame = new NonVisualGraphicFrameDrawingProperties();

			var graphic = new Graphic();
			graphic.AddNamespaceDeclaration("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
			var graphicData= new GraphicData(
				new OpenXmlElement[] {
					new Office2010.Word.ContentPart(
						new Office2010.Word.WordNonVisualContentPartShapeProperties(
                            new Office2010.Word.NonVisualInkContentPartProperties()),
						new Office2010.Word.Transform2D(
                            new Offset() { X = 0L, Y = 0L },
							new Extents(){ Cx = inkBounds.Width, Cy = inkBounds.Height }))
					{ BlackWhiteMode = BlackWhiteModeValues.Auto, RelationshipId = rId }
					})
            { Uri = "http://schemas.microsoft.com/office/word/2010/wordprocessingInk" };

			graphic.Append(graphicData);
			// Children are appended in the anchor's schema order; a different order would make the
			// XML invalid.
			anchor.Append(simplePosition);
			anchor.Append(horizontalPosition);
			anchor.Append(verticalPosition);
			anchor.Append(extent);
			anchor.Append(effectExtent);
			anchor.Append(wrapNone);
			anchor.Append(docProperties3);
			anchor.Append(nonVisualGraphicFrame);
			anchor.Append(graphic);

			drawing.Append(anchor);

			alternateContentChoice.Append(drawing);

			alternateContent.Append(alternateContentChoice);

			run.Append(runProperties1);
			run.Append(alternateContent);

            // Checks that each element was attached to its intended parent.
            System.Diagnostics.Debug.Assert(drawing.Parent == alternateContentChoice);
            System.Diagnostics.Debug.Assert(alternateContentChoice.Parent == alternateContent);
            System.Diagnostics.Debug.Assert(alternateContent.Parent == run);
			return run;
		}

	}
}
