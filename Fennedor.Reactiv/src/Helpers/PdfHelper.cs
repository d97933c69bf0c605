using System;
using System.Windows.Media.Imaging;
using Fennedor.Helpers;
using Spire.Pdf.Graphics;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>PDF pages as WPF bitmaps through Spire.PDF (ReactivCacheCreatorPdf's first thumbnail path).</summary>
    public static class PdfHelper
    {
        /// <summary>
        /// The first page of the PDF as a frozen bitmap at Spire's own size; null when Spire cannot
        /// render it (the caller then renders with Pdfium).
        /// </summary>
        public static BitmapSource GenSpireBitmap(string src)
        {
            try
            {
                using (var pdfDoc = new Spire.Pdf.PdfDocument(src))
                {
                    if (pdfDoc.Pages.Count == 0)
                        return null;
                    using (var image = pdfDoc.SaveAsImage(0, PdfImageType.Bitmap))
                    {
                        if (image == null)
                            return null;
                        return ImageHelper.GetBitmapImage(image);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
