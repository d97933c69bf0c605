/*
 * Exports Word documents to PDF for the cache; the Office base class is constructed with the pack
 * URI of a Word icon. The source is first resolved through the workspace helper to a cached path,
 * then opened through the Office helper. The document is exported as PDF to the cached form of dst
 * and copied to dst when those two paths differ. The opened document is disposed on every path by
 * the using block.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using Fennedor.Helpers;
using System.Windows.Media.Effects;
using Microsoft.Office.Interop.Word;
using Fennedor.Reactiv.Helpers;
using Splat;

namespace Fennedor.Reactiv.Cache
{
    public class ReactivCacheCreatorWord : ReactivCacheCreatorOffice
    {
        public ReactivCacheCreatorWord()
            : base("pack://application:,,,/Fennedor.Reactiv.Controls;component/Images/Word.png")
        {
        }
        public override string[] FileExtensions
        {
            get
            {
                return ReactivSuite.WordFiles;
            }
        }
        public override Task<ReactivCacheStatus> CreateDocumentAsync(string src, string dst, CancellationToken cancellationToken, IProgress<double> progress = null)
        {
            return ComTask.Run(async () =>
            {
                //Sync from OneDrive/Sharepoint to local working cache
                string cachedSrc = src;
                // From here on cachedSrc replaces src, so both the open and the error log use the
                // resolved path.
                cachedSrc = Fennedor.Helpers.IO.Workspace.GetCachedDocumentPath(cachedSrc, true, true);

                // Path resolution and opening happen before the try, so an exception raised there
                // is not converted to a status by the handlers below.
                using (IOOfficeHelper.WordDoc wordDoc = Fennedor.Helpers.IO.Office.OpenWordDoc(cachedSrc, true))
                {
                    if (wordDoc == null)
                    {
                        return ReactivCacheStatus.Failed;
                    }

                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        cancellationToken.ThrowIfCancellationRequested();

                        //Save to working cache
                        string cachedDst = dst;
                        cachedDst = Fennedor.Helpers.IO.Workspace.GetCachedDocumentPath(cachedDst, false, false);
                        // The PDF is written to the cached destination first; dst itself is
                        // reached only through the copy below.
                        await IODocHelper.SaveToFileAsync(wordDoc.Doc, cachedDst, WdExportFormat.wdExportFormatPDF);

                        //Sync to OneDrive/Sharepoint if not already in document cache
                        if (cachedDst != dst)
                        {
                            // The copy overwrites any file already at dst.
                            await Fennedor.Helpers.IO.File.CopyAsync(cachedDst, dst, true);
                        }

                        return ReactivCacheStatus.Success;
                    }
                    catch (OperationCanceledException)
                    {
                        return ReactivCacheStatus.Canceled;
                    }
                    catch (Exception e)
                    {
                        this.Log().Info(e, "Error creating xps document " + cachedSrc);
                        return ReactivCacheStatus.Failed;
                    }
                }
            });
        }
    }
}
