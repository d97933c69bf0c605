// Stand-in for DevExpress.Xpf.Spreadsheet: the SpreadsheetControl (XAML http://schemas.devexpress.com/winfx/2008/xaml/spreadsheet)
// and the view events and options the app uses. It draws no grid (no spreadsheet engine): it holds the loaded
// workbook, the active sheet, the zoom and the visible range, and raises its events when those change.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DevExpress.Office;
using DevExpress.Spreadsheet;
using DevExpress.XtraSpreadsheet;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/spreadsheet", "DevExpress.Xpf.Spreadsheet")]

namespace DevExpress.Xpf.Spreadsheet
{
    public enum CommandBarStyle
    {
        Empty,
        Bars,
        Ribbon,
    }

    public enum SpreadsheetElementVisibility
    {
        Default,
        Visible,
        Hidden,
    }

    public class WorksheetBehaviorOptions
    {
        public DocumentCapability Delete { get; set; }
        public DocumentCapability Insert { get; set; }
        public DocumentCapability Unhide { get; set; }
    }

    public class SelectionBehaviorOptions
    {
        public bool HideSelection { get; set; }
    }

    public class SpreadsheetBehaviorOptions
    {
        public WorksheetBehaviorOptions Worksheet { get; } = new WorksheetBehaviorOptions();
        public SelectionBehaviorOptions Selection { get; } = new SelectionBehaviorOptions();
        public DocumentCapability Zoom { get; set; }
        public DocumentCapability Print { get; set; }
    }

    public class SpreadsheetControlOptions
    {
        public SpreadsheetBehaviorOptions Behavior { get; } = new SpreadsheetBehaviorOptions();
    }

    public class SpreadsheetControl : Control
    {
        private readonly Workbook workbook = new Workbook();
        private int activeSheetIndex;
        private int activeViewZoom = 100;

        public event EventHandler DocumentLoaded;
        public event ActiveSheetChangedEventHandler ActiveSheetChanged;
        public event EventHandler ZoomChanged;
        public event ScrollPositionChangedEventHandler ScrollPositionChanged;
        public event VisibleRangeChangedEventHandler VisibleRangeChanged;
        /// <summary>
        /// Declared but never raised in this stub, which draws no cells to click; DevExpress raises
        /// it when a hyperlink in a cell is clicked.
        /// </summary>
        public event HyperlinkClickEventHandler HyperlinkClick;

        public IWorkbook Document => workbook;

        public int SheetCount => workbook.Sheets.Count;

        /// <summary>The control's scroll bars (plain WPF scroll bars; they scroll nothing, there is no grid).</summary>
        public System.Windows.Controls.Primitives.ScrollBar VerticalScrollBar { get; } =
            new System.Windows.Controls.Primitives.ScrollBar { Orientation = Orientation.Vertical };

        public System.Windows.Controls.Primitives.ScrollBar HorizontalScrollBar { get; } =
            new System.Windows.Controls.Primitives.ScrollBar { Orientation = Orientation.Horizontal };

        /// <summary>Screen resolution the control lays out for, in dots per inch.</summary>
        public float DpiX => (float)(96.0 * (PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0));
        public float DpiY => (float)(96.0 * (PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M22 ?? 1.0));

        private int updateLevel;

        public void BeginUpdate()
        {
            updateLevel++;
        }

        public void EndUpdate()
        {
            if (updateLevel > 0 && --updateLevel == 0)
            {
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Nothing in this stub reads the behavior capabilities in Options, so for example setting
        /// Zoom to disabled still lets ActiveViewZoom change; DevExpress uses them to allow or
        /// forbid the matching commands.
        /// </summary>
        public SpreadsheetControlOptions Options { get; } = new SpreadsheetControlOptions();

        /// <summary>
        /// Unit, CommandBarStyle, the scroll bar visibilities, ReadOnly and the Show flags are only
        /// stored here and change nothing, while DevExpress shows or hides those elements and
        /// blocks editing when ReadOnly is set.
        /// </summary>
        public DocumentUnit Unit { get; set; } = DocumentUnit.Document;
        public CommandBarStyle CommandBarStyle { get; set; }
        public SpreadsheetElementVisibility HorizontalScrollbarVisibility { get; set; }
        public SpreadsheetElementVisibility VerticalScrollbarVisibility { get; set; }
        public bool ReadOnly { get; set; }
        public bool ShowFormulaBar { get; set; } = true;
        public bool ShowStatusBar { get; set; } = true;
        public bool ShowTabSelector { get; set; } = true;

        /// <summary>The active sheet; an index outside the workbook is refused. A dependency property, so the view binds it.</summary>
        public static readonly DependencyProperty ActiveSheetIndexProperty = DependencyProperty.Register(nameof(ActiveSheetIndex), typeof(int), typeof(SpreadsheetControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((SpreadsheetControl)d).OnActiveSheetIndexChanged((int)e.NewValue),
                (d, v) => ((SpreadsheetControl)d).CoerceSheetIndex((int)v)));

        public int ActiveSheetIndex
        {
            get => (int)GetValue(ActiveSheetIndexProperty);
            set => SetValue(ActiveSheetIndexProperty, value);
        }

        private object CoerceSheetIndex(int value) => value < 0 || value >= workbook.Sheets.Count ? activeSheetIndex : value;

        private void OnActiveSheetIndexChanged(int value)
        {
            if (value == activeSheetIndex)
            {
                return;
            }

            var old = ActiveWorksheet?.Name;
            activeSheetIndex = value;
            ActiveSheetChanged?.Invoke(this, new ActiveSheetChangedEventArgs(old, ActiveWorksheet?.Name));
            RaiseVisibleRangeChanged();
        }

        public Worksheet ActiveWorksheet => activeSheetIndex < workbook.Sheets.Count ? workbook.Sheets[activeSheetIndex] as Worksheet : null;

        /// <summary>Zoom of the active view in percent (10 to 400). A dependency property, so the view binds it.</summary>
        public static readonly DependencyProperty ActiveViewZoomProperty = DependencyProperty.Register(nameof(ActiveViewZoom), typeof(int), typeof(SpreadsheetControl),
            new FrameworkPropertyMetadata(100, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((SpreadsheetControl)d).OnActiveViewZoomChanged((int)e.NewValue),
                (d, v) => Math.Max(10, Math.Min(400, (int)v))));

        public int ActiveViewZoom
        {
            get => (int)GetValue(ActiveViewZoomProperty);
            set => SetValue(ActiveViewZoomProperty, value);
        }

        private void OnActiveViewZoomChanged(int zoom)
        {
            if (zoom != activeViewZoom)
            {
                activeViewZoom = zoom;
                ZoomChanged?.Invoke(this, EventArgs.Empty);
                RaiseVisibleRangeChanged();
            }
        }

        /// <summary>The cells that fit the control at the current zoom, from the active sheet's scroll position.</summary>
        public CellRange VisibleRange
        {
            get
            {
                var sheet = ActiveWorksheet;
                if (sheet == null)
                {
                    return null;
                }

                var scale = activeViewZoom / 100.0;
                // Counts every row and column at the sheet's default size, so custom heights and
                // widths never change the range, unlike DevExpress, which reports the cells
                // actually shown; for example 400 units high at 200% zoom with a default row
                // height of 20 gives ceil(400 / 40) = 10 rows.
                var rows = Math.Max(1, (int)Math.Ceiling(ActualHeight / (Worksheet.DefaultRowHeight * scale)));
                var columns = Math.Max(1, (int)Math.Ceiling(ActualWidth / (Worksheet.DefaultColumnWidth * scale)));
                return new CellRange(sheet, sheet.ScrolledRowIndex, sheet.ScrolledColumnIndex,
                    sheet.ScrolledRowIndex + rows - 1, sheet.ScrolledColumnIndex + columns - 1);
            }
        }

        /// <summary>
        /// Where a cell lies in the control, in device-independent units, measured from the top-left visible cell
        /// with the rows' and columns' sizes (points) at the current zoom.
        /// </summary>
        public Rect GetCellBounds(int rowIndex, int columnIndex)
        {
            var sheet = ActiveWorksheet;
            if (sheet == null)
            {
                return Rect.Empty;
            }

            var scale = activeViewZoom / 100.0 * 96.0 / 72.0;
            double x = 0;
            for (var c = Math.Min(columnIndex, sheet.ScrolledColumnIndex); c < Math.Max(columnIndex, sheet.ScrolledColumnIndex); c++)
            {
                x += sheet.Columns[c].Width;
            }

            double y = 0;
            for (var r = Math.Min(rowIndex, sheet.ScrolledRowIndex); r < Math.Max(rowIndex, sheet.ScrolledRowIndex); r++)
            {
                y += sheet.Rows[r].Height;
            }

            if (columnIndex < sheet.ScrolledColumnIndex)
            {
                x = -x;
            }

            if (rowIndex < sheet.ScrolledRowIndex)
            {
                y = -y;
            }

            return new Rect(x * scale, y * scale, sheet.Columns[columnIndex].Width * scale, sheet.Rows[rowIndex].Height * scale);
        }

        public bool LoadDocument(string fileName)
        {
            if (!workbook.LoadDocument(fileName))
            {
                return false;
            }

            activeSheetIndex = 0;
            SetCurrentValue(ActiveSheetIndexProperty, 0);
            foreach (var sheet in workbook.Worksheets)
            {
                sheet.Scrolled += OnSheetScrolled;
            }

            DocumentLoaded?.Invoke(this, EventArgs.Empty);
            RaiseVisibleRangeChanged();
            return true;
        }

        public void SaveDocument(string fileName, DevExpress.Spreadsheet.DocumentFormat format)
        {
            workbook.SaveDocument(fileName, format);
        }

        private void OnSheetScrolled(Worksheet sheet)
        {
            if (sheet == ActiveWorksheet)
            {
                ScrollPositionChanged?.Invoke(this, new ScrollPositionChangedEventArgs(sheet.ScrolledRowIndex, sheet.ScrolledColumnIndex));
                RaiseVisibleRangeChanged();
            }
        }

        private void RaiseVisibleRangeChanged()
        {
            var range = VisibleRange;
            if (range != null)
            {
                VisibleRangeChanged?.Invoke(this, new VisibleRangeChangedEventArgs(range));
            }
        }
    }
}

namespace DevExpress.XtraSpreadsheet
{
    public delegate void ActiveSheetChangedEventHandler(object sender, ActiveSheetChangedEventArgs e);

    public class ActiveSheetChangedEventArgs : EventArgs
    {
        public ActiveSheetChangedEventArgs(string oldActiveSheetName, string newActiveSheetName)
        {
            OldActiveSheetName = oldActiveSheetName;
            NewActiveSheetName = newActiveSheetName;
        }

        public string OldActiveSheetName { get; }
        public string NewActiveSheetName { get; }
    }

    public delegate void ScrollPositionChangedEventHandler(object sender, ScrollPositionChangedEventArgs e);

    public class ScrollPositionChangedEventArgs : EventArgs
    {
        public ScrollPositionChangedEventArgs(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public int RowIndex { get; }
        public int ColumnIndex { get; }
    }

    public delegate void VisibleRangeChangedEventHandler(object sender, VisibleRangeChangedEventArgs e);

    public class VisibleRangeChangedEventArgs : EventArgs
    {
        public VisibleRangeChangedEventArgs(CellRange range)
        {
            Range = range;
        }

        public CellRange Range { get; }
    }

    public delegate void HyperlinkClickEventHandler(object sender, HyperlinkClickEventArgs e);

    public class HyperlinkClickEventArgs : EventArgs
    {
        public HyperlinkClickEventArgs(string targetUri)
        {
            TargetUri = targetUri;
        }

        public string TargetUri { get; }
        public bool Handled { get; set; }
    }
}
