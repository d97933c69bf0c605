using DevExpress.Spreadsheet;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>The spreadsheet control (SpreadsheetView) as its view model uses it: the open workbook.</summary>
    public interface ISpreadsheetView
    {
        IWorkbook Document { get; }
    }
}
