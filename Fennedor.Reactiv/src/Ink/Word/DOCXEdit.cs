/*
 * Writes pen strokes into a Word document, one stroke collection per page. SaveDocument makes a
 * local working copy of the source, runs AddInkToWordFile on it, then moves the result to the
 * destination while impersonating the active user. For network users, the source is first copied
 * through an impersonated step. AddInkToWordFile calls BookmarkPages, which drives a hidden Word
 * instance through COM. For each inked page it finds an anchor range, bookmarks it, records its
 * position with GetWordPageInfo and saves; DocxInk.AddInk then places the ink from those
 * measurements. FindAnchorPoint and its helpers move the anchor past content that should not hold
 * it, such as repeating table header rows, frames and some content controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Resources;
using Fennedor.Services;

namespace Fennedor.Reactiv.Ink.Word
{
    using File = Fennedor.Helpers.IO.File;
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// Office handler whose output is always a .docx or .docm file with the ink merged into it.
    /// </summary>
    public class DOCXEdit : OfficeBase
    {
        /// <summary>
        /// Returns success with no warning and writes nothing.
        /// </summary>
        public override Task<(bool, string)> SaveNative(string cacheTempPath, string name)
        {
            return Task.FromResult((true, (string)null));
        }
        /// <summary>
        /// Returns (complete, warning message). The source must have an extension and the
        /// destination must end in .docx or .docm; otherwise an ArgumentException is thrown before
        /// any file is touched.
        /// </summary>
        public override async Task<(bool, string)> SaveDocument(string filePath, string dest, List<StrokeCollection> strokes, Size canvasSize)
        {
            var sourceExtension = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(sourceExtension))
            {
                throw new ArgumentException("Invalid extension", nameof(filePath));
            }
            var destExtension = Path.GetExtension(dest);
            if (destExtension != ".docx" && destExtension != ".docm")
            {
                throw new ArgumentException("Invalid extension", nameof(dest));
            }
            // Example: for dest "Report.docm" and a ".docx" source, the source copy becomes
            // "Report.docx" in the temp project folder and, because the extensions differ, the
            // output is "Report.docm" there. When the extensions match, both temp paths are the
            // same, so BookmarkPages saves in place.
            var tempDestFileName = Path.ChangeExtension(Path.GetFileName(dest), sourceExtension);
            var tempLocalSouceFile = Path.Combine(AppInfo.Instance.TempProjectRootFolder, tempDestFileName);
            var tempLocalDestFile = sourceExtension == destExtension ? tempLocalSouceFile : Path.Combine(AppInfo.Instance.TempProjectRootFolder, Path.GetFileName(dest));
            string tempNetworkUserFile = null;
            // Network users get an extra impersonated copy to a random temp name, and later steps
            // read that local copy instead of the original path.
            if (AppInfo.Instance.ActiveUser is NetworkUser networkUser)
            {
                tempNetworkUserFile = Path.Combine(AppInfo.Instance.TempProjectRootFolder, Path.GetRandomFileName());
                await AppInfo.Instance.ActiveUser.Impersonate(async () =>
                {
                    await File.CopyAsync(filePath, tempNetworkUserFile, overwrite: true);
                }, true);
                filePath = tempNetworkUserFile;
            }

            // Overwrites any leftover working copy with the same name.
            await File.CopyAsync(filePath, tempLocalSouceFile, overwrite: true);
            // Runs synchronously, so Word automation happens on the calling thread.
            var result = AddInkToWordFile(tempLocalSouceFile, tempLocalDestFile, strokes, canvasSize);
            if (result.complete)
            {
                // A failed move turns the result into incomplete but keeps any page warning.
                await AppInfo.Instance.ActiveUser.Impersonate(async () =>
                {
                    result.complete = await File.MoveAsync(tempLocalDestFile, dest);
                });
            }
            else
            {
                await File.DeleteAsync(tempLocalDestFile);
            }
            // The temporary working copies are removed after each run.
            await File.DeleteAsync(tempLocalDestFile);
            await File.DeleteAsync(tempLocalSouceFile);
            if (!string.IsNullOrEmpty(tempNetworkUserFile))
            {
                await File.DeleteAsync(tempNetworkUserFile);
            }
            return result;
        }
        /// <summary>
        /// Reports complete only when BookmarkPages returned a list and DocxInk.AddInk did not
        /// throw. Any exception gives (false, null). Pages whose info is flagged as an error still
        /// count as complete but are listed in the warning.
        /// </summary>
        private static (bool complete, string warningMessage) AddInkToWordFile(string sourceFile, string destFile, List<StrokeCollection> strokes, Size canvasSize)
        {
            string warningMessage = null;
            bool result = false;
            try
            {
                var strokePageInfo = BookmarkPages(sourceFile, destFile, strokes);
                if (strokePageInfo != null)
                {
                    DocxInk.AddInk(destFile, strokePageInfo, canvasSize);
                    // Page numbers are list indexes plus one; pages without ink are null entries
                    // and are skipped. Example: entries [null, ok, error, error] give "Could not
                    // insert ink on page(s) : 3, 4.".
                    var errorPages = strokePageInfo.Select((x, index) => new { index, item = x }).Where(t => t.item?.WordPageInfo.IsError == true).Select(t => t.index + 1).ToList();
                    if (errorPages.Count > 0)
                    {
                        warningMessage = $"Could not insert ink on page(s) : {string.Join(", ", errorPages)}.";
                    }
                    result = true;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return (result, warningMessage);
        }
        /// <summary>
        /// Reads the anchor's position relative to the page, plus the page size and margins from
        /// the range's page setup, all in Word's point units. When the anchor is inside a table, it
        /// also reads the text-boundary position, and the border widths and padding of the first
        /// cell, and the row indent. This lets the ink placement account for the table offset.
        /// </summary>
        private static WordPageInfo GetWordPageInfo(Word.Range pg, int pageNumber)
        {
            var left = (float)pg[Word.WdInformation.wdHorizontalPositionRelativeToPage];
            var top = (float)pg[Word.WdInformation.wdVerticalPositionRelativeToPage];

            float pageWidth = pg.PageSetup.PageWidth;
            float pageHeight = pg.PageSetup.PageHeight;

            float pageLeftMargin = pg.PageSetup.LeftMargin;
            float pageTopMargin = pg.PageSetup.TopMargin;

            bool isInTable = pg[Word.WdInformation.wdWithInTable];
            WordTableInfo wordTableInfo = null;
            if (isInTable)
            {
                float tableLeftBoundary = (float)pg[Word.WdInformation.wdHorizontalPositionRelativeToTextBoundary];
                float tableTopBoundary = (float)pg[Word.WdInformation.wdVerticalPositionRelativeToTextBoundary];
                int x = (int)pg[Word.WdInformation.wdStartOfRangeRowNumber];
                int y = (int)pg[Word.WdInformation.wdStartOfRangeColumnNumber];

                Word.Cell cell = pg.Cells[1];
                float tableLeftBorderWidth = cell.Borders[Word.WdBorderType.wdBorderLeft].BorderWidth();
                float tableTopBorderWidth = cell.Borders[Word.WdBorderType.wdBorderTop].BorderWidth();
                float tableCellLeftPadding = cell.LeftPadding;
                float tableCellTopPadding = cell.TopPadding;
                float tableRowLeftIndent = pg.Rows.LeftIndent;

                wordTableInfo = new WordTableInfo
                {
                    LeftTextBoundary = tableLeftBoundary,
                    TopTextBoundary = tableTopBoundary,
                    CellLeftPadding = tableCellLeftPadding,
                    CellTopPadding = tableCellTopPadding,
                    CellLeftBorderWidth = tableLeftBorderWidth,
                    CellTopBorderWidth = tableTopBorderWidth,
                    RowLeftIndent = tableRowLeftIndent,
                };
            }
            return new WordPageInfo
            {
                PageNumber = pageNumber,
                PageWidth = pageWidth,
                PageHeight = pageHeight,
                Left = left,
                Top = top,
                IsInTable = isInTable,
                LeftMargin = pageLeftMargin,
                TopMargin = pageTopMargin,
                TableInfo = wordTableInfo,
            };
        }
        /// <summary>
        /// Returns one entry per stroke collection, in page order: null for a page with no ink, an
        /// error entry when no anchor is found, otherwise measured page info. Returns null if
        /// anything throws. The attributes let the AccessViolationException raised by a broken
        /// Office install reach the catch on .NET Framework, where it is shown to the user and
        /// logged.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        private static List<PositionedStrokeCollection> BookmarkPages(string sourceFile, string destFile, List<StrokeCollection> strokes)
        {
            Word.Application wordApp = null;
            Word.Document doc = null;
            var result = new List<PositionedStrokeCollection>();
            bool operSucc = false;
            try
            {
                wordApp = new Word.Application
                {
                    Visible = false
                };
                object missing = Missing.Value;
                object readOnly = false;
                object isVisible = true;
                object addToRecentFiles = false;

                object fileName = sourceFile;
                object openAndRepair = false;
                // Positional Open arguments: file name, confirm conversions, read-only, add to
                // recent files, then the twelfth is Visible and the thirteenth is OpenAndRepair.
                doc = wordApp.Documents.Open(ref fileName, ref missing, ref readOnly, ref addToRecentFiles, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref isVisible, ref openAndRepair, ref missing, ref missing, ref missing);

                // Incremented before the empty check, so page numbers stay aligned with list
                // indexes even for skipped pages.
                int pageNumber = 0;
                foreach (var x in strokes)
                {
                    pageNumber++;
                    if (x == null || x.Count == 0)
                    {
                        result.Add(null);
                        continue;
                    }
                    Word.Range pagesAnchorPoint = FindAnchorPoint(doc.GotoPage(pageNumber), pageNumber);
                    if (pagesAnchorPoint is null)
                    {
                        result.Add(new PositionedStrokeCollection(x, new ErrorResult(string.Empty)));
                        continue;
                    }
                    var bookMarks = doc.Bookmarks;
                    // Example: page 7 gets the bookmark "_ReactivApp0007".
                    string bookMarkKey = string.Format("_ReactivApp{0:D4}", pageNumber);
                    bookMarks.Add(bookMarkKey, pagesAnchorPoint);
                    WordPageInfo pageInfo = GetWordPageInfo(pagesAnchorPoint, pageNumber);
                    result.Add(new PositionedStrokeCollection(x, pageInfo));
                }

                // Matching paths only occur when SaveDocument's extensions match. Otherwise
                // SaveAs2 converts, using the macro-enabled format for .docm. The fifth argument
                // turns off adding the file to recent files.
                if (sourceFile == destFile)
                {
                    doc.Save();
                }
                else
                {
                    doc.SaveAs2(destFile, Path.GetExtension(destFile) == ".docm" ? Word.WdSaveFormat.wdFormatXMLDocumentMacroEnabled : Word.WdSaveFormat.wdFormatDocumentDefault, Type.Missing, Type.Missing, Microsoft.Office.Core.MsoTriState.msoFalse, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                operSucc = true;
            }
            catch (AccessViolationException e)
            {
                Locator.Current.GetService<IStandardMessageBoxService>()
                    .ShowMessageBox(NonTranslatedStrings.OfficeCorrupted, StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                Splat.LogHost.Default.Error(e, e.Message, nameof(BookmarkPages));
                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Runs on success and failure so the hidden Word process does not outlive the
                // call. The document is closed without saving because any save already happened
                // above. The casts to the underscore interfaces select the Close and Quit methods
                // rather than the events of the same name, and FinalReleaseComObject drops the
                // interop references.
                if (wordApp != null)
                {
                    if (doc != null)
                    {
                        ((Word._Document)doc).Close(SaveChanges: Word.WdSaveOptions.wdDoNotSaveChanges, OriginalFormat: Type.Missing, RouteDocument: Type.Missing);
                        Marshal.FinalReleaseComObject(doc);
                        doc = null;
                    }
                    ((Word._Application)wordApp).Quit(SaveChanges: Type.Missing, OriginalFormat: Type.Missing, RouteDocument: Type.Missing);
                    Marshal.FinalReleaseComObject(wordApp);
                    wordApp = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Calls are compiled in only when the __EXTRA_DEBUG__ symbol is defined; the values are
        /// read for inspection in a debugger.
        /// </summary>
        [Conditional("__EXTRA_DEBUG__")]
        private static void LogDocumentInfoToDebug(Word.Document doc)
        {
            doc.ComputeStatistics(Word.WdStatistic.wdStatisticPages);
            float zoom = doc.ActiveWindow.View.Zoom;
            var viewType = doc.ActiveWindow.View.Type;
            doc.ContentControls.LogToDebug();
        }

        /// <summary>
        /// Walks a copy of the page-start range forward until a pass moves nothing. A non-collapsed
        /// range or a frame moves to the next paragraph. A collapsed range in a repeating header
        /// row moves to the next row, or to just after the table when no row follows. A content
        /// control that cannot anchor ink is skipped; if that control is the very first thing on
        /// the page and could become a run-level control, the original range is kept as a fallback.
        /// An anchor that moved off the page's content yields that fallback, which is null
        /// otherwise.
        /// </summary>
        private static Word.Range FindAnchorPoint(Word.Range range, int pageNumber)
        {
            Word.Range result = null;
            var anchor = range.Duplicate;
            int totalMovedUnits = 0;
            int movedUnits;
            do
            {
                movedUnits = 0;
                if (anchor.Start != anchor.End)
                {
                    movedUnits = anchor.MoveToNextParagraph();
                }
                else if (IsRepeatingHeaderRow(anchor))
                {
                    movedUnits = anchor.MoveToNextRow();
                    if (movedUnits == 0)
                    {
                        var headerRange = anchor.Tables[1].Range;
                        headerRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                        // Choose the cursor after the header table when PAGE CONTENT is empty
                        anchor = headerRange;
                        // Forces another pass, so the position after the header table is checked
                        // by the same rules.
                        movedUnits = 1;
                    }
                }
                else if (anchor.Frames.Count > 0)
                {
                    movedUnits = anchor.MoveToNextParagraph();
                }
                else
                {
                    var cc = anchor.GetControlAtInsertionPoint();
                    if (cc != null && !cc.CanAnchorInk())
                    {
                        if (totalMovedUnits == 0 && CanConvertToSdtRun(cc))
                        {
                            result = range;
                        }
                        movedUnits = anchor.MoveToNextParagraph();
                    }
                }

                totalMovedUnits += movedUnits;
            } while (movedUnits > 0);

            if (totalMovedUnits > 0 && IsBeyondPageContent(anchor, pageNumber))
            {
                return result;
            }
            return anchor;
        }
        /// <summary>
        /// True when the anchor ends on another page. On the same page, it is true only when the
        /// anchor sits at the final usable position and the last paragraph has content. Example:
        /// with Content.End 120, an anchor ending at 119 after a non-empty paragraph counts as
        /// beyond.
        /// </summary>
        private static bool IsBeyondPageContent(Word.Range anchor, int pageNumber)
        {
            if (anchor.GetEndPageNumber() != pageNumber)
            {
                return true;
            }
            // Try to avoid inserting content after doc.Content.End, which should only be used internally.
            // End = CharacterCount - 1
            return anchor.End == anchor.Document.Content.End - 1 && !anchor.Paragraphs.Last.IsEmpty();
        }
        /// <summary>
        /// Only paragraph-level controls qualify. Single-line plain text, picture, combo box,
        /// drop-down, date and check box controls return true; multi-line text, rich text and every
        /// other type return false.
        /// </summary>
        private static bool CanConvertToSdtRun(Word.ContentControl cc)
        {
            if (cc.Level != Word.WdContentControlLevel.wdContentControlLevelParagraph)
            {
                return false;
            }
            switch (cc.Type)
            {
                case Word.WdContentControlType.wdContentControlText:
                    return !cc.MultiLine;
                case Word.WdContentControlType.wdContentControlPicture:
                case Word.WdContentControlType.wdContentControlComboBox:
                case Word.WdContentControlType.wdContentControlDropdownList:
                case Word.WdContentControlType.wdContentControlDate:
                case Word.WdContentControlType.wdContentControlCheckBox:
                // Not wdContentControlRichText
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// True only for a range inside a table that starts in row 1. An explicit repeating-row
        /// count decides when available; when the count is unknown, a table spanning several pages
        /// is treated as having a header row.
        /// </summary>
        private static bool IsRepeatingHeaderRow(Word.Range range)
        {
            if (!range.IsWithinTable())
            {
                return false;
            }
            if (range[Word.WdInformation.wdStartOfRangeRowNumber] != 1)
            {
                return false;
            }
            var table = range.Tables[1];
            int? repeatingRows = table.RepeatingHeaderRows();
            if (repeatingRows.HasValue)
            {
                return repeatingRows > 0;
            }
            if (table.IsMultiPage())
            {                
                return true;
            }
            return false;
        }
    }
}
