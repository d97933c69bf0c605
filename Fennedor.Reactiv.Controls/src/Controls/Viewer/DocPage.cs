/*
 * Holds one rendered document page for a viewer as a ReactiveUI object whose properties raise
 * change notifications for binding. The constructor builds a Grid around a zoom overlay image,
 * whose scale-then-translate transforms are exposed so callers can zoom and pan it. SetDocPage
 * puts the page image into the grid beneath that overlay. The other properties carry the page
 * size, scaling mode, ink canvas and hyperlink areas.
 */
using ReactiveUI;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fennedor.Reactiv.Controls.Viewer;

namespace Fennedor.Reactiv.Controls.Viewer
{
    public class DocPage : ReactiveObject
    {
        private Grid _xPageContainer;
        private Image _xPage;
        private ReactivInkCanvas _xCanvas;
        private Image zoomImage;
        private BitmapScalingMode scalingMode;
        private Size pageSize;
        private IList<HyperlinkData> hyperlinks;

        public DocPage()
        {
            // The overlay ignores hit testing so mouse input reaches the page image under it, and
            // Fill stretches the bitmap to the grid cell's size.
            ZoomImage = new Image()
            {
                Name = "PART_CropZoomed",
                IsHitTestVisible = false,
                Stretch = Stretch.Fill,
            };

            // TransformGroup children apply in order, so the overlay is scaled first and then
            // shifted, which puts TransTransform offsets in grid coordinates rather than unscaled
            // image coordinates.
            TransformGroup tGroup = new TransformGroup();

            ScaleTrans = new ScaleTransform();
            TransTransform = new TranslateTransform();

            tGroup.Children.Add(ScaleTrans);
            tGroup.Children.Add(TransTransform);

            ZoomImage.RenderTransform = tGroup;

            RenderOptions.SetBitmapScalingMode(ZoomImage, BitmapScalingMode.HighQuality);

            XPageContainer = new Grid
            {
                Children = { ZoomImage }
            };
        }
        /// <summary>
        /// Keeps the grid as [page, ZoomImage]: any old page in slot 0 is removed, and the new
        /// image is inserted at 0 so the overlay, as the later child, draws on top. Example:
        /// [ZoomImage] becomes [img, ZoomImage], and a later call with null leaves [ZoomImage].
        /// </summary>
        public void SetDocPage(Image img)
        {
            xPage = img;
            if (XPageContainer.Children.Count == 2)
            {
                XPageContainer.Children.RemoveAt(0);
            }
            if (img != null)
            {
                if (XPageContainer.Children.Count == 2)
                {
                    XPageContainer.Children.RemoveAt(0);
                }
                XPageContainer.Children.Insert(0, img);
            }
        }

        public Grid XPageContainer 
        {
            get => _xPageContainer;
            set => this.RaiseAndSetIfChanged(ref _xPageContainer, value);
        }
        public Image xPage
        {
            get => _xPage;
            set => this.RaiseAndSetIfChanged(ref _xPage, value);
        }
        public Image ZoomImage 
        {
            get => zoomImage;
            set => this.RaiseAndSetIfChanged(ref zoomImage, value);
        }
        public ReactivInkCanvas xCanvas
        {
            get => _xCanvas;
            set => this.RaiseAndSetIfChanged(ref _xCanvas, value);
        }
        public BitmapScalingMode ScalingMode 
        { 
            get => scalingMode;
            set => this.RaiseAndSetIfChanged(ref scalingMode, value);
        }
        public Size PageSize
        { 
            get => pageSize;
            set => this.RaiseAndSetIfChanged(ref pageSize, value);
        }
        public IList<HyperlinkData> Hyperlinks 
        { 
            get => hyperlinks;
            set => this.RaiseAndSetIfChanged(ref hyperlinks, value);
        }

        /// <summary>
        /// The same instance sits in the overlay's TransformGroup, so changing ScaleX or ScaleY
        /// rescales ZoomImage directly.
        /// </summary>
        public ScaleTransform ScaleTrans { get; }

        public TranslateTransform TransTransform { get; }
    }


}
