/*
 * Produces the cached thumbnail for an image file and returns it as a WPF bitmap. Inside
 * ComTask.Run, the source is decoded with System.Drawing and drawn at a size that covers the
 * thumbnail box. It is then rotated by its EXIF orientation, written to dst, and passed through an
 * in-memory PNG to become a frozen WriteableBitmap. Cancellation is checked between stages, and
 * exceptions end as Canceled or Failed results.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Helpers;

namespace Fennedor.Reactiv.Cache
{
    public class ReactivCacheCreatorImage : ReactivCacheCreator
    {
        #region **** PUBLIC INTERFACE ****

        public ReactivCacheCreatorImage()
        {
        }

        // FileExtensions

        public override string[] FileExtensions
        {
            get { return ReactivSuite.ImageFiles; }
        }

        // GetWeight

        public override int GCWeight
        {
            get { return 1; }
        }

        // CreateThumbnailImageAsync
		public override Task<ReactivCacheResult> CreateThumbnailImageAsync(string src, string dst, System.Windows.Size thumb, CancellationToken cancellationToken, IProgress<double> progress)
		{
			return ComTask.Run(async () =>
			{
				try
				{
					cancellationToken.ThrowIfCancellationRequested();

					var orientation = ImageHelper.ReadExifOrientation(src);

					using (var image = new Bitmap(src))
					{
						// Sizing covers the box rather than fitting inside it. When the box is
						// relatively wider than the image (aw > ar), the width is pinned and the
						// height overflows; otherwise the height is pinned. Example: a 4000x3000
						// image (ar 1.33) in a 100x100 box gives w 133.3, h 100, so the bitmap is
						// 133x100; a 200x100 box gives 200x150.
						var wi = (double)image.Width;
						var hi = (double)image.Height;
						var ar = wi / hi;
						var aw = thumb.Width / thumb.Height;
						var w = aw > ar ? thumb.Width : thumb.Height * ar;
						var h = aw > ar ? thumb.Width / ar : thumb.Height;

						cancellationToken.ThrowIfCancellationRequested();
						using (var bmp = new Bitmap((int)w, (int)h))
						{
							cancellationToken.ThrowIfCancellationRequested();

							var canvas = Graphics.FromImage(bmp);
							canvas.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
							canvas.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
							canvas.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
							canvas.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
							canvas.DrawImage(image, 0, 0, (int)w, (int)h);

							cancellationToken.ThrowIfCancellationRequested();

							// Rotation comes after scaling, so 90 and 270 swap the scaled sides
							// (133x100 becomes 100x133). Any other orientation value leaves the
							// pixels as drawn.
							if (orientation == 90)
							{
								bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
							}
							else if (orientation == 180)
							{
								bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
							}
							else if (orientation == 270)
							{
								bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
							}

							// The file at dst is written before the in-memory copy is made; if
							// this save throws, the result is Failed with no bitmap.
							await ImageHelper.SaveAsImageAsync(bmp, dst);

							cancellationToken.ThrowIfCancellationRequested();

							using (var stream = new System.IO.MemoryStream())
							{
								bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

								// Save leaves the stream at its end, so it is rewound before
								// decoding. OnLoad reads every pixel before the stream is
								// disposed. Freeze lets the bitmap built on this worker be used
								// from other threads.
								stream.Seek(0, System.IO.SeekOrigin.Begin);

								BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
								WriteableBitmap image2 = new WriteableBitmap(decoder.Frames[0]);
								image2.Freeze();

								return new ReactivCacheResult(ReactivCacheStatus.Success, image2, ReactivCacheOperation.Create);
							}
						}
					}
				}
				catch(ArgumentException e)
				{
					// System.Drawing raises ArgumentException for a file it cannot read as an
					// image; that case becomes Failed without being logged.
					return new ReactivCacheResult(ReactivCacheStatus.Failed, null, ReactivCacheOperation.Create);
				}
				catch(OperationCanceledException e)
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

        #endregion
    }
}
