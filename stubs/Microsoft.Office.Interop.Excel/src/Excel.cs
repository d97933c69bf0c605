// Stand-in for Microsoft.Office.Interop.Excel: the Excel automation interfaces and enums the app's code uses
// (members as its callers use them). Excel is not installed here: an Application object can only come from COM
// activation of Excel's registered class, which fails, so no workbook object is ever handed out. Interface IDs are
// this stand-in's own.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAction { xlDoNotSaveChanges = 2, xlSaveChanges = 1 }
    public enum XlFixedFormatType { xlTypePDF = 0, xlTypeXPS = 1 }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000101"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Application
    {
        bool DisplayAlerts { get; set; }
        Workbooks Workbooks { get; }
        void Quit();
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000102"), CoClass(typeof(ApplicationClass))]
    public interface Application : _Application
    {
    }

    /// <summary>Excel's registered application class (the CLSID the app itself uses for Excel).</summary>
    [ComImport, Guid("00024500-0000-0000-C000-000000000046")]
    public class ApplicationClass
    {
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000103"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Workbooks : IEnumerable
    {
        int Count { get; }

        Workbook Open(string Filename, [Optional] object UpdateLinks, [Optional] object ReadOnly, [Optional] object Format,
            [Optional] object Password, [Optional] object WriteResPassword, [Optional] object IgnoreReadOnlyRecommended,
            [Optional] object Origin, [Optional] object Delimiter, [Optional] object Editable, [Optional] object Notify,
            [Optional] object Converter, [Optional] object AddToMru, [Optional] object Local, [Optional] object CorruptLoad);

        bool CanCheckOut(string Filename);
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000104"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Workbook
    {
        Sheets Sheets { get; }
        void Save();
        bool CanCheckIn();
        void Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook);
        void ExportAsFixedFormat(XlFixedFormatType Type, [Optional] object Filename);
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000105"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Workbook : _Workbook
    {
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000106"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Sheets : IEnumerable
    {
        int Count { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000107"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Worksheet
    {
        string Name { get; set; }
        Range UsedRange { get; }
        Range Cells { get; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000108"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Worksheet : _Worksheet
    {
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000109"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Chart
    {
        string Name { get; set; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E00010A"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Chart : _Chart
    {
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E00010B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Range : IEnumerable
    {
        /// <summary>A cell of the range by 1-based row and column; assigning sets the cell's value.</summary>
        object this[object RowIndex, [Optional] object ColumnIndex] { get; set; }

        int Count { get; }
        Range Rows { get; }
        Range Columns { get; }
    }
}
