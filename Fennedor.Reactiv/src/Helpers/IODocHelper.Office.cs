using System;
using System.Threading.Tasks;
using Word = Microsoft.Office.Interop.Word;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Fennedor.Reactiv.Helpers
{
    public static partial class IODocHelper
    {
        /// <summary>
        /// Exports the open Office document (the Office cache creators' PDF) to path through a
        /// temporary file next to it, as the other overloads do; false when it could not be written.
        /// </summary>
        public static Task<bool> SaveToFileAsync(Word._Document doc, string path, Word.WdExportFormat format)
            => ExportThroughTempFileAsync(doc, path, tmp => doc.ExportAsFixedFormat(tmp, format));

        public static Task<bool> SaveToFileAsync(Excel.Workbook doc, string path, Excel.XlFixedFormatType format)
            => ExportThroughTempFileAsync(doc, path, tmp => doc.ExportAsFixedFormat(format, tmp));

        public static Task<bool> SaveToFileAsync(PowerPoint.Presentation doc, string path, PowerPoint.PpFixedFormatType format)
            => ExportThroughTempFileAsync(doc, path, tmp => doc.ExportAsFixedFormat(tmp, format));

        private static async Task<bool> ExportThroughTempFileAsync(object doc, string path, Action<string> export)
        {
            if (doc == null || string.IsNullOrEmpty(path))
                return false;

            var tmpFileName = Fennedor.Helpers.IO.File.GetTempFilePath(path);
            try
            {
                // Office automation runs on the calling (COM) thread.
                export(tmpFileName);
            }
            catch (Exception)
            {
                await Fennedor.Helpers.IO.File.DeleteAsync(tmpFileName);
                return false;
            }

            return await Fennedor.Helpers.IO.File.MoveAsync(tmpFileName, path);
        }
    }
}
