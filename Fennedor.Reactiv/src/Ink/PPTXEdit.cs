using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;

using Splat;

using Fennedor.Reactiv.OpenXml.PowerPoint;

using Fennedor.Helpers.IO;
using File = Fennedor.Helpers.IO.File;

namespace Fennedor.Reactiv.Ink
{
    /// <summary>
    /// Saves presentations either by moving a cached copy or by adding native ink to each slide.
    /// </summary>
    public class PPTXEdit : OfficeBase
    {
        /// <summary>
        /// Moves the cached presentation to the destination name
        /// </summary>
        /// <param name="cacheTempPath"></param>
        /// <param name="name"></param>
        public override async Task<(bool, string)> SaveNative(string cacheTempPath, string name)
        {
            return await AppInfo.Instance.ActiveUser.Impersonate<Task<(bool, string)>>(async () =>
            {
                // Keeps the cached file's extension: name "C:\docs\Deck" with cache file "x.pptx"
                // gives "C:\docs\Deck.pptx".
                var destNameExt = name + Path.GetExtension(cacheTempPath);
                var success = await File.MoveAsync(cacheTempPath, destNameExt);
                return (success, string.Empty);
            });
        }

         /// <summary>
        /// Copy the presentation to a temporary file, add the ink to its slides and move it to the destination
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="dest"></param>
        public override async Task<(bool, string)> SaveDocument(string filePath, string dest, List<StrokeCollection> strokes, Size canvasSize)
        {
            return await AppInfo.Instance.ActiveUser.Impersonate<Task<(bool, string)>>(async () =>
            {
                // Ink is added to a temporary copy, so the source file is not edited and dest is
                // only replaced after every slide has its ink.
                var tempDest = File.GetTempFilePath(dest);
                await File.CopyAsync(filePath, tempDest, true);

                PptxInk.AddInk(tempDest, strokes, canvasSize);

                var success = await File.MoveAsync(tempDest, dest);
                return (success, null);
            });
        }
    }
}
