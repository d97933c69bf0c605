using System;
using System.Threading.Tasks;
using System.Xml;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Writes documents to disk the safe way the workspace files need: into a temporary file next
    /// to the target first, then moved over it, so a failed write never leaves a half-written
    /// .stage file. Written from its callers (Presentation.LoadFromFile, the cache creators).
    /// </summary>
    public static partial class IODocHelper
    {
        /// <summary>Saves the XML document to path; false when it could not be written.</summary>
        public static async Task<bool> SaveToFileAsync(XmlDocument doc, string path)
        {
            if (doc == null || string.IsNullOrEmpty(path))
                return false;

            var tmpFileName = Fennedor.Helpers.IO.File.GetTempFilePath(path);
            try
            {
                await Task.Run(() => doc.Save(tmpFileName));
            }
            catch (Exception)
            {
                await Fennedor.Helpers.IO.File.DeleteAsync(tmpFileName);
                return false;
            }

            return await Fennedor.Helpers.IO.File.MoveAsync(tmpFileName, path);
        }

        /// <summary>Saves the PDF (a text file rendered by the cache) to path as PDF.</summary>
        public static Task<bool> SaveToFileAsync(Spire.Pdf.PdfDocument doc, string path)
        {
            return SaveToFileAsync(doc, path, Spire.Pdf.FileFormat.PDF);
        }
    }
}
