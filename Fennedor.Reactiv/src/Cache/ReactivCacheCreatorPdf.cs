/*
 * Makes PDF thumbnails and supplies the document, clear and rename operations that the Office
 * creators inherit. For a PDF, the cached document is simply a copy of the source. The thumbnail
 * first comes from PdfHelper.GenSpireBitmap. If that returns null, Pdfium renders page 0, and if
 * Pdfium throws an exception it does not map to a status, Spire renders the page directly.
 * Clearing removes the thumbnail and the cached .pdf, and renaming moves both cache files. Each
 * stops at the first failure.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Spire.Pdf;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Helpers;

namespace Fennedor.Reactiv.Cache
{
	public class ReactivCacheCreatorPdf : ReactivCacheCreator
	{
		public ReactivCacheCreatorPdf()
		{

		}

		// FileExtensions

		public override string[] FileExtensions
		{
			get { return ReactivSuite.PdfFiles; }
		}

		// GetWeight

		public override int GCWeight
		{
			get { return 1; }
		}

		// CreateDocumentAsync
		public virtual Task<ReactivCacheStatus> CreateDocumentAsync(string src, string dst, CancellationToken cancellationToken, IProgress<double> progress = null)
		{
			return ComTask.Run(async () =>
			{
				try
				{
					cancellationToken.ThrowIfCancellationRequested();
					await Fennedor.Helpers.IO.File.CopyAsync(src, dst, true);
					return ReactivCacheStatus.Success;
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
			});
		}

		// CreateThumbnailImageAsync
		public override Task<ReactivCacheResult> CreateThumbnailImageAsync(string src, string dst, System.Windows.Size thumb, CancellationToken cancellationToken, IProgress<double> progress)
		{
			return ComTask.Run(async () =>
			{
				// A null from GenSpireBitmap is what selects the Pdfium path; a non-null bitmap is
				// saved to dst as PNG and returned as is.
				BitmapSource imagebmp = PdfHelper.GenSpireBitmap(src);// Generate BitmapSource Locally

				if (imagebmp != null) // Successfully generated, create IMage 
                {
					await ImageHelper.SaveAsPngAsync(imagebmp, dst);
					return new ReactivCacheResult(ReactivCacheStatus.Success, imagebmp, ReactivCacheOperation.Create);
				}
				else // Attempt second method
				{
					return await CreateThumbnail_Pdfium(src,dst,thumb,cancellationToken,progress);
				}
			});
		}


		
		private async Task<ReactivCacheResult> CreateThumbnail_Pdfium(string src, string dst, System.Windows.Size thumb, CancellationToken cancellationToken, IProgress<double> progress)
		{
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				// The nested usings dispose the Pdfium document before the read-only FileStream it
				// was loaded from.
				using (var fs = new FileStream(src, FileMode.Open, FileAccess.Read))
				using (var pdfDoc = PdfiumViewer.PdfDocument.Load(fs))
				{
					// A document with no pages fails on this index and ends in one of the catch
					// branches below, not in a template image.
					var pg = pdfDoc.PageSizes[0];
					var wi = (double)pg.Width;
					var hi = (double)pg.Height;
					var ar = wi / hi;
					var aw = thumb.Width / thumb.Height;
					var w = aw > ar ? thumb.Width : thumb.Height * ar;
					// Cover sizing example: a 612x792 page (ar about 0.773) in a 100x100 box (aw
					// 1) pins the width to 100, giving h about 129.4, so it renders at 100x129.
					var h = aw > ar ? thumb.Width / ar : thumb.Height;

					BitmapSource bitmap = null;
					using (Image image = pdfDoc.Render(0, ((int)w), ((int)h),1,1,false))
					{						
						// A null render still yields Success with a null bitmap, and no file is
						// written.
						if(image!=null)
						{
							IntPtr hbitmap = ((Bitmap)image).GetHbitmap();
							bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
							NativeMethods.DeleteObject(hbitmap);
							bitmap.Freeze();

							// Save thumbnail
							await ImageHelper.SaveAsImageAsync(image, dst);
						}

						
					}

					return new ReactivCacheResult(ReactivCacheStatus.Success, bitmap, ReactivCacheOperation.Create);
				}
			}
			catch (ArgumentException e)
			{
				// Both ArgumentException and Pdfium's PdfException map to Locked without logging.
				return new ReactivCacheResult(ReactivCacheStatus.Locked, null, ReactivCacheOperation.Create);
			}
			catch (OperationCanceledException e)
			{
				return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Create);
			}
			catch (PdfiumViewer.PdfException e)
			{				
				return new ReactivCacheResult(ReactivCacheStatus.Locked, null, ReactivCacheOperation.Create);
			}
			catch (Exception e)
			{
				// Any other Pdfium failure falls back to Spire. That method turns its own errors
				// into results, so this inner catch runs only if it throws outside them; it then
				// logs the original Pdfium exception.
				try
				{
					return await CreateSpireThumbnailImageAsync(src, dst, thumb, cancellationToken, progress);
				}
				catch 
				{
					this.Log().Info(e, "Error creating image for " + src);
					return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
				}
			}
		}

		/// <summary>
		/// Spire renders page 0 at its own default size. The values w and h only scale the
		/// BitmapSource made from that render, while the file saved to dst is the unscaled render.
		/// </summary>
		public Task<ReactivCacheResult> CreateSpireThumbnailImageAsync(string src, string dst, System.Windows.Size thumb, CancellationToken cancellationToken, IProgress<double> progress)
		{
			return ComTask.Run(async () =>
			{
				try
				{
					cancellationToken.ThrowIfCancellationRequested();

					using (var pdfDoc = new Spire.Pdf.PdfDocument(src))
					{
						var pg = pdfDoc.Pages[0];
						var wi = (double)pg.Size.Width;
						var hi = (double)pg.Size.Height;
						var ar = wi / hi;
						var aw = thumb.Width / thumb.Height;
						var w = aw > ar ? thumb.Width : thumb.Height * ar;
						var h = aw > ar ? thumb.Width / ar : thumb.Height;

						BitmapSource bitmap = null;
						using (Image image = pdfDoc.SaveAsImage(0, Spire.Pdf.Graphics.PdfImageType.Bitmap) )
						{
							if (image != null)
							{
								IntPtr hbitmap = ((Bitmap) image).GetHbitmap();
								bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight((int)w, (int)h));
								NativeMethods.DeleteObject(hbitmap);
								bitmap.Freeze();
								// Save thumbnail
								await ImageHelper.SaveAsImageAsync(image, dst);
							}
						}

						return new ReactivCacheResult(ReactivCacheStatus.Success, bitmap, ReactivCacheOperation.Create);
					}
				}
				catch (ArgumentException e)
				{
					return new ReactivCacheResult(ReactivCacheStatus.Locked, null, ReactivCacheOperation.Create);
				}
				catch (OperationCanceledException e)
				{
					return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Create);
				}
				catch (Spire.Pdf.Exceptions.PdfDocumentException e)
				{
					// Spire's document exception is treated as Locked, matching the Pdfium path.
					return new ReactivCacheResult(ReactivCacheStatus.Locked, null, ReactivCacheOperation.Create);
				}
				catch (Exception e)
				{
					this.Log().Info(e, "Error creating image for " + src);
					return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
				}
			});
		}

		// ClearThumbnailImageAsync
		public override Task<ReactivCacheStatus> ClearThumbnailImageAsync(string src, string dst, CancellationToken cancellationToken)
		{
			// Deletes the thumbnail at dst, then the cached .pdf derived from src. A failure or
			// cancellation on the thumbnail returns at once, leaving the .pdf in place.
			return ComTask.Run(async () =>
			{
				// Delete thumbnail image
				try
				{
					cancellationToken.ThrowIfCancellationRequested();
					await Fennedor.Helpers.IO.File.DeleteAsync(dst);
				}
				catch (OperationCanceledException e)
				{
					return ReactivCacheStatus.Canceled;
				}
				catch (Exception e)
				{
					this.Log().Info(e, "Error clearing thumbnail image for " + src);
					return ReactivCacheStatus.Failed;
				}

				// Delete document
				try
				{
					cancellationToken.ThrowIfCancellationRequested();
					var cache = ReactivSuite.GetCacheFilePath(src, ".pdf");
					await Fennedor.Helpers.IO.File.DeleteAsync(cache);
				}
				catch (OperationCanceledException e)
				{
					return ReactivCacheStatus.Canceled;
				}
				catch (Exception e)
				{
					this.Log().Info(e, "Error clearing thumbnail xps for " + src);
					return ReactivCacheStatus.Failed;
				}

				return ReactivCacheStatus.Success;
			});
		}

		// RenameThumbnailImageAsync
		public override Task<ReactivCacheStatus> RenameThumbnailImageAsync(string srcOld, string srcNew, CancellationToken cancellationToken)
		{
			// Both cache files are derived from the old source path and moved to the names for the
			// new one. A missing file is skipped and still counts as success, but an error on the
			// .png returns before the .pdf is tried.
			return ComTask.Run(async () =>
			{
				// Rename thumbnail image
				try
				{
					cancellationToken.ThrowIfCancellationRequested();
					var pathOld = ReactivSuite.GetCacheFilePath(srcOld, ".png");
					if (Fennedor.Helpers.IO.File.Exists(pathOld))
					{
						var pathNew = ReactivSuite.GetCacheFilePath(srcNew, ".png");
						await Fennedor.Helpers.IO.File.MoveAsync(pathOld, pathNew);
					}
				}
				catch (OperationCanceledException e)
				{
					return ReactivCacheStatus.Canceled;
				}
				catch (Exception e)
				{
					this.Log().Info(e, "Error renaming thumbnail image for " + srcOld);
					return ReactivCacheStatus.Failed;
				}

				// Rename document
				try
				{
					cancellationToken.ThrowIfCancellationRequested();
					var pathOld = ReactivSuite.GetCacheFilePath(srcOld, ".pdf");
					if (Fennedor.Helpers.IO.File.Exists(pathOld))
					{
						var pathNew = ReactivSuite.GetCacheFilePath(srcNew, ".pdf");
						await Fennedor.Helpers.IO.File.MoveAsync(pathOld, pathNew);
					}
				}
				catch (OperationCanceledException e)
				{
					return ReactivCacheStatus.Canceled;
				}
				catch (Exception e)
				{
					this.Log().Info(e, "Error clearing thumbnail xps for " + srcOld);
					return ReactivCacheStatus.Failed;
				}

				return ReactivCacheStatus.Success;
			});
		}
	}
}
