using System;
using System.Threading.Tasks;
using Spire.Pdf;

namespace Fennedor.Reactiv.Helpers
{
    public static partial class IODocHelper
    {
        /// <summary>
        /// Saves the PDF the ink writers (PDFEdit, XlsEdit) drew on to path in the given format,
        /// through a temporary file next to the target as the other overloads do; false when it
        /// could not be written.
        /// </summary>
        public static async Task<bool> SaveToFileAsync(PdfDocument doc, string path, FileFormat format)
        {
            if (doc == null || string.IsNullOrEmpty(path))
                return false;

            var tmpFileName = Fennedor.Helpers.IO.File.GetTempFilePath(path);
            try
            {
                await Task.Run(() => doc.SaveToFile(tmpFileName, format));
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
