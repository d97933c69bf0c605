// Stand-in for DevExpress.Spreadsheet: the workbook model the app reads (sheets, worksheets, cells, ranges).
// There is no spreadsheet engine: a workbook knows its sheets by name (read from .xlsx/.xlsm files with the served
// DocumentFormat.OpenXml), cells have addresses but no computed values, and rows/columns have a default size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat
    {
        Undefined,
        OpenXml,
        Xlsm,
        Xltx,
        Xls,
        Csv,
    }

    public enum DocumentCapability
    {
        Default,
        Disabled,
        Enabled,
        Hidden,
    }

    public struct CellAddress
    {
        public CellAddress(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public int RowIndex { get; }
        public int ColumnIndex { get; }

        /// <summary>Parses an A1-style reference ("B3" is row 2, column 1, both zero-based); null when it is not one.</summary>
        public static CellAddress? TryParse(string reference)
        {
            if (string.IsNullOrWhiteSpace(reference))
            {
                return null;
            }

            var text = reference.Trim().Replace("$", string.Empty).ToUpperInvariant();
            var i = 0;
            var column = 0;
            while (i < text.Length && text[i] >= 'A' && text[i] <= 'Z')
            {
                column = column * 26 + (text[i] - 'A' + 1);
                i++;
            }

            if (i == 0 || i == text.Length || !int.TryParse(text.Substring(i), out var row) || row < 1)
            {
                return null;
            }

            return new CellAddress(row - 1, column - 1);
        }
    }

    public class CellRange
    {
        public CellRange(Worksheet worksheet, int topRowIndex, int leftColumnIndex, int bottomRowIndex, int rightColumnIndex)
        {
            Worksheet = worksheet;
            TopRowIndex = topRowIndex;
            LeftColumnIndex = leftColumnIndex;
            BottomRowIndex = bottomRowIndex;
            RightColumnIndex = rightColumnIndex;
        }

        public Worksheet Worksheet { get; }
        public int TopRowIndex { get; }
        public int LeftColumnIndex { get; }
        public int BottomRowIndex { get; }
        public int RightColumnIndex { get; }
        /// <summary>A cell of the range, by row and column offset from its top-left cell.</summary>
        public Cell this[int rowOffset, int columnOffset] => new Cell(Worksheet, TopRowIndex + rowOffset, LeftColumnIndex + columnOffset);

        public int RowCount => BottomRowIndex - TopRowIndex + 1;
        public int ColumnCount => RightColumnIndex - LeftColumnIndex + 1;
    }

    public class Cell : CellRange
    {
        public Cell(Worksheet worksheet, int rowIndex, int columnIndex)
            : base(worksheet, rowIndex, columnIndex, rowIndex, columnIndex)
        {
        }

        public int RowIndex => TopRowIndex;
        public int ColumnIndex => LeftColumnIndex;
    }

    public abstract class Sheet
    {
        protected Sheet(IWorkbook workbook, string name, int index)
        {
            Workbook = workbook;
            Name = name;
            Index = index;
        }

        public IWorkbook Workbook { get; }
        public string Name { get; set; }
        public int Index { get; }
        public bool Visible { get; set; } = true;
        public SheetView ActiveView { get; } = new SheetView();
    }

    /// <summary>How a sheet is viewed: its zoom in percent.</summary>
    public class SheetView
    {
        public int Zoom { get; set; } = 100;
    }

    /// <summary>A row or column: its index and size in document units.</summary>
    public class RowColumnItem
    {
        internal RowColumnItem(int index, double size)
        {
            Index = index;
            Size = size;
        }

        public int Index { get; }
        public double Size { get; set; }
        public double Height { get => Size; set => Size = value; }
        public double Width { get => Size; set => Size = value; }
        public bool Visible { get; set; } = true;
    }

    /// <summary>Rows or columns of a worksheet, made on first use with the default size.</summary>
    public class RowColumnCollection
    {
        private readonly Dictionary<int, RowColumnItem> items = new Dictionary<int, RowColumnItem>();
        private readonly double defaultSize;

        internal RowColumnCollection(double defaultSize)
        {
            this.defaultSize = defaultSize;
        }

        public RowColumnItem this[int index]
        {
            get
            {
                if (!items.TryGetValue(index, out var item))
                {
                    item = new RowColumnItem(index, defaultSize);
                    items[index] = item;
                }

                return item;
            }
        }
    }

    public class CellCollection
    {
        private readonly Worksheet worksheet;

        internal CellCollection(Worksheet worksheet)
        {
            this.worksheet = worksheet;
        }

        public Cell this[int rowIndex, int columnIndex] => new Cell(worksheet, rowIndex, columnIndex);
    }

    public class Worksheet : Sheet
    {
        /// <summary>Default row height and column width in points.</summary>
        internal const double DefaultRowHeight = 15;
        internal const double DefaultColumnWidth = 48;

        public Worksheet(IWorkbook workbook, string name, int index)
            : base(workbook, name, index)
        {
            Rows = new RowColumnCollection(DefaultRowHeight);
            Columns = new RowColumnCollection(DefaultColumnWidth);
            Cells = new CellCollection(this);
        }

        public RowColumnCollection Rows { get; }
        public RowColumnCollection Columns { get; }
        public CellCollection Cells { get; }

        /// <summary>Top-left visible cell of the sheet's view.</summary>
        public int ScrolledRowIndex { get; private set; }
        public int ScrolledColumnIndex { get; private set; }

        /// <summary>Raised when the sheet's view scrolls (the control showing it follows).</summary>
        internal event Action<Worksheet> Scrolled;

        public void ScrollTo(int rowIndex, int columnIndex)
        {
            ScrolledRowIndex = Math.Max(0, rowIndex);
            ScrolledColumnIndex = Math.Max(0, columnIndex);
            Scrolled?.Invoke(this);
        }

        public void ScrollToRow(int rowIndex) => ScrollTo(rowIndex, ScrolledColumnIndex);

        public void ScrollToColumn(int columnIndex) => ScrollTo(ScrolledRowIndex, columnIndex);

        /// <summary>
        /// The body is empty because this model keeps no frozen panes, whereas in DevExpress this
        /// removes them.
        /// </summary>
        public void UnfreezePanes()
        {
        }
    }

    public class SheetCollection : IEnumerable<Sheet>
    {
        internal readonly List<Sheet> Items = new List<Sheet>();

        public int Count => Items.Count;
        public Sheet this[int index] => Items[index];
        public Sheet this[string name] => Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<Sheet> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly SheetCollection sheets;

        internal WorksheetCollection(SheetCollection sheets)
        {
            this.sheets = sheets;
        }

        public int Count => sheets.OfType<Worksheet>().Count();
        public Worksheet this[int index] => sheets.OfType<Worksheet>().ElementAt(index);
        public Worksheet this[string name] => sheets[name] as Worksheet;

        public IEnumerator<Worksheet> GetEnumerator() => sheets.OfType<Worksheet>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IWorkbook
    {
        SheetCollection Sheets { get; }
        WorksheetCollection Worksheets { get; }
        DevExpress.Office.History.DocumentHistory History { get; }
        bool LoadDocument(byte[] contents);
    }

    public class Workbook : IWorkbook, IDisposable
    {
        public Workbook()
        {
            Sheets = new SheetCollection();
            Worksheets = new WorksheetCollection(Sheets);
        }

        public SheetCollection Sheets { get; }
        public WorksheetCollection Worksheets { get; }
        public DevExpress.Office.History.DocumentHistory History { get; } = new DevExpress.Office.History.DocumentHistory();
        public string FileName { get; private set; }
        public DocumentFormat Format { get; private set; }

        /// <summary>Reads the sheet list of an Open XML workbook; other formats cannot be read here.</summary>
        public bool LoadDocument(string fileName)
        {
            // Earlier sheets are dropped first, so the sheet list stays empty on failure; unlike
            // DevExpress, which also reads .xls and .csv, any extension other than .xlsx, .xlsm
            // and .xltx gives false here.
            Sheets.Items.Clear();
            var format = FormatFromExtension(System.IO.Path.GetExtension(fileName));
            if (format != DocumentFormat.OpenXml && format != DocumentFormat.Xlsm && format != DocumentFormat.Xltx)
            {
                return false;
            }

            if (!ReadSheets(() => global::DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(fileName, false)))
            {
                return false;
            }

            FileName = fileName;
            Format = format;
            return true;
        }

        /// <summary>Reads the sheet list of an Open XML workbook given as its bytes.</summary>
        public bool LoadDocument(byte[] contents)
        {
            Sheets.Items.Clear();
            // Only Open XML package bytes are read here; Format becomes OpenXml even for a
            // macro-enabled or template package, and FileName is left as it was.
            if (contents == null || !ReadSheets(() => global::DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(new System.IO.MemoryStream(contents), false)))
            {
                return false;
            }

            Format = DocumentFormat.OpenXml;
            return true;
        }

        /// <summary>Adds the sheets of the workbook <paramref name="open"/> opens; false when it cannot be read.</summary>
        private bool ReadSheets(Func<global::DocumentFormat.OpenXml.Packaging.SpreadsheetDocument> open)
        {
            try
            {
                using (var doc = open())
                {
                    var sheets = doc.WorkbookPart?.Workbook?.Sheets;
                    if (sheets == null)
                    {
                        return false;
                    }

                    foreach (var sheet in sheets.Elements<global::DocumentFormat.OpenXml.Spreadsheet.Sheet>())
                    {
                        // Every entry of the workbook's sheet list becomes a Worksheet with
                        // Visible true, chart sheets and hidden sheets included, whereas
                        // DevExpress keeps chart sheets apart and reads each sheet's visibility.
                        Sheets.Items.Add(new Worksheet(this, sheet.Name?.Value, Sheets.Items.Count));
                    }
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is global::DocumentFormat.OpenXml.Packaging.OpenXmlPackageException || ex is System.IO.InvalidDataException)
            {
                return false;
            }

            return true;
        }

        /// <summary>Writes the loaded file out again; with no engine it can only keep the format it was read in.</summary>
        public void SaveDocument(string fileName, DocumentFormat format)
        {
            if (FileName == null)
            {
                throw new InvalidOperationException("No document is loaded.");
            }

            if (format != Format)
            {
                throw new NotSupportedException("Converting " + Format + " to " + format + " is not available.");
            }

            // The loaded file is copied byte for byte, so nothing changed through this model, such
            // as sheet names, Visible or Zoom, reaches the saved file, unlike a DevExpress save.
            System.IO.File.Copy(FileName, fileName, true);
        }

        internal static DocumentFormat FormatFromExtension(string extension)
        {
            switch ((extension ?? string.Empty).ToLowerInvariant())
            {
                case ".xlsx": return DocumentFormat.OpenXml;
                case ".xlsm": return DocumentFormat.Xlsm;
                case ".xltx": return DocumentFormat.Xltx;
                case ".xls": return DocumentFormat.Xls;
                case ".csv": return DocumentFormat.Csv;
                default: return DocumentFormat.Undefined;
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace DevExpress.Office
{
    public enum DocumentUnit
    {
        Document,
        Inch,
        Millimeter,
        Centimeter,
        Point,
    }
}

// The app imports these namespaces without using a type from them; the markers only let them exist.
namespace DevExpress.Office.History
{
    /// <summary>Undo history of a document; there are no edits to record here, only whether it is on.</summary>
    public class DocumentHistory
    {
        public bool IsEnabled { get; set; } = true;
    }
}

namespace DevExpress.Utils
{
    internal static class NamespaceMarker
    {
    }
}

namespace DevExpress.Mvvm
{
    internal static class NamespaceMarker
    {
    }
}

namespace DevExpress.Mvvm.Native
{
    internal static class NamespaceMarker
    {
    }
}

namespace DevExpress.Xpf.Spreadsheet.Menu
{
    internal static class NamespaceMarker
    {
    }
}
