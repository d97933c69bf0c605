/*
 * Converts Excel workbooks to PDF for the document cache. CreateDocumentAsync runs inside
 * ComTask.Run: it resolves a cached copy of src and opens it through Office.OpenExcel. It then
 * exports the workbook as PDF to a path from Workspace.GetCachedDocumentPath and copies that file
 * to dst when the two paths differ. Cancellation gives Canceled, and any other exception is logged
 * and gives Failed. EnsureHasContent is a separate static helper that gives a workbook with almost
 * no content one non-empty cell, then saves and syncs it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media.Animation;
using Microsoft.Office.Interop.Excel;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Helpers;

namespace Fennedor.Reactiv.Cache
{
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using Splat;
    using Fennedor.Reactiv.Helpers;

    public class ReactivCacheCreatorExcel : ReactivCacheCreatorOffice
    {
        public ReactivCacheCreatorExcel()
            : base("pack://application:,,,/Fennedor.Reactiv.Controls;component/Images/Excel.png")
        {
        }

        /// <summary>
        /// Gets filetypes that can be handled by this class. These will include the extensions prefixed with '*'.
        /// </summary>
        public override string[] FileExtensions => ReactivSuite.ExcelFiles;

        public override Task<ReactivCacheStatus> CreateDocumentAsync(
            string src, string dst, CancellationToken cancellationToken,
            IProgress<double> progress = null)
        {
            return ComTask.Run(async () =>
                {
                    try
                    {
                        // src is replaced by the cached path, so the error log also reports that
                        // replaced value.
                        src = Workspace.GetCachedDocumentPath(src, true, true);

                        // The using block disposes the opened workbook wrapper on both success and
                        // exceptions.
                        using (var xls = Office.OpenExcel(src, true))
                        {
                            // Cancellation is checked only here, after the workbook opens and
                            // before the export.
                            cancellationToken.ThrowIfCancellationRequested();
                            var tempDest = Workspace.GetCachedDocumentPath(dst, copyFile: false);
                            
                            await IODocHelper.SaveToFileAsync(
                                xls.Doc,
                                tempDest,
                                Microsoft.Office.Interop.Excel.XlFixedFormatType.xlTypePDF);

                            // The copy happens only when the export went to a different path;
                            // overwrite replaces any existing file at dst.
                            if (tempDest != dst)
                            {
                                await File.CopyAsync(tempDest, dst, overwrite: true);
                            }

                            return ReactivCacheStatus.Success;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return ReactivCacheStatus.Canceled;
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error("Error creating xps document " + src, ex);
                        return ReactivCacheStatus.Failed;
                    }
                });
        }

        /// <summary>
        /// Returns as soon as a worksheet's used range has more than one column, row or cell, or a
        /// chart sheet is found. Example: if a book's only sheet uses just A1, it has 1 column, 1
        /// row and 1 cell, so no return happens and the book gets padded.
        /// </summary>
        static async Task EnsureHasContent(Workbook excelBook, string path)
        {
            foreach(var sheetObj in excelBook.Sheets)
            {
                var sheet = sheetObj as Worksheet;

                if(sheet != null)
                {
                    var range = sheet.UsedRange;
                    int columns = range.Columns.Count;
                    int rows = range.Rows.Count;
                    int cellCount = range.Count;

                    if(columns > 1 || rows > 1 || cellCount > 1)
                    {
                        return;
                    }
                }
                else if(sheetObj is Chart)
                {
                    return;
                }
            }

            // The break limits the write to the first Worksheet, which gets a single space in row
            // 1, column 2.
            foreach (Worksheet sheet in excelBook.Sheets)
            {
                sheet.Cells[1, 2] = " ";
                break;
            }

            // Saves the workbook in place, then syncs the file at path through Workspace.
            excelBook.Save();
            await Workspace.SyncFileAsync(path);
        }
    }
}
