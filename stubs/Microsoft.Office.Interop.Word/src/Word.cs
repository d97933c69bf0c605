// Stand-in for Microsoft.Office.Interop.Word: the Word automation interfaces and enums the app's code uses (members
// as its callers use them). Word is not installed here: "new Application()" asks COM for Word's registered class,
// which fails (on a machine without Office, class not registered), so no document object is ever handed out.
// Interface IDs are this stand-in's own.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Enums carry only some of the members of Word's enums, just the constants the callers pass.
    /// The interfaces lay out the object model from Application through Documents and Document down
    /// to Range and its tables, rows, cells, borders, paragraphs and content controls.
    /// Application's CoClass attribute ties it to ApplicationClass, so constructing an Application
    /// goes to COM for that class. Every other object can only be reached through members of an
    /// Application obtained that way.
    /// </summary>
    public enum WdAlertLevel { wdAlertsNone = 0, wdAlertsMessageBox = -2, wdAlertsAll = -1 }
    public enum WdSaveOptions { wdDoNotSaveChanges = 0, wdPromptToSaveChanges = -2, wdSaveChanges = -1 }
    public enum WdOpenFormat { wdOpenFormatAuto = 0, wdOpenFormatText = 4 }
    public enum WdSaveFormat { wdFormatXMLDocumentMacroEnabled = 13, wdFormatDocumentDefault = 16, wdFormatPDF = 17 }
    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }
    public enum WdStatistic { wdStatisticWords = 0, wdStatisticPages = 2 }
    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }
    public enum WdContentControlLevel { wdContentControlLevelInline = 0, wdContentControlLevelParagraph = 1, wdContentControlLevelRow = 2, wdContentControlLevelCell = 3 }

    public enum WdContentControlType
    {
        wdContentControlRichText = 0,
        wdContentControlText = 1,
        wdContentControlPicture = 2,
        wdContentControlComboBox = 3,
        wdContentControlDropdownList = 4,
        wdContentControlBuildingBlockGallery = 5,
        wdContentControlDate = 6,
        wdContentControlGroup = 7,
        wdContentControlCheckBox = 8,
    }

    public enum WdUnits { wdCharacter = 1, wdParagraph = 4, wdRow = 10 }
    public enum WdGoToItem { wdGoToPage = 1 }
    public enum WdGoToDirection { wdGoToAbsolute = 1 }

    public enum WdBorderType { wdBorderTop = -1, wdBorderLeft = -2, wdBorderBottom = -3, wdBorderRight = -4 }

    public enum WdInformation
    {
        wdActiveEndPageNumber = 3,
        wdHorizontalPositionRelativeToPage = 5,
        wdVerticalPositionRelativeToPage = 6,
        wdHorizontalPositionRelativeToTextBoundary = 7,
        wdVerticalPositionRelativeToTextBoundary = 8,
        wdWithInTable = 12,
        wdStartOfRangeRowNumber = 13,
        wdStartOfRangeColumnNumber = 16,
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000001"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Application
    {
        bool Visible { get; set; }
        WdAlertLevel DisplayAlerts { get; set; }
        MsoAutomationSecurity AutomationSecurity { get; set; }
        Documents Documents { get; }
        Options Options { get; }
        void Quit([Optional] ref object SaveChanges, [Optional] ref object OriginalFormat, [Optional] ref object RouteDocument);
    }

    /// <summary>Word's application object; creating one asks COM for Word's registered class.</summary>
    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000002"), CoClass(typeof(ApplicationClass))]
    public interface Application : _Application
    {
    }

    /// <summary>Word's registered application class (the CLSID the app itself uses for Word).</summary>
    [ComImport, Guid("000209FF-0000-0000-C000-000000000046")]
    public class ApplicationClass
    {
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000003"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Options
    {
        bool WarnBeforeSavingPrintingSendingMarkup { get; set; }
        bool DoNotPromptForConvert { get; set; }
        bool AlertIfNotDefault { get; set; }
        bool ConfirmConversions { get; set; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000004"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Documents : IEnumerable
    {
        int Count { get; }

        Document Open(ref object FileName, [Optional] ref object ConfirmConversions, [Optional] ref object ReadOnly,
            [Optional] ref object AddToRecentFiles, [Optional] ref object PasswordDocument, [Optional] ref object PasswordTemplate,
            [Optional] ref object Revert, [Optional] ref object WritePasswordDocument, [Optional] ref object WritePasswordTemplate,
            [Optional] ref object Format, [Optional] ref object Encoding, [Optional] ref object Visible, [Optional] ref object OpenAndRepair,
            [Optional] ref object DocumentDirection, [Optional] ref object NoEncodingDialog, [Optional] ref object XMLTransform);

        void CheckOut(string FileName);
        bool CanCheckOut(string FileName);
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000005"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Document
    {
        Range Content { get; }
        Bookmarks Bookmarks { get; }
        ContentControls ContentControls { get; }
        Window ActiveWindow { get; }
        void Close([Optional] ref object SaveChanges, [Optional] ref object OriginalFormat, [Optional] ref object RouteDocument);
        void Save();

        void SaveAs2([Optional] ref object FileName, [Optional] ref object FileFormat, [Optional] ref object LockComments,
            [Optional] ref object Password, [Optional] ref object AddToRecentFiles, [Optional] ref object WritePassword,
            [Optional] ref object ReadOnlyRecommended, [Optional] ref object EmbedTrueTypeFonts, [Optional] ref object SaveNativePictureFormat,
            [Optional] ref object SaveFormsData, [Optional] ref object SaveAsAOCELetter, [Optional] ref object Encoding,
            [Optional] ref object InsertLineBreaks, [Optional] ref object AllowSubstitutions, [Optional] ref object LineEnding,
            [Optional] ref object AddBiDiMarks, [Optional] ref object CompatibilityMode);

        bool CanCheckin();
        /// <summary>
        /// Word's ExportAsFixedFormat also takes optional parameters after the format, such as
        /// open-after-export, optimization, page range, document properties and bookmarks. This one
        /// takes only the output file name and format.
        /// </summary>
        void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat);
        void CheckIn([Optional, DefaultParameterValue(true)] bool SaveChanges, [Optional] ref object Comments, [Optional, DefaultParameterValue(false)] bool MakePublic);
        int ComputeStatistics(WdStatistic Statistic, [Optional] ref object IncludeFootnotesAndEndnotes);
        Range GoTo([Optional] ref object What, [Optional] ref object Which, [Optional] ref object Count, [Optional] ref object Name);
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000006"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Document : _Document
    {
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000007"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Window
    {
        View View { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000008"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface View
    {
        /// <summary>The view's zoom in percent.</summary>
        float Zoom { get; set; }
        /// <summary>
        /// Word types this property as the WdViewType enum, while here it is a plain int.
        /// </summary>
        int Type { get; set; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E00000A"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Bookmarks : IEnumerable
    {
        int Count { get; }
        Bookmark Add(string Name, [Optional] ref object Range);
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E00000B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Bookmark
    {
        string Name { get; }
        Range Range { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E00000C"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Range
    {
        [IndexerName("Information")]
        dynamic this[WdInformation Type] { get; }

        int Start { get; set; }
        int End { get; set; }
        Range Duplicate { get; }
        Document Document { get; }
        PageSetup PageSetup { get; }
        Cells Cells { get; }
        Rows Rows { get; }
        Tables Tables { get; }
        Frames Frames { get; }
        Paragraphs Paragraphs { get; }
        ContentControls ContentControls { get; }
        ContentControl ParentContentControl { get; }
        string Text { get; set; }
        void Collapse([Optional] ref object Direction);
        int Move([Optional] ref object Unit, [Optional] ref object Count);
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E00000D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface PageSetup
    {
        float PageWidth { get; set; }
        float PageHeight { get; set; }
        float LeftMargin { get; set; }
        float TopMargin { get; set; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E00000E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Cells : IEnumerable
    {
        int Count { get; }
        Cell this[int Index] { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E00000F"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Cell
    {
        Borders Borders { get; }
        float LeftPadding { get; set; }
        float TopPadding { get; set; }
        Range Range { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000010"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Borders : IEnumerable
    {
        Border this[WdBorderType Index] { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000011"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Border
    {
        /// <summary>
        /// Word types LineWidth as the WdLineWidth enum, while here it is a plain int.
        /// </summary>
        int LineWidth { get; set; }
        bool Visible { get; set; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000012"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Rows : IEnumerable
    {
        int Count { get; }
        float LeftIndent { get; set; }
        Row this[int Index] { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E00001A"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Row
    {
        /// <summary>-1 when the row repeats as a heading on each page, 0 when not.</summary>
        int HeadingFormat { get; set; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000013"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Tables : IEnumerable
    {
        int Count { get; }
        Table this[int Index] { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000014"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Table
    {
        Range Range { get; }
        Rows Rows { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000015"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Frames : IEnumerable
    {
        int Count { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000016"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Paragraphs : IEnumerable
    {
        int Count { get; }
        Paragraph First { get; }
        Paragraph Last { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000017"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Paragraph
    {
        Range Range { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000018"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ContentControls : IEnumerable
    {
        int Count { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000019"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ContentControl
    {
        WdContentControlLevel Level { get; }
        WdContentControlType Type { get; set; }
        bool MultiLine { get; set; }
        Range Range { get; }
    }
}
