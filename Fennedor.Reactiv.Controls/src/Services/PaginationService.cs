/*
 * Exports a canvas of scatter-view items and ink strokes to a multi-page PDF, one PDF page for
 * each page rectangle passed to CreatePDF. CreatePDF first computes working pixel widths from all
 * page rectangles, grouped by pagination ratio or shared by custom pages. For each page it then
 * calls AddPdfPage, ScalingPage, DrawScatterViewItems and DrawStrokes in that order. These calls
 * share the pdf, gfx and ScalingFactor fields, so the drawing methods work only while CreatePDF
 * has a document and a page open. Item drawing renders or copies each item into a bitmap, writes
 * it to a temp image file and places that file on the page. The finished document is saved to a
 * temp file and handed to a save dialog.
 */
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fennedor.Helpers;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Services.Pagination;
using Fennedor.Reactiv.Controls.Spreadsheet;
using Fennedor.Reactiv.Controls.Viewer;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.Views;
using Fennedor.Services;
using Point = System.Windows.Point;
using File = Fennedor.Helpers.IO.File;
using Directory = Fennedor.Helpers.IO.Directory;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Page Utility Service. Gets all children of visual tree and adds them to pages. Gets all strokes of scribble canvas and adds them to pages.
    ///  Scales overall view to fit each individual page.
    /// </summary>
    public class PaginationService : IDisposable, IEnableLogger
    {
        /// <summary>
        /// Scatter view whose visual children are searched for ScatterViewItems that overlap each
        /// page rectangle.
        /// </summary>
        private ScatterView visualTree;
        /// <summary>
        /// Ink canvas whose strokes are filtered per page by ContainedStrokes and then drawn by
        /// DrawStrokes.
        /// </summary>
        private ScribbleCanvas visualTreeCanvas;
        private PlayerSettings settings;
        /// <summary>
        /// Disposed once in Dispose; the shown code adds nothing to it.
        /// </summary>
        private readonly CompositeDisposable disposables;

        /// <summary>
        /// Divisor applied after the 1.333 division to every position, size and pen width drawn on
        /// the current page. ScalingPage sets it once per page, so it must run before
        /// DrawScatterViewItems and DrawStrokes for that page.
        /// </summary>
        private double ScalingFactor = 1;
        /// <summary>
        /// Used only when every page is custom: it ends as the smallest page width found when each
        /// page's longer side is fitted to 2680, and every custom page is then scaled to this
        /// width.
        /// </summary>
        private double largestWorkingCustomWidthPixels = 2680;
        /// <summary>
        /// Working width per pagination ratio, indexed by (int)PagRatio and reset to 2680 on each
        /// export. Index 0 also serves as a marker: CreatePDF sets it to 0 once any non-custom page
        /// lowers its entry.
        /// </summary>
        private double[] largestWorkingNonCustomWidthPixelsList = { 2680, 2680, 2680, 2680, 2680, 2680, 2680, 2680, 2680, 2680, 2680, 2680, 2680, 2680, 2680, };
        /// <summary>
        /// Recomputed on each CreatePDF call; true only when every page has PaginationRatio.Custom,
        /// and it picks which width ScalingPage uses for custom and full-screen pages.
        /// </summary>
        private bool IsEverythingCustom = true;

        /// <summary>
        /// The document and the graphics of its current page live in fields so the per-page drawing
        /// methods can reach them; CreatePDF disposes both and sets them to null when it finishes.
        /// </summary>
        private PdfDocument pdf;
        private XGraphics gfx;
        /// <summary>
        /// Path of the temp image for the item being drawn, overwritten for each item.
        /// </summary>
        private string tempJpeg;
        /// <summary>
        /// Width used for custom and full-screen pages in a mixed export: the largest lowered ratio
        /// width, or 2680 when no ratio width was lowered.
        /// </summary>
        private double largestNonCustomWidthPixelsForCustom;

        public LibraryViewModel Library { get; private set; }

        /// <summary>
        /// Keeps the scatter view and the canvas for later exports and resolves the player settings
        /// and the library view model through the Splat locator.
        /// </summary>
        public PaginationService(ScatterView visualParent, ScribbleCanvas canvas)
        {
            visualTree = visualParent;
            visualTreeCanvas = canvas;
            // Settings are read in DrawStrokes to decide whether the default pen color is replaced
            // for the dark theme.
            settings = Locator.Current.GetService<PlayerSettings>();
            var drawingAttributes = canvas.DataContext;
            Library = Locator.Current.GetService<LibraryViewModel>();
            disposables = new CompositeDisposable();
        }

        /// <summary>
        /// Creates PDF with each page rect and ratio. Adds them to PDF engine and saves to file.
        /// </summary>
        public async Task CreatePDF(List<PagePDFClass> pageClasses, string pdfPath, Color? bgColor = null)
        {
            bool scatterItemsDrawSuccess = true;

            // The target folder is resolved once, before impersonation, and is used as the save
            // directory; the temp image folder is resolved again for each item.
            string folderPath = Fennedor.Reactiv.ViewModels.LibraryViewModel.GetCurrentFolderOrDefault(Library);
            // All work, including file access and both dialogs, runs inside the active user's
            // impersonation.
            await AppInfo.Instance.ActiveUser.Impersonate(async () =>
            {
                // Reset on each call, because the loop below can only switch it to false.
                IsEverythingCustom = true;
                // With no pages the method returns before a document is created, so no file is
                // written and no dialog or error box appears.
                if (pageClasses.Count < 1)
                {
                    return;
                }
                pdf = new PdfDocument();
                // Compression stays on for both the document and its content streams, which keeps
                // the size of the embedded images down.
                pdf.Options.NoCompression = false;
                pdf.Options.CompressContentStreams = true;

                // The first non-custom page is enough to switch to the per-ratio layout, so the
                // loop stops there.
                foreach (var klass in pageClasses)
                {
                    if (klass.PagRatio != PaginationRatio.Custom)
                    {
                        IsEverythingCustom = false;
                        break;
                    }
                }

                if(IsEverythingCustom)
                {
                    // Reset for each export, because the loop below can only lower the value.
                    largestWorkingCustomWidthPixels = 2680;
                    foreach (var currentPageClass in pageClasses)
                    {
                        double pageWidth =  612;
                        double pageHeight = 792;
                        // adjust for pdf viewer screen height
                        double adjustScalarWidth = currentPageClass.PagRect.Width / pageWidth;

                        // Multiplying 612 by (Width / 612) / 1.333 reduces to Width / 1.333; the
                        // same happens with 792 for the height, so neither constant affects the
                        // result.
                        pageWidth *= adjustScalarWidth / 1.333;

                        double adjustScalarHeight = currentPageClass.PagRect.Height / pageHeight;

                        pageHeight *= adjustScalarHeight / 1.333;
                        double pageMaxWidth = pageWidth / 2680;
                        double pageMaxHeight = pageHeight / 2680;
                        // The larger of the two ratios decides the fit, so pageWidth /
                        // lrgstScalarToFitIn2680 is the width once the longer side equals 2680. A
                        // 1920x1080 rectangle gives 2680, and a 1080x1920 rectangle gives
                        // 2680*1080/1920 = 1507.5.
                        double lrgstScalarToFitIn2680 = Math.Max(pageMaxWidth, pageMaxHeight);

                        // Only a smaller width replaces the current one, so after the loop every
                        // custom page shares the narrowest fitted width.
                        if ((pageWidth / lrgstScalarToFitIn2680) < largestWorkingCustomWidthPixels)
                        {
                            largestWorkingCustomWidthPixels = pageWidth / lrgstScalarToFitIn2680;
                        }
                    }
                }
                else
                {
                    // Entries left from an earlier export are set back to 2680 before this export
                    // lowers them.
                    for (int i = 0; i < largestWorkingNonCustomWidthPixelsList.Length; i++)
                    {
                        if (largestWorkingNonCustomWidthPixelsList[i] != 2680)
                        {
                            largestWorkingNonCustomWidthPixelsList[i] = 2680;
                        }
                    }

                    foreach (var currentPageClass in pageClasses)
                    {
                        // Custom pages are skipped here; their width is taken from
                        // largestNonCustomWidthPixelsForCustom below.
                        if (currentPageClass.PagRatio != PaginationRatio.Custom)
                        {
                            double pageWidth = 612;
                            double pageHeight = 792;
                            // adjust for pdf viewer screen height
                            double adjustScalarWidth = currentPageClass.PagRect.Width / pageWidth;

                            pageWidth *= (adjustScalarWidth / 1.333);

                            double adjustScalarHeight = currentPageClass.PagRect.Height / pageHeight;

                            pageHeight *= (adjustScalarHeight / 1.333);
                            double pageMaxWidth = pageWidth / 2680;
                            double pageMaxHeight = pageHeight / 2680;
                            double lrgstScalarToFitIn2680 = Math.Max(pageMaxWidth, pageMaxHeight);

                            // Same fitted-width arithmetic as the custom branch, kept per ratio.
                            // Landscape pages fit to exactly 2680 and leave their entry unchanged,
                            // because the comparison is strictly less than.
                            if (pageWidth / lrgstScalarToFitIn2680 < largestWorkingNonCustomWidthPixelsList[(int)currentPageClass.PagRatio])
                            {
                                // Zeroing index 0 marks that at least one ratio entry was lowered;
                                // the check below uses it to choose how the custom width is set.
                                if(largestWorkingNonCustomWidthPixelsList[0] != 0)
                                {
                                    largestWorkingNonCustomWidthPixelsList[0] = 0;
                                }
                                largestWorkingNonCustomWidthPixelsList[(int)currentPageClass.PagRatio] = pageWidth / lrgstScalarToFitIn2680;
                            }
                        }
                    }
                    // With the marker set, the custom width becomes the largest entry below 2680;
                    // the zero at index 0 can never win the comparison with 0. For example,
                    // entries 2680, 2680 and 1507.5 give 1507.5.
                    if (largestWorkingNonCustomWidthPixelsList[0] == 0)
                    {
                        largestNonCustomWidthPixelsForCustom = 0;
                        foreach (var width in largestWorkingNonCustomWidthPixelsList)
                        {
                            if (width != 2680 && width > largestNonCustomWidthPixelsForCustom)
                            {
                                largestNonCustomWidthPixelsForCustom = width;
                            }
                        }
                    }
                    else
                    {
                        // No entry was lowered, so custom and full-screen pages get the full 2680
                        // width.
                        largestNonCustomWidthPixelsForCustom = 2680;
                    }
                    
                }

                // Each page runs these steps in this order: AddPdfPage creates gfx, ScalingPage
                // sets the page size and ScalingFactor, and the two drawing calls then use both.
                foreach (var currentPageClass in pageClasses)
                {
                    AddPdfPage();
                    // Reset before ScalingPage so the previous page's factor is not reused.
                    ScalingFactor = 1;
                    ScalingPage(currentPageClass.PagRect, currentPageClass.PagRatio, currentPageClass.PagOrientation, currentPageClass.IsFullScreen);
                    // A failure on any page keeps the flag false, so the error box is shown after
                    // the save.
                    scatterItemsDrawSuccess &= await DrawScatterViewItems(currentPageClass.PagRect);
                    // Strokes are drawn after the items, so ink lies on top of item images on the
                    // page.
                    var strokesOnThisPage = ContainedStrokes(currentPageClass.PagRect);
                    DrawStrokes(strokesOnThisPage, currentPageClass.PagRect);
                }

                try
                {
                    // save with temp file
                    string savePath = Path.Combine(folderPath, pdfPath + ".pdf");
                    if (!Directory.Exists(folderPath))
                    {
                        await Directory.CreateDirectoryAsync(folderPath);
                    }
                    // The PDF is written to a temp path derived from the final save path; the
                    // dialog receives that temp path together with the target name and folder.
                    string tmpFileName = File.GetTempFilePath(savePath);
                    pdf.Save(tmpFileName);

                    // The dialog view model gets the temp file, the file name without the .pdf
                    // extension and the folder, with an empty error message.
                    var saveDialog = new PaginationSaveDialogViewModel();

                    saveDialog.TempFilePath = tmpFileName;
                    saveDialog.SaveFileName = pdfPath;
                    saveDialog.SaveDirectory = folderPath;
                    saveDialog.ErrorMessage = string.Empty;
                    await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync(saveDialog);
                }
                catch (Exception e)
                {
                    // Failures while creating the folder, saving or showing the dialog are only
                    // logged at Info level, and the code below still runs.
                    this.Log().Info(e, e.Message);
                }
                // The document is disposed and both fields are cleared on every path through the
                // try block, so any later drawing call has no document until the next export.
                pdf.Dispose();
                if (gfx != null)
                    gfx.Dispose();
                pdf = null;
                gfx = null;

                // The error box reports only item-drawing failures; save errors reach nothing but
                // the log.
                if(!scatterItemsDrawSuccess)
                {
                    await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving"), StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Error, true);
                }
            });
            
        }

        /// <summary>
        /// Adds page to PDF document with proper size settings.
        /// </summary>
        public void AddPdfPage()
        {
            // Adds a page of PDFsharp's default size and replaces gfx with a graphics object for
            // it; ScalingPage then resizes this page.
            gfx = XGraphics.FromPdfPage(pdf.AddPage()); // xgraphics = from pdf page, with default size
        }

        /// <summary>
        /// Scales factor of PDF page based on screen size and width. Uses hardcoded factors for different paginationRatios. scalingFactor is a variable (set to max)
        /// when we want to make custom sized pages.
        /// </summary>
        public void ScalingPage(Rect pageRectangle, PaginationRatio pagRatio, PageOrientation pagOrientation, bool isFullScreen)
        {
            // Width / PdfPage.Width multiplied back by PdfPage.Width cancels out, so the page
            // width becomes rectangle width / 1.333 whatever the default page size is. The height
            // is handled the same way.
            var width = (pageRectangle.Width / gfx.PdfPage.Width);
            gfx.PdfPage.Width = gfx.PdfPage.Width * (width / (1.333)); // 1.333 seems to be a magic number maybe DPI related
            var height = (pageRectangle.Height / gfx.PdfPage.Height);
            gfx.PdfPage.Height = gfx.PdfPage.Height * (height / (1.333));
            // Full-screen and custom pages use a width shared across pages, while ratio pages use
            // the width stored for their ratio.
            if (isFullScreen || pagRatio == PaginationRatio.Custom)
            {
                if (IsEverythingCustom)
                {
                    // Dividing by this factor below makes the final page width equal to
                    // largestWorkingCustomWidthPixels. For a 1920x1080 rectangle and a working
                    // width of 1507.5: 1440.4 / 1507.5 gives a factor of about 0.955, so the page
                    // becomes 1507.5 by about 848.
                    ScalingFactor = gfx.PdfPage.Width / largestWorkingCustomWidthPixels;
                }
                else
                {
                    // try to keep widths to be constant when printing full screen or custom sized pages
                    ScalingFactor = gfx.PdfPage.Width / largestNonCustomWidthPixelsForCustom;
                    // Caps the height at 2680. A 1000x2000 rectangle with a working width of 2680
                    // first gives a factor of about 0.28 and a height of 5360, so the factor is
                    // recomputed from the height, giving a 1340x2680 page.
                    if (gfx.PdfPage.Height / ScalingFactor > 2680)  // also make sure does not go over 2680 in height, might happen if ratios of views are weird
                    {
                        ScalingFactor = gfx.PdfPage.Height / 2680;
                    }
                }
            }
            else
            {
                // The page takes the working width of its ratio, and its height follows the same
                // factor.
                ScalingFactor = gfx.PdfPage.Width / largestWorkingNonCustomWidthPixelsList[(int)pagRatio];
            }
            
            // From here on the page is measured in working pixels, and every drawn coordinate must
            // be divided by 1.333 and by ScalingFactor to match.
            gfx.PdfPage.Width = gfx.PdfPage.Width / ScalingFactor;  // scaling to max width
            gfx.PdfPage.Height = gfx.PdfPage.Height / ScalingFactor;
        }

        /// <summary>
        /// iterates through all scatter view items and desides if is contained within current pdf page boundaries. 
        /// if yest, get item properties with respect to current page boundaries, etc.
        /// then determines what type of scatter view item it is (image, video, etc.)
        /// takes a screenshot of the item and draws via DrawScatterViewItemAsync
        /// </summary>
        /// <param name="currentPage"></param>
        public Task<bool> DrawScatterViewItems(Rect currentPage)
        {
            // The body runs through UIThreadHelper.RunAsync, and the result reports whether every
            // overlapping item was drawn without an exception.
            return UIThreadHelper.RunAsync(async () => {
                try
                {
                    foreach (var currentScatterViewItem in VisualTreeLinq.FindVisualChildren<ScatterViewItem>(visualTree))
                    {
                        // The item's render transform is applied to its local size so that the
                        // overlap test uses canvas coordinates.
                        Rect itemBounds = currentScatterViewItem.RenderTransform.TransformBounds(new Rect(currentScatterViewItem.RenderSize));
                        // Items only partly on the page are drawn too; the parts outside fall
                        // beyond the page edge, and an item spanning two pages is drawn on both.
                        if (itemBounds.IntersectsWith(currentPage))
                        {
                            double transformX = 0;
                            double transformY = 0;
                            double scaleX = 1;
                            double scaleY = 1;
                            double rotation = 0;
                            transformX = currentScatterViewItem.PositionX;
                            transformY = currentScatterViewItem.PositionY;
                            rotation = currentScatterViewItem.Rotation;
                            scaleX = currentScatterViewItem.ScaleX;
                            scaleY = currentScatterViewItem.ScaleY;
                             
                            // Save and Restore bracket each item, so its translate, scale and
                            // rotate transforms do not build up across items.
                            gfx.Save();
                            // Position relative to the page, converted like the strokes. With
                            // PositionX 500, page X 0 and a factor of 0.955, the item starts about
                            // 392.8 units from the left edge.
                            gfx.TranslateTransform((transformX - currentPage.X) / 1.333 / ScalingFactor, (transformY - currentPage.Y) / 1.333 / ScalingFactor);
                            // The item's own scale is divided by the page factor;
                            // DrawScatterViewItemAsync then draws the bitmap at ActualWidth /
                            // 1.333, so its size is converted the same way as positions.
                            gfx.ScaleTransform(scaleX / ScalingFactor, scaleY / ScalingFactor);
                            // Rotation comes after the translation and scale, so the item turns
                            // about its translated origin.
                            gfx.RotateTransform(rotation);

                            var dataContext = currentScatterViewItem.DataContext;

                            // NOTE: using createBitmap methods always crashes the app since everything has to be on the same thread with Direct3dInterop
                            if (dataContext is ImageViewModel)
                            {
                                // Image items use the bitmap already shown in the PART_Image
                                // element, so nothing is rendered.
                                Image currentImage = VisualUtility.FindChild(currentScatterViewItem, "PART_Image") as Image;
                                BitmapSource imageSource = currentImage.Source as BitmapSource;
                                await DrawScatterViewItemAsync(currentScatterViewItem, imageSource);
                            }
                            else if (dataContext is VideoItemViewModel)
                            {
                                VideoItemControl videoControl = currentScatterViewItem.PART_Content.Content as VideoItemControl;
                                // Controls are hidden while the content is rendered, so they do
                                // not appear in the capture, and are shown again after drawing.
                                videoControl.ShowControls = false;

                                // At 96 dpi the bitmap has one pixel per device-independent unit
                                // of the item's size.
                                RenderTargetBitmap rtb = new RenderTargetBitmap((int)currentScatterViewItem.ActualWidth, (int)currentScatterViewItem.ActualHeight, 96, 96, PixelFormats.Default);
                                rtb.Render(currentScatterViewItem.PART_Content);
                                rtb.Freeze();
                                await DrawScatterViewItemAsync(currentScatterViewItem, rtb);
                                videoControl.ShowControls = true;
                            }
                            else if (dataContext is DocumentViewModel)
                            {
                                // The slider grid is hidden for the duration of the capture and
                                // restored after drawing.
                                DocumentControl documentControl = currentScatterViewItem.PART_Content.Content as DocumentControl;
                                documentControl.SliderGrid.Visibility = Visibility.Hidden;

                                var currentContentControl = VisualUtility.FindChild(currentScatterViewItem, "PART_CurrentItem") as ContentControl;
                                var currentDocPage = currentContentControl.Content as DocPage;
                                Image currentImage = currentDocPage.xPage;
                                BitmapSource sourceImage = currentImage.Source as BitmapSource;
                                // The DPI is chosen so the render target keeps the source image's
                                // full pixel size over the item's displayed size. A
                                // 2000-pixel-wide page shown 500 units wide gives 384 dpi.
                                var widthDpi = (sourceImage.PixelWidth / currentScatterViewItem.ActualWidth) * 96;
                                var heightDpi = (sourceImage.PixelHeight / currentScatterViewItem.ActualHeight) * 96;

                                RenderTargetBitmap rtb = new RenderTargetBitmap(sourceImage.PixelWidth, sourceImage.PixelHeight, widthDpi, heightDpi, PixelFormats.Default);
                                rtb.Render(currentImage);
                                rtb.Freeze();
                                await DrawScatterViewItemAsync(currentScatterViewItem, rtb);
                                documentControl.SliderGrid.Visibility = Visibility.Visible;
                            }
                            else if (dataContext is WebViewModel)
                            {
                                var webCtrl = currentScatterViewItem.PART_Content.Content as SimpleWebControl;
                                var webImg = VisualUtility.FindChild(webCtrl, "PART_image") as Image;
                                var imgSrc = webImg.Source as BitmapSource;
                                // A frozen clone of the displayed web image is drawn instead of
                                // the live source.
                                BitmapSource imgWeb = imgSrc.Clone();
                                imgWeb.Freeze();
                                await DrawScatterViewItemAsync(currentScatterViewItem, imgWeb);
                            }
                            else if (dataContext is StickyNoteViewModel)
                            {
                                // Sticky notes, screen-mirror, webcam and spreadsheet items are
                                // rendered from PART_Content at 96 dpi, sized from the item or
                                // from the hosted view.
                                RenderTargetBitmap rtb = new RenderTargetBitmap((int)currentScatterViewItem.ActualWidth, (int)currentScatterViewItem.ActualHeight, 96, 96, PixelFormats.Default);
                                rtb.Render(currentScatterViewItem.PART_Content);
                                rtb.Freeze();
                                await DrawScatterViewItemAsync(currentScatterViewItem, rtb);
                            }
                            else if (dataContext is Fennedor.Reactiv.ViewModels.ScreenMirrorConnectionViewModel)
                            {
                                var screenMirrorCtrl = currentScatterViewItem.PART_Content.Content as ScreenMirrorConnectionView;

                                RenderTargetBitmap rtb = new RenderTargetBitmap((int)screenMirrorCtrl.ActualWidth, (int)screenMirrorCtrl.ActualHeight, 96, 96, PixelFormats.Default);
                                rtb.Render(currentScatterViewItem.PART_Content);
                                rtb.Freeze();
                                await DrawScatterViewItemAsync(currentScatterViewItem, rtb);
                            }
                            else if (dataContext is Fennedor.Reactiv.ViewModels.WebcamConnectionViewModel)
                            {
                                var webcamCtrl = currentScatterViewItem.PART_Content.Content as WebcamConnectionView;

                                RenderTargetBitmap rtb = new RenderTargetBitmap((int)webcamCtrl.ActualWidth, (int)webcamCtrl.ActualHeight, 96, 96, PixelFormats.Default);
                                rtb.Render(currentScatterViewItem.PART_Content);
                                rtb.Freeze();
                                await DrawScatterViewItemAsync(currentScatterViewItem, rtb);
                            }
                            else if (dataContext is SpreadsheetViewModel)
                            {
                                var spreadView = currentScatterViewItem.PART_Content.Content as SpreadsheetView;

                                RenderTargetBitmap rtb = new RenderTargetBitmap((int)spreadView.ActualWidth, (int)spreadView.ActualHeight, 96, 96, PixelFormats.Default);
                                rtb.Render(currentScatterViewItem.PART_Content);
                                rtb.Freeze();
                                await DrawScatterViewItemAsync(currentScatterViewItem, rtb);
                            }
                            // Any other data context type is skipped: the transforms are pushed
                            // and popped with nothing drawn.
                            gfx.Restore();
                        }
                    }
                    // Reached only when no item threw. An exception from any item ends the loop,
                    // so the rest of the page's items are not drawn, and the method returns false.
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Determines if stroke is contained within bounds of current page. Returns stroke collection of valid strokes
        /// </summary>
        /// <param name="pageRect"></param>
        public StrokeCollection ContainedStrokes(Rect pageRect)
        {
            // Collects the canvas strokes whose bounding box overlaps the page, so a stroke
            // crossing a page edge is drawn on every page it touches.
            var currentPageStrokes = new StrokeCollection();
            foreach (var item in visualTreeCanvas.GetStrokes())
            {
                if (item.GetBounds().IntersectsWith(pageRect))
                {
                    currentPageStrokes.Add(item);
                }
            }
            return currentPageStrokes;
        }

        /// <summary>
        /// Gets attributes of each stroke, then draws each individual point (square) of the stroke. Takes care of color, height, width, transform, and
        /// rotation. 
        /// </summary>
        private void DrawStrokes(StrokeCollection strokes, Rect page)
        {
            // Each stroke is drawn as one polyline through its thinned Bezier stylus points, with
            // the pen width and color taken from its drawing attributes. The brush, paths and pens
            // are reused across strokes, and their color and width are reset for each stroke.
            XSolidBrush strokeBrush = new XSolidBrush(XColor.FromArgb(255, 0, 0, 255));
            Stroke stroke = null;
            StylusPointCollection pts = null;
            XGraphicsPath pointSizePath = null;
            bool isHighLighter = false;
            bool isFountain = false;
            bool isLaserScribble = false;

            //https://codereview.stackexchange.com/questions/2149/homemade-smoothed-highlighter-pen-solved
            XPen penHighLighter = new XPen(XColor.FromKnownColor(XKnownColor.Red), 0.1);
            XPen penDrawStroke = new XPen(XColor.FromKnownColor(XKnownColor.Blue), 0.1);

            for (int i = 0; i < strokes.Count; i++)
            {
                stroke = strokes.ElementAt(i);

                var col = stroke.DrawingAttributes.Color;
                // In the dark theme the default pen color is replaced by black; every other color
                // is kept as drawn.
                if (col.Equals(AppInfo.Instance.DefaultScribblePenColor) && settings.IsDarkTheme)
                {
                    col = Color.FromRgb(0x00, 0x00, 0x00);
                }

                strokeBrush.Color = XColor.FromArgb(col.A, col.R, col.G, col.B); // will either be default color or current color in window
                // Draw the points that make up the stroke.
                pts = stroke.GetBezierStylusPoints();
                // The drawing attribute height sets the stroke thickness: the pen width and the
                // quad half-widths come from it.
                double scale = stroke.DrawingAttributes.Height;  // need height due to highlighter
                pointSizePath = new XGraphicsPath();
                XGraphicsPath highlighterFill = new XGraphicsPath();
                XGraphicsPath highlighterFillTEST = new XGraphicsPath();
                XGraphicsPath ribbonPath = new XGraphicsPath();

                // set stroke type
                isHighLighter = false;
                isFountain = false; // currently not implemented
                isLaserScribble = false;
                if (scale - stroke.DrawingAttributes.Width != 0)
                {
                    isHighLighter = false;
                }

                // foreach point in scribble, build square (2 points) and drawpath.
                // from 2 points, make into polygon
                List<Point> poly = new List<Point>();
                bool skipFlag = false;
                // Pen width is converted like the coordinates. A height of 4 with a factor of 1
                // gives about 3.0 units.
                penDrawStroke.Width = (scale / (1.333)) / ScalingFactor;
                penDrawStroke.Color = XColor.FromArgb(col.A, col.R, col.G, col.B);
                // Runs once per segment between consecutive points, so a stroke with a single
                // point builds no path and draws nothing.
                for (int j = 0; j < pts.Count - 1; j++)
                {
                    // when stylus still, and moving textbox, pressure factor is 0.8 making for small items that look odd
                    // when scale is 30 for example, we will set pressure factor to be minimum of 0.2
                    float pressureFactor = (pts[j].PressureFactor * 0.8f) + 0.2f;
                    float pressureFactorNext = (pts[j + 1].PressureFactor * 0.8f) + 0.2f;
                    // The pressure mapping above turns 0..1 into 0.2..1.0, so a height of 10 with
                    // pressure 0.5 gives a width of 6, and a stroke never shrinks below a fifth of
                    // its height.
                    double halfWidth = (pressureFactor * scale);
                    double halfWidthNext = (pressureFactorNext * scale);

                    // Points move into page coordinates by subtracting the page origin, dividing
                    // by 1.333 and then by ScalingFactor, the same conversion the item transforms
                    // use.
                    double x1 = (pts.ElementAt(j).X - page.X) / 1.333;
                    double y1 = (pts.ElementAt(j).Y - page.Y) / 1.333;
                    double x2 = (pts.ElementAt(j + 1).X - page.X) / 1.333;
                    double y2 = (pts.ElementAt(j + 1).Y - page.Y) / 1.333;
                    x1 /= ScalingFactor;
                    y1 /= ScalingFactor;
                    x2 /= ScalingFactor;
                    y2 /= ScalingFactor;
                    var x1x2Delta = Math.Abs(x2 - x1);
                    var y1y2Delta = Math.Abs(y2 - y1);

                    // Thins the polyline: a point is kept when it moves more than 0.5 units on
                    // either axis, when the previous point was dropped, or when it starts the
                    // first or the last segment. This means two points in a row are never dropped.
                    if (((x1x2Delta > 0.5) || (y1y2Delta > 0.5)) || skipFlag || (pts.Count - 2) == j || j == 0)
                    {
                        poly.Add(new Point(x1, y1));
                        skipFlag = false;
                        // The end point of the last segment is added only here, so with two stylus
                        // points the list holds both and the line is drawn.
                        if (j == pts.Count - 2)
                        {
                            poly.Add(new Point(x2, y2));
                        }
                    }
                    else
                    {
                        skipFlag = true;
                    }

                    // Points 1 and 2 lie half a width above and below the start point, and points
                    // 3 and 4 do the same at the end point, using the next point's pressure there.
                    Point point1 = new Point(x1, y1 - (halfWidth / 2));
                    Point point2 = new Point(x1, y1 + (halfWidth / 2));
                    Point point3 = new Point(x2, y2 + (halfWidthNext / 2));
                    Point point4 = new Point(x2, y2 - (halfWidthNext / 2));
                    var angleDelta = x2 - x1;
                    // Segment direction in radians. A segment going straight down the page, where
                    // y grows, gives pi/2.
                    var angleTheta = Math.Atan2(y2 - y1, angleDelta);

                    var p1y = point1.Y;
                    var p12dY = point2.Y - point1.Y;
                    var p34dY = point3.Y - point4.Y;

                    // Each corner rotates about its own end point by the segment angle, so the
                    // quad lines up with the segment. At pi/2, point1 at (x1, y1 - h/2) becomes
                    // (x1 + h/2, y1).
                    point1 = RotatePoint((float)x1, (float)y1, angleTheta, point1);
                    point2 = RotatePoint((float)x1, (float)y1, angleTheta, point2);
                    point3 = RotatePoint((float)x2, (float)y2, angleTheta, point3);
                    point4 = RotatePoint((float)x2, (float)y2, angleTheta, point4);

                    // The widths are taken before rotation, so they stay true widths whatever the
                    // segment angle.
                    double p12midY = p12dY / 2.0;
                    double p34midY = p34dY / 2.0;

                    // The first segment adds a round cap whose diameter is the end point's width.
                    if (j == 0 && !isLaserScribble) // first point
                    {
                        pointSizePath.AddEllipse(x1 - p34midY, y1 - p34midY, p34dY, p34dY); // begin ellipse wiith radius of mid width like fountain styl
                    }

                    if (isHighLighter)
                    {
                        var focusWidth = p34midY * 0.333;
                        // The ellipse offset grows with the sine of the angle: zero for horizontal
                        // segments and the full focus width for vertical ones.
                        var scalarForWidth = FindEllipseXValue(focusWidth, angleTheta);
                        var focusPoint1 = new Point(x1, y1);
                        var focusX1 = new Point();
                        focusX1.Y = point2.Y;
                        focusX1.X = point2.X + scalarForWidth * 2;
                        var movementX1 = Math.Abs(focusX1.X - point2.X);
                        var focusPoint2 = new Point(x2, y2);
                        var focusX2 = new Point();
                        focusX2.Y = point3.Y;
                        var nextWidth = p12midY * 0.333;
                        var scalarForWidthNext = FindEllipseXValue(nextWidth, angleTheta);
                        focusX2.X = point3.X + scalarForWidthNext * 2;
                        var movementX2 = Math.Abs(focusX2.X - point3.X);
                        if (angleTheta < 0)
                        {
                            point2.X -= movementX1;
                            point1.X += movementX1;
                            point3.X -= movementX2;
                            point4.X += movementX2;
                        }
                        else
                        {
                            point2.X += movementX1;
                            point1.X -= movementX1;
                            point3.X += movementX2;
                            point4.X -= movementX2;
                        }
                        pointSizePath.AddPath(CreatePolygon(point1, point2, point3, point4), true);
                        pointSizePath.AddEllipse(x1 - (p34dY / 2.0) + (p34dY * 0.333), y1 - (p34dY / 2.0), (p34dY * 0.333), p34dY);

                        if (isFountain || isLaserScribble)
                        {
                            gfx.DrawPath(penDrawStroke, CreatePolygon(point1, point2, point3, point4));
                        }
                        if (isFountain || isHighLighter)
                        {
                            var yManipulation = new XGraphicsPath();
                            yManipulation.AddEllipse(x1 - p34midY + (p34dY * 0.333), y1 - p34midY, p34dY * 0.333, p34dY);
                            gfx.DrawPath(penHighLighter, yManipulation); // factor in angled y change here
                        }
                    }
                    else
                    {
                        // Adds the segment quad plus a circle at the start point to the outline
                        // path; the filled union relies on the winding fill mode set below.
                        pointSizePath.AddPath(CreatePolygon(point1, point2, point3, point4), true);
                        pointSizePath.AddEllipse(x1 - p12midY, y1 - p12midY, p12dY, p12dY);

                        if (isFountain || isLaserScribble)
                        {
                            gfx.DrawPath(penDrawStroke, CreatePolygon(point1, point2, point3, point4));

                        }
                        if (isFountain || isHighLighter)
                        {
                            XGraphicsPath yManipulation;
                            yManipulation = new XGraphicsPath();
                            yManipulation.AddEllipse(x2 - p12midY, y2 - p12midY, p12dY, p12dY);
                            gfx.DrawPath(penHighLighter, yManipulation);
                            yManipulation = new XGraphicsPath();
                            yManipulation.AddEllipse(x1 - p12midY, y1 - p12midY, p12dY, p12dY);
                            gfx.DrawPath(penDrawStroke, yManipulation);

                        }
                    }
                }

                // For plain strokes the final output is a single polyline through the thinned
                // points, drawn with the pen width and color set above.
                if (!isHighLighter && !isFountain && !isLaserScribble)
                {
                    pointSizePath.FillMode = XFillMode.Winding; // overlapping polygons union

                    // At least two points are needed for a line, and the list is cleared after
                    // drawing for the next stroke.
                    if (poly.Count > 1) // remove if no fill added
                    {
                        Point[] pointsArray;
                        pointsArray = poly.ToArray();
                        gfx.DrawLines(penDrawStroke, pointsArray.Select(p => new XPoint(p.X, p.Y)).ToArray());
                        poly.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Draws scatter view item based on its results from DrawScatterViewItems.
        /// </summary>
        /// <param name="currentScatterViewItem"></param>
        /// <param name="imgSrc"></param>
        /// <returns></returns>
        private async Task DrawScatterViewItem(ScatterViewItem currentScatterViewItem, BitmapSource imgSrc)
        {
            // Does the same work as DrawScatterViewItemAsync: it returns early unless the item is
            // a MediaItemViewModel with a usable file name, an existing source and a non-zero
            // size, and otherwise draws the bitmap through a temp file at the origin of the
            // caller's current transform.
            var mivm = currentScatterViewItem.DataContext as MediaItemViewModel;
            if (mivm != null)
            {
                var itemName = Path.GetFileName(mivm.AbsolutePath);
                if (String.IsNullOrEmpty(itemName))
                    return;
                if (mivm.SourceFileMissing)
                {
                    // Temp file missing, do not write to pdf document
                    return;
                }
                if (currentScatterViewItem.DataContext is DocumentViewModel)
                {
                    itemName += "_Page-" + ((currentScatterViewItem.Content as DocumentViewModel).CurrentPage).ToString();
                }

                if (currentScatterViewItem.ActualWidth < 1 || currentScatterViewItem.ActualHeight < 1)
                    return;

                // bitmap checks for item content cropping with cacheing
                BitmapSource imgToDraw;
                double sourceCropX, sourceCropY;
                int trueWidth;
                int trueHeight;
                CroppedBitmap croppedBmp;

                // Content zoomed in inside the item is cropped to its visible part and scaled back
                // up, as traced in DrawScatterViewItemAsync.
                if (currentScatterViewItem.CurrentScale > 1)
                {
                    var contentTransform = currentScatterViewItem.PART_Content.RenderTransform as MatrixTransform;
                    sourceCropX = (contentTransform.Value.OffsetX / currentScatterViewItem.CurrentScale) * -1 * (imgSrc.PixelWidth / currentScatterViewItem.ActualWidth);
                    sourceCropY = (contentTransform.Value.OffsetY / currentScatterViewItem.CurrentScale) * -1 * (imgSrc.PixelHeight / currentScatterViewItem.ActualHeight);
                    sourceCropX = Math.Max(sourceCropX, 1);
                    sourceCropY = Math.Max(sourceCropY, 1);

                    trueWidth = (int)(Math.Max(imgSrc.PixelWidth / currentScatterViewItem.CurrentScale, 1));
                    trueHeight = (int)(Math.Max(imgSrc.PixelHeight / currentScatterViewItem.CurrentScale, 1));

                    croppedBmp = new CroppedBitmap(imgSrc, new Int32Rect((int)sourceCropX, (int)sourceCropY, trueWidth, trueHeight));
                    imgToDraw = new TransformedBitmap(croppedBmp, new ScaleTransform(currentScatterViewItem.CurrentScale, currentScatterViewItem.CurrentScale));
                    imgToDraw.Freeze();
                }
                else
                {
                    imgToDraw = imgSrc;
                }

                // alpha channel check to print PNG files properly if so. Only works on PNG filetypes right now
                bool imageHasAlphaChannel = false;
                // The alpha scan reads the source bitmap, not the cropped one, and only runs for
                // PNG files.
                if (ReactivSuite.IsPngFile(mivm.AbsolutePath))
                {
                    var sourceImageSource = imgSrc;
                    int stride = sourceImageSource.PixelWidth * 4;
                    byte[] pixels = new byte[sourceImageSource.PixelHeight * stride];
                    sourceImageSource.CopyPixels(pixels, stride, 0);

                    bool foundAlphaChannel = false;
                    for (var y = 0; y < sourceImageSource.PixelHeight; y++)
                    {
                        if (foundAlphaChannel)
                            break;
                        for (var x = 0; x < sourceImageSource.PixelWidth; x++)
                        {
                            var pixelIndex = y * stride + 4 * x;
                            var blue = pixels[pixelIndex + 0];
                            var green = pixels[pixelIndex + 1];
                            var red = pixels[pixelIndex + 2];
                            var alpha = pixels[pixelIndex + 3];
                            if (alpha < 255)
                            {
                                foundAlphaChannel = true;
                                imageHasAlphaChannel = true;
                                break;
                            }
                        }
                    }

                }

                // Temp images go into the "_$" folder under the current library folder.
                string pdfTempFolder = Path.Combine(Fennedor.Reactiv.ViewModels.LibraryViewModel.GetCurrentFolderOrDefault(Library), "_$");
                string tmpFolder = $"Temp_{itemName}";
                tempJpeg = Path.Combine(pdfTempFolder, tmpFolder) + ".jpg";

                if (File.Exists(tempJpeg))
                {
                    await File.DeleteAsync(tempJpeg);
                }

                if (imageHasAlphaChannel && ReactivSuite.IsPngFile(mivm.AbsolutePath))
                {
                    var encoder = new PngBitmapEncoder();
                    var imageFrame = BitmapFrame.Create(imgToDraw);
                    imageFrame.Freeze();
                    encoder.Frames.Add(imageFrame);
                    using (var stream = File.Create(tempJpeg))
                    using (var streamWeakWrapper = new WeakReferenceStream(stream))
                    {
                        // save as lossless image save PNG to preserve alpha channel
                        encoder.Save(streamWeakWrapper);
                    }
                }
                else
                {
                    // save as lossy jpeg
                    JpegBitmapEncoder jpgEncoder = new JpegBitmapEncoder();
                    jpgEncoder.QualityLevel = 70; // should be high enough in qualit to look not bad, but still small in size. pdfsharp subsets just the visible portions of the image
                    var imageFrame = BitmapFrame.Create(imgToDraw);
                    imageFrame.Freeze();
                    jpgEncoder.Frames.Add(imageFrame);
                    using (var stream = File.Create(tempJpeg))
                    using (var streamWeakWrapper = new WeakReferenceStream(stream))
                    {
                        jpgEncoder.Save(streamWeakWrapper);
                    }
                }

                // force load and decode the temporary file fully
                BitmapImage tempBitmapImage = new BitmapImage();
                tempBitmapImage.BeginInit();
                tempBitmapImage.UriSource = new Uri(tempJpeg);
                tempBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                tempBitmapImage.EndInit();
                tempBitmapImage.Freeze();

                var xImage = XImage.FromFile(tempJpeg);
                xImage.Interpolate = false; // Turns off bi-linear interpolation. Looks better

                gfx.SmoothingMode = XSmoothingMode.HighQuality;

                gfx.DrawImage(xImage, 0, 0, currentScatterViewItem.ActualWidth / 1.333, currentScatterViewItem.ActualHeight / 1.333);
                xImage.Dispose();
                await File.DeleteAsync(tempJpeg); // need this temporary jpeg or PNG file for images, can delete afterwards when done
            }
        }

        /// <summary>
        /// Async version of DrawScatterViewItems.
        /// Draws scatter view item based on its results from DrawScatterViewItems.
        /// </summary>
        /// <param name="currentScatterViewItem"></param>
        /// <param name="imgSrc"></param>
        /// <returns></returns>
        private async Task DrawScatterViewItemAsync(ScatterViewItem currentScatterViewItem, BitmapSource imgSrc)
        {
            // Draws a captured item bitmap into the current PDF page. It does this by writing the
            // bitmap to a temp file, loading that file as an XImage and drawing it at the origin
            // of the transform DrawScatterViewItems has set, so it must only be called between
            // that method's Save and Restore.
            var mivm = currentScatterViewItem.DataContext as MediaItemViewModel;
            if (mivm != null)
            {
                var itemName = Path.GetFileName(mivm.AbsolutePath);
                if (string.IsNullOrEmpty(itemName))
                    return;
                if (mivm.SourceFileMissing)
                {
                    // Temp file missing, do not write to pdf document
                    return;
                }
                // Adding the page number gives each document page its own temp file name.
                if (currentScatterViewItem.DataContext is DocumentViewModel)
                {
                    itemName += "_Page-" + ((currentScatterViewItem.Content as DocumentViewModel).CurrentPage).ToString();
                }

                // Items smaller than one unit in either direction are skipped; this also keeps the
                // divisions by ActualWidth and ActualHeight below away from zero.
                if (currentScatterViewItem.ActualWidth < 1 || currentScatterViewItem.ActualHeight < 1)
                    return;

                // bitmap checks for item content cropping with cacheing
                BitmapSource imgToDraw;
                double sourceCropX, sourceCropY;
                int trueWidth;
                int trueHeight;
                CroppedBitmap croppedBmp;

                // A scale above 1 means the content is zoomed inside the item, so only the visible
                // region of the bitmap is kept.
                if (currentScatterViewItem.CurrentScale > 1)
                {
                    var contentTransform = currentScatterViewItem.PART_Content.RenderTransform as MatrixTransform;
                    // Converts the content offset to source pixels. A 2000-pixel image shown 500
                    // units wide, zoomed by 2 with OffsetX -200, starts its crop at (200/2) * 4 =
                    // 400 pixels.
                    sourceCropX = (contentTransform.Value.OffsetX / currentScatterViewItem.CurrentScale) * -1 * (imgSrc.PixelWidth / currentScatterViewItem.ActualWidth);
                    sourceCropY = (contentTransform.Value.OffsetY / currentScatterViewItem.CurrentScale) * -1 * (imgSrc.PixelHeight / currentScatterViewItem.ActualHeight);
                    // Crop origins below 1 are raised to 1, so the crop never starts at pixel 0.
                    sourceCropX = Math.Max(sourceCropX, 1);
                    sourceCropY = Math.Max(sourceCropY, 1);

                    // The visible region is the full size divided by the zoom, at least one pixel:
                    // 2000 / 2 = 1000 in the example above.
                    trueWidth = (int)(Math.Max(imgSrc.PixelWidth / currentScatterViewItem.CurrentScale, 1));
                    trueHeight = (int)(Math.Max(imgSrc.PixelHeight / currentScatterViewItem.CurrentScale, 1));

                    croppedBmp = new CroppedBitmap(imgSrc, new Int32Rect((int)sourceCropX, (int)sourceCropY, trueWidth, trueHeight));
                    // Scaling the crop back up by the zoom gives the image about the same pixel
                    // size as the source, here 1000 * 2 = 2000.
                    imgToDraw = new TransformedBitmap(croppedBmp, new ScaleTransform(currentScatterViewItem.CurrentScale, currentScatterViewItem.CurrentScale));
                    imgToDraw.Freeze();
                }
                else
                {
                    imgToDraw = imgSrc;
                }

                // alpha channel check to print PNG files properly if so. Only works on PNG filetypes right now
                bool imageHasAlphaChannel = false;
                // Only PNG files are scanned; every other item is written as JPEG below.
                if (ReactivSuite.IsPngFile(mivm.AbsolutePath))
                {
                    var sourceImageSource = imgSrc;
                    // The buffer layout takes four bytes per pixel, read in blue, green, red,
                    // alpha order.
                    int stride = sourceImageSource.PixelWidth * 4;
                    byte[] pixels = new byte[sourceImageSource.PixelHeight * stride];
                    sourceImageSource.CopyPixels(pixels, stride, 0);

                    bool foundAlphaChannel = false;
                    for (var y = 0; y < sourceImageSource.PixelHeight; y++)
                    {
                        if (foundAlphaChannel)
                            break;
                        for (var x = 0; x < sourceImageSource.PixelWidth; x++)
                        {
                            var pixelIndex = y * stride + 4 * x;
                            var blue = pixels[pixelIndex + 0];
                            var green = pixels[pixelIndex + 1];
                            var red = pixels[pixelIndex + 2];
                            var alpha = pixels[pixelIndex + 3];
                            // The first pixel that is not fully opaque ends both loops; a fully
                            // opaque PNG is treated like any other image and saved as JPEG.
                            if (alpha < 255)
                            {
                                foundAlphaChannel = true;
                                imageHasAlphaChannel = true;
                                break;
                            }
                        }
                    }

                }

                // The temp path is built from the item's file name, so items with the same name
                // reuse one path; an existing file there is deleted first.
                string pdfTempFolder = Path.Combine(Fennedor.Reactiv.ViewModels.LibraryViewModel.GetCurrentFolderOrDefault(Library), "_$");
                string tmpFolder = $"Temp_{itemName}";
                tempJpeg = Path.Combine(pdfTempFolder, tmpFolder) + ".jpg";

                if (File.Exists(tempJpeg))
                {
                    await File.DeleteAsync(tempJpeg);
                }

                // Both encoders write to the same path ending in .jpg; the PNG encoder is used
                // only when the scan found transparency.
                if (imageHasAlphaChannel && ReactivSuite.IsPngFile(mivm.AbsolutePath))
                {
                    var encoder = new PngBitmapEncoder();
                    var imageFrame = BitmapFrame.Create(imgToDraw);
                    imageFrame.Freeze();
                    encoder.Frames.Add(imageFrame);
                    using (var stream = File.Create(tempJpeg))
                    using (var streamWeakWrapper = new WeakReferenceStream(stream))
                    {
                        // save as lossless image save PNG to preserve alpha channel
                        encoder.Save(streamWeakWrapper);
                    }
                }
                else
                {
                    // save as lossy jpeg
                    JpegBitmapEncoder jpgEncoder = new JpegBitmapEncoder();
                    // A quality level of 70 out of 100 trades image size against visible loss.
                    jpgEncoder.QualityLevel = 70; // should be high enough in qualit to look not bad, but still small in size. pdfsharp subsets just the visible portions of the image
                    var imageFrame = BitmapFrame.Create(imgToDraw);
                    imageFrame.Freeze();
                    jpgEncoder.Frames.Add(imageFrame);
                    using (var stream = File.Create(tempJpeg))
                    using (var streamWeakWrapper = new WeakReferenceStream(stream))
                    {
                        jpgEncoder.Save(streamWeakWrapper);
                    }
                }

                // force load and decode the temporary file fully
                BitmapImage tempBitmapImage = new BitmapImage();
                tempBitmapImage.BeginInit();
                tempBitmapImage.UriSource = new Uri(tempJpeg);
                // OnLoad makes EndInit read the whole file into memory, so no file handle stays
                // open.
                tempBitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                tempBitmapImage.EndInit();
                tempBitmapImage.Freeze();

                // The page image is loaded from the temp file rather than from the in-memory
                // bitmap.
                var xImage = XImage.FromFile(tempJpeg);
                xImage.Interpolate = false; // Turns off bi-linear interpolation. Looks better

                gfx.SmoothingMode = XSmoothingMode.HighQuality;

                // The image is drawn at the origin of the transform set by DrawScatterViewItems,
                // sized by the item's size divided by 1.333; the caller's scale transform supplies
                // the rest of the scaling.
                gfx.DrawImage(xImage, 0, 0, currentScatterViewItem.ActualWidth / 1.333, currentScatterViewItem.ActualHeight / 1.333);
                xImage.Dispose();
                // The temp file is removed after the XImage has been disposed; tempJpeg still
                // holds this path until the next item.
                await File.DeleteAsync(tempJpeg); // need this temporary jpeg or PNG file for images, can delete afterwards when done
            }
        }

        /// <summary>
        /// Rotate point given origin
        /// </summary>
        /// <param name="originX"></param>
        /// <param name="originY"></param>
        /// <param name="angle"></param>
        /// <param name="rotatingPoint"></param>
        /// <returns></returns>
        private Point RotatePoint(float originX, float originY, double angle, Point rotatingPoint)
        {
            // Standard 2D rotation of a point about an origin by an angle in radians; the origin
            // arrives as a float, so its coordinates are single precision.
            return new Point(Math.Cos(angle) * (rotatingPoint.X - originX) - Math.Sin(angle) * (rotatingPoint.Y - originY) + originX,
                Math.Sin(angle) * (rotatingPoint.X - originX) + Math.Cos(angle) * (rotatingPoint.Y - originY) + originY);
        }

        //  https://math.stackexchange.com/questions/1910258/find-a-radius-of-an-ellipse-on-specific-axis
        /// <summary>
        /// Calculates the x-axis value from the ellipse equation. Used for highlighter strokes since the top of an ellipse is fixed
        /// same for the bottom, but ellipse is parametrically moving left and right
        /// </summary>
        /// <param name="halfEllipseWidth"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public double FindEllipseXValue(double halfEllipseWidth, double angle)
        {
            // Horizontal reach of the ellipse for a segment angle: the half width times
            // |sin(angle)|. At 30 degrees this gives half the half width, and at 0 it gives
            // nothing.
            return Math.Abs(Math.Sin(angle)) * halfEllipseWidth;
        }

        /// <summary>
        /// Creates a 4 Point polygon from scribble squares
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <returns></returns>
        public XGraphicsPath CreatePolygon(Point p1, Point p2, Point p3, Point p4)
        {
            // The path runs start side point1 to end side point4, then point3, point2 and back to
            // point1. This way it goes along one side of the segment and back along the other, and
            // the quad does not cross itself.
            var polygonPoints = new XGraphicsPath();
            polygonPoints.AddLine(new XPoint(p1.X, p1.Y), new XPoint(p4.X, p4.Y));
            polygonPoints.AddLine(new XPoint(p4.X, p4.Y), new XPoint(p3.X, p3.Y));
            polygonPoints.AddLine(new XPoint(p3.X, p3.Y), new XPoint(p2.X, p2.Y));
            polygonPoints.AddLine(new XPoint(p2.X, p2.Y), new XPoint(p1.X, p1.Y));
            return polygonPoints;
        }

        /// <summary>
        /// TESTING POLYGON - JUST DRAWS A SIMPLE POLYGON
        /// </summary>
        private void CreateTestPDFPolygon()
        {
            // Test routine that writes "Polygon_test.pdf", uncompressed, into the current library
            // folder. It draws a square directly, then draws another polygon whose corners come
            // from flattening the outline geometry of a second square.
            string folderPath = Fennedor.Reactiv.ViewModels.LibraryViewModel.GetCurrentFolderOrDefault(Library);
            string name = "Polygon_test";
            string saveLarge = Path.Combine(folderPath, name) + ".pdf";
            PdfDocument poly = new PdfDocument();
            poly.Options.NoCompression = true;
            poly.Options.CompressContentStreams = false;
            XGraphics gfx = XGraphics.FromPdfPage(poly.AddPage());
            XGraphicsPath outb = new XGraphicsPath();
            XPoint[] polypoints =
{
                new XPoint(0, 0),
                new XPoint(0, 100),
                new XPoint(100, 100),
                new XPoint(100, 0)
            };
            outb.AddPolygon(polypoints);
            gfx.DrawPath(new XPen(XColors.Red), outb);
            XGraphicsPath test = new XGraphicsPath();
            XPoint[] anotherpoly =
{
                new XPoint(200, 0),
                new XPoint(200, 100),
                new XPoint(300, 100),
                new XPoint(300, 0)
            };
            test.AddPolygon(anotherpoly);
            // The second square is built as a WPF PathGeometry from the same points so that its
            // outline can be read back as segments.
            var path = new PathGeometry(new[] { new PathFigure(new Point(anotherpoly[0].X, anotherpoly[0].Y), anotherpoly.Skip(1).Select(p => (PathSegment)new LineSegment(new Point(p.X, p.Y), true)), true) });

            var pathGeometry = path.GetOutlinedPathGeometry();

            // loop through all paths
            List<Point> points2 = new List<Point>();

            // The segments are flattened to a single point list: polyline points are copied, and
            // Bezier control points are taken as if they were vertices.
            foreach (var pathFigure in pathGeometry.Figures)
            {
                foreach (var pathSegment in pathFigure.Segments)
                {
                    if (pathSegment is PolyLineSegment)
                    {
                        foreach (var point in ((PolyLineSegment)pathSegment).Points)
                        {
                            points2.Add(point);
                        }
                    }
                    else if (pathSegment is BezierSegment)
                    {
                        points2.Add(((BezierSegment)pathSegment).Point1);
                        points2.Add(((BezierSegment)pathSegment).Point2);
                        points2.Add(((BezierSegment)pathSegment).Point3);
                    }
                    else if (pathSegment is PolyBezierSegment)
                    {
                        foreach (var point in ((PolyBezierSegment)pathSegment).Points)
                        {
                            points2.Add(point);
                        }
                    }
                    else
                    {
                        // Every other segment type is cast to LineSegment.
                        points2.Add(((LineSegment)pathSegment).Point);
                    }

                }
            }

            // add all the discrete points to new path
            Point[] array2 = points2.ToArray();
            XGraphicsPath test1 = new XGraphicsPath();
            // The collected points become one closed polygon in the PDF.
            test1.AddPolygon(array2.Select(p => new XPoint(p.X, p.Y)).ToArray());
            gfx.DrawPath(new XPen(XColors.Red), test1);

            poly.Save(saveLarge);

        }

        /// <summary>
        /// TESTING EVERYTHING IN PDF SHARP - JUST DRAWS ELLIPSES AND LINES TO SEE SIZING AND SCREEN TESTING
        /// </summary>
        public void CreateTestPDF()
        {
            // Test routine that writes "large_test.pdf", uncompressed, into the current library
            // folder. It draws a 100-unit circle, then a polygon traced from the outline of an
            // ellipse, and finally runs the polygon test too.
            string folderPath = Fennedor.Reactiv.ViewModels.LibraryViewModel.GetCurrentFolderOrDefault(Library);
            string name = "large_test";
            string saveLarge = Path.Combine(folderPath, name) + ".pdf";
            PdfDocument pdfLarge = new PdfDocument();
            pdfLarge.Options.NoCompression = true;
            pdfLarge.Options.CompressContentStreams = false;
            XGraphics gfx = XGraphics.FromPdfPage(pdfLarge.AddPage());
            XGraphicsPath outb = new XGraphicsPath();
            outb.AddEllipse(0, 0, 100, 100);

            gfx.DrawPath(new XPen(XColors.Red), outb);

            XGraphicsPath test = new XGraphicsPath();

            test.AddEllipse(100, 0, 100, 100);

            // The WPF ellipse is placed where the second PDF ellipse path is, 100 units to the
            // right of the first circle.
            var path = new EllipseGeometry(new Rect(100, 0, 100, 100));

            var pathGeometry = path.GetOutlinedPathGeometry();

            // loop through all paths
            List<Point> points2 = new List<Point>();

            foreach (var pathFigure in pathGeometry.Figures)
            {
                foreach (var pathSegment in pathFigure.Segments)
                {
                    if (pathSegment is PolyLineSegment)
                    {
                        foreach (var point in ((PolyLineSegment)pathSegment).Points)
                        {
                            points2.Add(point);
                        }
                    }
                    else if (pathSegment is BezierSegment)
                    {
                        points2.Add(((BezierSegment)pathSegment).Point1);
                        points2.Add(((BezierSegment)pathSegment).Point2);
                        points2.Add(((BezierSegment)pathSegment).Point3);
                    }
                    else if (pathSegment is PolyBezierSegment)
                    {
                        foreach (var point in ((PolyBezierSegment)pathSegment).Points)
                        {
                            points2.Add(point);
                        }
                    }
                    else
                    {
                        points2.Add(((LineSegment)pathSegment).Point);
                    }

                }
            }

            // add all the discrete points to new path
            Point[] array2 = points2.ToArray();
            XGraphicsPath test1 = new XGraphicsPath();
            test1.AddPolygon(array2.Select(p => new XPoint(p.X, p.Y)).ToArray());
            gfx.DrawPath(new XPen(XColors.Red), test1);

            pdfLarge.Save(saveLarge);

            // Writes the second test file after the first one has been saved.
            CreateTestPDFPolygon();
        }

        /// <summary>IDisposable Implementation - disposes all resources used in this ViewModel </summary>
        /// <seealso cref="M:System.IDisposable.Dispose()"/>
        public void Dispose()
        {
            // Disposes the shared disposables only once, so calling Dispose twice does not dispose
            // them again.
            if (this.disposables != null)
            {
                if (!this.disposables.IsDisposed)
                {
                    this.disposables.Dispose();
                }
            }
            // Clears the document, graphics, scatter view, canvas and library references, so this
            // instance cannot export again afterwards.
            pdf = null;
            gfx = null;
            visualTreeCanvas = null;
            visualTree = null;
            Library = null;
        }
    }
}
