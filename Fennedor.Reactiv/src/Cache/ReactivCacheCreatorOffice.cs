/*
 * Shared thumbnail path for Office documents, built on the PDF creator. When Office is not
 * installed, it returns the resource image at DefaultUri and saves it at the thumbnail size.
 * Otherwise, the subclass's CreateDocumentAsync converts the source to a cached PDF, and Pdfium
 * renders its first page to cover the thumbnail box. That page is saved to dst and returned
 * frozen. A PDF with no pages is replaced by the empty template PDF and PNG.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using PdfiumViewer;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Helpers;

namespace Fennedor.Reactiv.Cache
{
	public abstract class ReactivCacheCreatorOffice : ReactivCacheCreatorPdf
	{
		public ReactivCacheCreatorOffice(string defaultUri)
		{
			this.DefaultUri = new Uri(defaultUri, UriKind.RelativeOrAbsolute);
		}

		public Uri DefaultUri { get; }

		// CreateThumbnailImageAsync
		public override Task<ReactivCacheResult> CreateThumbnailImageAsync(string src, string dst, System.Windows.Size thumb, CancellationToken cancellationToken, IProgress<double> progress)
		{
			if (!Office.IsInstalled) return CreateDefaultImageAsync(src, dst, thumb, cancellationToken);
			return ComTask.Run(async () =>
			{
				try
				{
					cancellationToken.ThrowIfCancellationRequested();

					// The inherited Clear and Rename methods derive this same ".pdf" cache path,
					// so the converted document is found again when those run.
					var pdf = ReactivSuite.GetCacheFilePath(src, ".pdf");

					// Any status other than Success is passed through unchanged, with no image.
					var status = await CreateDocumentAsync(src, pdf, cancellationToken, progress);
					if (status != ReactivCacheStatus.Success)
						return new ReactivCacheResult(status, null, ReactivCacheOperation.Create);


					using (var pdfDoc = PdfiumViewer.PdfDocument.Load(pdf))
					{
						if (pdfDoc.PageSizes.Count > 0)
						{
							var pg = pdfDoc.PageSizes[0];
							var wi = (double)pg.Width;
							var hi = (double)pg.Height;
							var ar = wi / hi;
							var aw = thumb.Width / thumb.Height;
							// Same cover sizing as for images: an A4 portrait page (ar about
							// 0.707) in a 200x100 box pins the width to 200 and gives a height of
							// about 283.
							var w = aw > ar ? thumb.Width : thumb.Height * ar;
							var h = aw > ar ? thumb.Width / ar : thumb.Height;

							BitmapSource bitmap = null;
							using (Image image = pdfDoc.Render(0, ((int)w), ((int)h), 1, 1, false))
							{
								if (image != null)
								{
									// GetHbitmap allocates a GDI handle that only DeleteObject
									// releases. CreateBitmapSourceFromHBitmap copies the pixels
									// first, so the handle can be freed right after.
									IntPtr hbitmap = ((Bitmap)image).GetHbitmap();
									bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
									NativeMethods.DeleteObject(hbitmap);
									bitmap.Freeze();
									// A failed save is swallowed: the caller still gets Success
									// and the rendered bitmap even if dst was not written.
									try
									{
										// Save thumbnail
										await ImageHelper.SaveAsImageAsync(image, dst);
									}
									catch { }
								}
							}
							// If Render returned null, this is still Success, but with a null
							// bitmap.
							return new ReactivCacheResult(ReactivCacheStatus.Success, bitmap, ReactivCacheOperation.Create);
						}
					}
					// No page or blank page so copy default pdf and png
					return await CopyEmptyDocumentFiles(pdf, dst);
				}
				catch (ArgumentException e)
				{
					// Here, ArgumentException maps to Locked rather than Failed.
					return new ReactivCacheResult(ReactivCacheStatus.Locked, null, ReactivCacheOperation.Create);
				}
				catch (OperationCanceledException e)
				{
					return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Create);
				}
				catch (Exception e)
				{
					this.Log().Info(e, "Error creating image for " + src);
					return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
				}
			});
		}

		/// <summary>
		/// Each template is copied to a temporary path, stamped with the current UTC write time,
		/// and then moved onto its final path. The final name is therefore only reached by a move
		/// of a finished copy.
		/// </summary>
		async Task<ReactivCacheResult> CopyEmptyDocumentFiles(string pdfPath, string pngPath)
		{
			// Copy pdf
			var tmpPdfPath = File.GetTempFilePath(pdfPath);
			await File.CopyAsync(this.EmptyPDFPath, tmpPdfPath, true);
			System.IO.File.SetLastWriteTimeUtc(tmpPdfPath, DateTime.UtcNow);
			await File.MoveAsync(tmpPdfPath, pdfPath);

			// Copy png
			var tmpPngPath = File.GetTempFilePath(pngPath);
			await File.CopyAsync(this.EmptyPNGImagePath, tmpPngPath, true);
			System.IO.File.SetLastWriteTimeUtc(tmpPngPath, DateTime.UtcNow);
			await File.MoveAsync(tmpPngPath, pngPath);

			return new ReactivCacheResult(ReactivCacheStatus.Success, this.EmptyPNGImage, ReactivCacheOperation.Create);
		}

		Task<ReactivCacheResult> CreateDefaultImageAsync(string src, string dst, System.Windows.Size thumb, CancellationToken cancellationToken)
		{
			return ComTask.Run(async () =>
			{
				try
				{
					cancellationToken.ThrowIfCancellationRequested();

					// A missing resource gives a null stream through ?., which is turned into an
					// exception so it ends in the logged Failed branch.
					using (var stream = Application.GetResourceStream(this.DefaultUri)?.Stream)
					{
						if (stream == null) throw new ResourceReferenceKeyNotFoundException();

						cancellationToken.ThrowIfCancellationRequested();

						var bmp = new BitmapImage();
						bmp.BeginInit();
						bmp.StreamSource = stream;
						bmp.CacheOption = BitmapCacheOption.OnLoad;
						bmp.EndInit();
						bmp.Freeze();

						cancellationToken.ThrowIfCancellationRequested();

						// Save thumbnail
						await ImageHelper.SaveAsPngAsync(bmp, dst, ((int)thumb.Width), ((int)thumb.Height));

						return new ReactivCacheResult(ReactivCacheStatus.Success, bmp, ReactivCacheOperation.Create);
					}
				}
				catch (OperationCanceledException e)
				{
					return new ReactivCacheResult(ReactivCacheStatus.Canceled, null, ReactivCacheOperation.Create);
				}
				catch (Exception e)
				{
					this.Log().Info(e, "Error creating default image for " + src);
					return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
				}
			});
		}
	}
}
