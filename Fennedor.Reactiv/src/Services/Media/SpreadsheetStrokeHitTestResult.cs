/*
 * Pairs a spreadsheet ink stroke collection with one WPF ink Stroke, both settable only at
 * initialization, as a hit-test result.
 */
#pragma warning disable
using System.Windows.Ink;
using Fennedor.Reactiv.Ink;
using Fennedor.Reactiv.Ink.Excel;

namespace Fennedor.Reactiv.Services.Media
{
    public class SpreadsheetStrokeHitTestResult
    {
        public SpreadsheetInkStrokes SpreadsheetInkStroke { get; init; }
        public System.Windows.Ink.Stroke Stroke { get; init; }
    }
}
