/*
 * Converts an XPS file to PDF in the cache and copies that PDF beside the target name. SaveNative
 * builds the cache path from name's directory plus the XPS file name and '.pdf', then runs
 * XpsConvert. It copies the result with '.xps' removed from its name, and failures return 'Error
 * saving' with the name plus any exception text.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Splat;
using Spire.Pdf;
using Spire.Pdf.Graphics;
using Fennedor.Reactiv.Helpers;
using Fennedor.Helpers.IO;
using File = Fennedor.Helpers.IO.File;


namespace Fennedor.Reactiv.Ink
{
    internal class XpsEdit : OfficeBase, IEnableLogger
    {

        public override async Task<(bool, string)> SaveNative(string filePath, string name)
        {
            var folderPath = Path.Combine(Util.CreateCacheName(Path.GetDirectoryName(name)), Path.GetFileName(filePath));
            try
            {
                var targetFilePdf = folderPath + ".pdf";
                if (XpsConvert(filePath, targetFilePdf, this.Log()))
                {
                    var items = File.ReadAllBytes(targetFilePdf);

                    var targetFolder = Path.GetDirectoryName(name);
                    var fileName = Path.GetFileName(targetFilePdf);
                    var dest = Path.Combine(targetFolder, fileName);

                    await File.DeleteAsync(dest);
                    // For example, filePath C:\tmp\Report.xps and name D:\docs\Report give dest
                    // D:\docs\Report.xps.pdf and dest2 D:\docs\Report.pdf.
                    var dest2 = dest.Replace(".xps", "");
                    await File.CopyAsync(targetFilePdf, dest2, true);
                    return (true, string.Empty);
                }
                else
                {
                    return (false, "Error saving " + Path.GetFileNameWithoutExtension(name));
                }

            }
            catch (Exception ex)
            {
                return (false, "Error saving " + Path.GetFileNameWithoutExtension(name)  + "\n" + ex.Message);
            }
        }

    }
}
