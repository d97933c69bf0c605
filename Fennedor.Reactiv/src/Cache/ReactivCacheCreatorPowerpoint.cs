/*
 * Turns PowerPoint files into the cached PDF that the Office base class renders thumbnails from,
 * using Office interop inside ComTask.RunEx. A presentation with slides is exported as is. One
 * without slides is reopened, given the first slide of the EmptyPPPath template, saved and synced,
 * and then exported. Each Slides COM object is released in a finally block, which also runs on
 * return or exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Office.Interop.PowerPoint;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Helpers;

namespace Fennedor.Reactiv.Cache
{
	public class ReactivCacheCreatorPowerpoint : ReactivCacheCreatorOffice
	{
		public ReactivCacheCreatorPowerpoint() : base("pack://application:,,,/Fennedor.Reactiv.Controls;component/Images/Powerpoint.png")
		{
		}

		// FileExtensions

		public override string[] FileExtensions
		{
			get { return ReactivSuite.PowerpointFiles; }
		}

		// CreateDocumentAsync
		public override Task<ReactivCacheStatus> CreateDocumentAsync(string src, string dst, CancellationToken cancellationToken, IProgress<double> progress)
		{
			return ComTask.RunEx(async () =>
			{
				// From here on, src names the workspace copy; that copy is what gets opened and
				// edited, and it appears in the log message.
				src = Fennedor.Helpers.IO.Workspace.GetCachedDocumentPath(src, true, true);

				try
				{
					using (var ppp = Office.OpenPowerPoint(src, true))
					{
						var slides = ppp.Doc.Slides;
						try
						{
							// With no slides, the first handle closes at the end of its using
							// before the second open, which is the one that saves.
							if (slides.Count > 0)
							{
								return await this.CreateSlidesDocumentAsync(ppp, dst, cancellationToken);
							}
						}
						finally
						{
							if (slides != null)
							{
								Marshal.FinalReleaseComObject(slides);
								slides = null;
							}
						}
					}

					using (var ppp2 = Fennedor.Helpers.IO.Office.OpenPowerPoint(src, false))
					{
						var slides2 = ppp2.Doc.Slides;
						try
						{
							// Inserts slide 1 of the template at index 0, the start of the
							// presentation, so the export has a page to render.
							slides2.InsertFromFile(this.EmptyPPPath, 0, 1, 1);
							ppp2.Doc.Save();

							await Workspace.SyncFileAsync(src);

							return await this.CreateSlidesDocumentAsync(ppp2, dst, cancellationToken);
						}
						finally
						{
							if (slides2 != null)
							{
								Marshal.FinalReleaseComObject(slides2);
								slides2 = null;
							}
						}
					}
				}
				catch (OperationCanceledException e)
				{
					return ReactivCacheStatus.Canceled;
				}
				catch (Exception e)
				{
					this.Log().Info(e, "Error creating xps document " + src);
					return ReactivCacheStatus.Failed;
				}
			}, cancellationToken);
		}

		async Task<ReactivCacheStatus> CreateSlidesDocumentAsync(IOOfficeHelper.PowerPointDoc ppp, string dst, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// Create document
			var tempDest = Workspace.GetCachedDocumentPath(dst, false, false);
			// The export goes to the workspace path for dst and is copied over dst only when that
			// path differs; cancellation is checked only once, before the export.
			await IODocHelper.SaveToFileAsync(ppp.Doc, tempDest, PpFixedFormatType.ppFixedFormatTypePDF);

			if (tempDest != dst)
			{
				// Copy document to final location
				await File.CopyAsync(tempDest, dst, true);
			}

			return ReactivCacheStatus.Success;
		}
	}
}
