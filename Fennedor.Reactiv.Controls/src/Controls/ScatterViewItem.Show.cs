/*
 * Sizes and places a scatter item when it is shown, then either applies the placement at once or
 * animates to it. Items loaded from file keep their stored placement and skip everything else. For
 * other items a scale is derived from the viewport, a screen-percent cap, and per-app restore data
 * held in static ScatterViewHelper flags, which are cleared after use so each restore happens
 * once. A scale-and-translate matrix centred on DropLocation is then nudged inside the visible
 * area. Because the method is async void and may poll for the ScribbleSheet container size, the
 * placement can finish after the caller has moved on.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Linq;
using Fennedor.Reactiv.ViewModels;
using System.Reactive.Linq;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Views;
using System.Windows.Media.Media3D;
using Splat;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem : ContentControl
    {
        public async void Show(MediaItemViewModel vm)
        {
            // Only the first view model is kept in mivm; later checks use mivm for the item's
            // type, screen percent and hyperlink scale, and use vm for load flags.
            if (mivm == null)
            {
                mivm = vm;
            }

            // Settings are resolved from the Splat locator only on the first call and reused after
            // that.
            settings = settings ?? Locator.Current.GetService<PlayerSettings>();
            Visibility = Visibility.Visible;
            // The panel size is refreshed here, before PanelSize is read further down as the
            // default viewport.
            scatterView?.SetPanelSize(false);

            //Loading from File
            if (vm.LoadedFromFile)
            {
                // Items restored from file reuse their stored placement and return early, so none
                // of the scaling or clamping below runs for them.
                SetPlacementOnView();
                if (vm.FocusOnLoad == true)
                {
                    Focus();
                }
                return;
            }

            Matrix matrix = Matrix.Identity;
            double ar = vm.Width / vm.Height;
            double viewportRatio = OriginalSize.Width / OriginalSize.Height;
            double maximumScale = ar > viewportRatio ? OriginalSize.Height / vm.Height : OriginalSize.Width / vm.Width;
            // This first pass centres the item on DropLocation and shifts it up or left so edges
            // computed with maximumScale fit MainCanvas. dropX and dropY are recomputed later from
            // the final scale.
            double dropX = DropLocation.X - (OriginalSize.Width / 2);
            double dropY = DropLocation.Y - (OriginalSize.Height / 2);
            double dropTop = dropY;
            double dropBottom = dropTop + ((OriginalSize.Height) / maximumScale);
            double diffY;
            if (dropBottom > scatterView.MainCanvas.ActualHeight)
            {
                diffY = dropBottom - scatterView.MainCanvas.ActualHeight;
                dropY = dropY - diffY;
            }
            if (dropX < 0)
            {
                dropX = 0;
            }
            double dropLeft = dropX;
            double dropRight = dropLeft + ((OriginalSize.Width) / maximumScale);
            double diffX;
            if (dropRight > scatterView.MainCanvas.ActualWidth)
            {
                diffX = dropRight - scatterView.MainCanvas.ActualWidth;
                dropX = dropX - diffX;
            }
            double PosX = dropX;
            double PosY = dropY;
            var width = OriginalSize.Width;
            var height = OriginalSize.Height;
            var size = OriginalSize;

            // The viewport starts as the panel size. For scale-to-fit items it becomes the
            // MainCanvas size, or the scatter view size when MainCanvas is null, but only when
            // both sides are positive.
            var viewportSize = new Size(scatterView.PanelSize.Width, scatterView.PanelSize.Height);
            if (vm != null && vm.ScaleToFitScatterView == true)
            {
                var actualWidth = scatterView.MainCanvas?.ActualWidth ?? scatterView.ActualWidth;
                var actualHeight = scatterView.MainCanvas?.ActualHeight ?? scatterView.ActualHeight;
                if(actualWidth > 0 && actualHeight > 0)
                {
                    viewportSize = new Size(actualWidth, actualHeight);
                }
            }

            var scribbleViewScale = 1.0;
            if (ScribbleSheet != null)
            {
                int waitCount = 0;
                // This polls every 200 ms, at most SNAP_ROTATION_TOGGLE_TRANS_THRESHOLD times,
                // until the sheet reports a container pixel width.
                while (ScribbleSheet.ViewModel.ContainerPixelSize.Width == 0 && waitCount < SNAP_ROTATION_TOGGLE_TRANS_THRESHOLD)
                {
                    await Task.Delay(200);
                    waitCount++;
                }

                // The ratio turns panel units into on-screen units. For example, a 960 wide scroll
                // viewer over a 1920 wide container gives 0.5, so a 1920x1080 panel becomes a
                // 960x540 viewport.
                scribbleViewScale = ScribbleSheet.ScrollViewer.ActualWidth / ScribbleSheet.ViewModel.ContainerPixelSize.Width;
                viewportSize = new Size(scatterView.PanelSize.Width * scribbleViewScale, scatterView.PanelSize.Height * scribbleViewScale);
            }
            // A missing WorkArea or scale counts as 1, so it has no effect on the divisions below.
            double xScale = WorkArea?.Scale?.ScaleX ?? 1;
            double yScale = WorkArea?.Scale?.ScaleY ?? 1;
            double w = OriginalSize.Width * xScale;
            double h = OriginalSize.Height * xScale;

            // A positive InitialMaxScreenPercent on the view model overrides the default cap.
            double maxScreenPercent = initialScreenPercentSize;

            if (mivm != null && mivm.InitialMaxScreenPercent > 0)
            {
                maxScreenPercent = mivm.InitialMaxScreenPercent;
            }

            // calcH caps the height at a share of the viewport, and calcW fits the width. For
            // example, a 1920x1080 viewport, a 0.5 percent and a 1280x720 item with scale 1 give
            // calcH 0.75 and calcW 1.5.
            var calcH = ((viewportSize.Height * maxScreenPercent) / OriginalSize.Height) / xScale;
            var calcW = (viewportSize.Width / OriginalSize.Width)/ yScale;

            double maximumScaleAllowed;
            // Sticky notes and webcams may grow beyond their native size up to the smaller cap.
            // Other items are also held to 1.0, so in the example they get 0.75.
            if (mivm is StickyNoteViewModel || mivm is WebcamConnectionViewModel)
            {
                maximumScaleAllowed = Math.Min(calcH, calcW);
            }
            else
            {
                maximumScaleAllowed = 1.0d;
                if (maximumScaleAllowed > calcH)
                {
                    maximumScaleAllowed = calcH;
                }

                if (maximumScaleAllowed > calcW)
                {
                    maximumScaleAllowed = calcW;
                }
            }

            var wvm = mivm as WebcamConnectionViewModel;
            // Non-capture webcam items in either AR app can restore the last camera position and
            // size. The flags are cleared after use, so each saved state is applied only once.
            if (wvm != null && wvm.IsCaptureDevice == false)
            {
                if (AppInfo.Instance.CurrentApp == AppID.PresentAR ||
                    AppInfo.Instance.CurrentApp == AppID.ScribbleAR)
                {
                    if (ScatterViewHelper.OVERRIDE_CAMERA_POS_FLAG || vm.LoadedFromLayouts)
                    {
                        DropLocation = ScatterViewHelper.LAST_CAMERA_SCATTER_POS.Value;
                        ScatterViewHelper.OVERRIDE_CAMERA_POS_FLAG = false;
                    }

                    if (ScatterViewHelper.OVERRIDE_CAMERA_SIZE_FLAG || vm.LoadedFromLayouts)
                    {
                        if (ScatterViewHelper.LAST_CAMERA_SCATTERITEM_BOUNDS.HasValue)
                        {
                            var testRect = ScatterViewHelper.LAST_CAMERA_SCATTERITEM_BOUNDS.Value;
                            var mediaAspect = Aspect(testRect.Size.Width, testRect.Size.Height);
                            var currentAspect = Aspect(OriginalSize.Width, OriginalSize.Height);

                            // The new scale is the smaller of two values. One is the ratio of the
                            // saved bounds' Aspect to this item's Aspect. The other is the largest
                            // scale at which the item still fits fully inside the scatter view.
                            var aspectDiff = mediaAspect / currentAspect;

                            var widthScale = scatterView.ActualWidth / OriginalSize.Width;
                            var heightScale = scatterView.ActualHeight / OriginalSize.Height;

                            var currentScale = (Math.Min(widthScale, heightScale));
                            maximumScaleAllowed = Math.Min(aspectDiff, currentScale);
                        }

                        ScatterViewHelper.OVERRIDE_CAMERA_SIZE_FLAG = false;
                    }
                }
            }
            else if (AppInfo.Instance.CurrentApp == AppID.PresentAR)
            {

                // In PresentAR, a pending stage override or a layout load moves the drop point to
                // the last saved stage position, then clears the flag.
                if (ScatterViewHelper.OVERRIDE_STAGE_POS_FLAG || vm.LoadedFromLayouts)
                {
                    DropLocation = ScatterViewHelper.LAST_STAGE_SCATTER_POS.Value;
                    ScatterViewHelper.OVERRIDE_STAGE_POS_FLAG = false;
                }

                // Sticky notes keep the scale from above. Other stage items take their size from
                // the saved stage bounds, using the same aspect-and-fit rule as the camera.
                if (!(mivm is StickyNoteViewModel))
                {
                    if (ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG || vm.LoadedFromLayouts)
                    {
                        var testRect = ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS.Value;
                        var mediaAspect = Aspect(testRect.Width, testRect.Height);
                        var currentAspect = Aspect(OriginalSize.Width, OriginalSize.Height);

                        var aspectDiff = mediaAspect / currentAspect;

                        var widthScale = scatterView.ActualWidth / OriginalSize.Width;
                        var heightScale = scatterView.ActualHeight / OriginalSize.Height;

                        var currentScale = Math.Min(widthScale, heightScale);
                        maximumScaleAllowed = Math.Min(aspectDiff, currentScale);

                        ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG = false;
                    }

                }

                if (vm != null)
                {
                    // TUIO-managed or scale-to-fit items snap to cover the viewport along its
                    // relatively longer side. For example, a 1920x1080 viewport and a 1000x1000
                    // item give 1.92. The result is then multiplied by vm.Scale when that passes
                    // IsRealValue and is positive, and by 1.0 otherwise.
                    if (vm.IsTuioManaged == true || vm.ScaleToFitScatterView == true)
                    {
                        var scale = IsRealValue(vm.Scale) && vm.Scale > 0 ? vm.Scale : 1.0;
                        var snapScale = 1.0d;
                        if (viewportSize.Width > 0d && viewportSize.Height > 0.0d)
                        {
                            if (OriginalSize.Width > 0d && OriginalSize.Height > 0d)
                            {
                                if (viewportSize.Width / viewportSize.Height > OriginalSize.Width / OriginalSize.Height)
                                {
                                    snapScale = viewportSize.Width / OriginalSize.Width / yScale;
                                }
                                else
                                {
                                    snapScale = viewportSize.Height / OriginalSize.Height / xScale;
                                }
                            }
                        }

                        maximumScaleAllowed = snapScale * scale;
                    }
                    else if (mivm != null && IsRealValue(mivm.Scale) && mivm.Scale > 0 && mivm.IsHyperLinkMedia)
                    {
                        // Hyperlink media with a positive scale of its own uses that scale
                        // directly and skips every cap.
                        maximumScaleAllowed = mivm.Scale;
                    }
                }
            }
            else if (AppInfo.Instance.CurrentApp == AppID.ScribbleAR)
            {
                // In ScribbleAR the position flag is only cleared; DropLocation stays where the
                // item was dropped.
                if (ScatterViewHelper.OVERRIDE_SCRIBBLE_POS_FLAG || vm.LoadedFromLayouts)
                {
                    ScatterViewHelper.OVERRIDE_SCRIBBLE_POS_FLAG = false;
                }

                if (!(mivm is StickyNoteViewModel))
                {
                    if (ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG || vm.LoadedFromLayouts)
                    {
                        var testRect = ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS.Value;
                        var mediaAspect = Aspect(testRect.Width, testRect.Height);
                        var currentAspect = Aspect(OriginalSize.Width, OriginalSize.Height);

                        var aspectDiff = mediaAspect / currentAspect;

                        var widthScale = scatterView.ActualWidth / OriginalSize.Width;
                        var heightScale = scatterView.ActualHeight / OriginalSize.Height;

                        var currentScale = Math.Min(widthScale, heightScale);
                        maximumScaleAllowed = Math.Min(aspectDiff, currentScale);

                        ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG = false;
                    }

                }
            }


            //clamp into view area.
            if (ScatterViewHelper.CLAMP_DRAG_TO_VIEWPORT && vm.LoadedFromLayouts == false)
            {
                // The clamp area is the scroll viewer size, or the scatter view size without one,
                // minus 192 across and 288 down. With a scroll viewer, it is divided by the zoom
                // when the zoom is positive and not 1.
                double effectiveWidth;
                double effectiveHeight;
                var scrollViewer = ScribbleSheet?.ScrollViewer;
                if (scrollViewer != null)
                {
                    const double margin = 192;
                    effectiveWidth = scrollViewer.ActualWidth - margin;
                    effectiveHeight = scrollViewer.ActualHeight - (margin + 96);

                    var currentOverviewScale = ScribbleSheet?.ViewModel?.Tools?.CurrentZoomValue ?? 1.0;
                    if (currentOverviewScale > 0 && currentOverviewScale != 1.0)
                    {
                        effectiveWidth = effectiveWidth / currentOverviewScale;
                        effectiveHeight = effectiveHeight / currentOverviewScale;
                    }
                }
                else
                {
                    // Fallback to SV bounds minus the same 96px padding if ScribbleSheet is not available.
                    const double margin = 192;
                    effectiveWidth = scatterView.ActualWidth - margin;
                    effectiveHeight = scatterView.ActualHeight - (margin + 96);
                }

                if (effectiveWidth > 0 && effectiveHeight > 0)
                {
                    // Only three quarters of the area is used. A 1600x1000 viewer gives 1408x712,
                    // then 1056x534. A 1280x720 item at 0.75 is 540 high, which is over 534, so
                    // the scale drops to min(0.825, 0.7417).
                    var portion = 0.75; // keep some breathing room
                    var maxViewportWidth = effectiveWidth * portion;
                    var maxViewportHeight = effectiveHeight * portion;

                    var candidateWidth = OriginalSize.Width * maximumScaleAllowed;
                    var candidateHeight = OriginalSize.Height * maximumScaleAllowed;

                    if (candidateWidth > maxViewportWidth || candidateHeight > maxViewportHeight)
                    {
                        var scaleByWidth = maxViewportWidth / OriginalSize.Width;
                        var scaleByHeight = maxViewportHeight / OriginalSize.Height;
                        var candidateScale = Math.Min(scaleByWidth, scaleByHeight);
                        // Taking the minimum means the clamp can only shrink the scale, never
                        // enlarge it.
                        maximumScaleAllowed = Math.Min(maximumScaleAllowed, candidateScale);
                    }
                }

                // The clamp flag is one-shot and must be set again for the next shown item.
                ScatterViewHelper.CLAMP_DRAG_TO_VIEWPORT = false;
            }

            // The final size is centred on DropLocation. For example, 1280x720 at 0.75 is 960x540,
            // so a drop at (1000,600) gives a top-left of (520,330).
            w = OriginalSize.Width * maximumScaleAllowed;
            h = OriginalSize.Height * maximumScaleAllowed;

            dropX = DropLocation.X - (w / 2);
            dropY = DropLocation.Y - (h / 2);

            // Scaling comes before translating, so the offsets are the item's top-left corner in
            // canvas units and are not rescaled.
            matrix.Scale(maximumScaleAllowed, maximumScaleAllowed);
            this.ScaleX = this.ScaleY = maximumScaleAllowed;
            PositionX = dropX;
            PositionY = dropY;
            matrix.Translate(dropX, dropY);

            // The pre-existing transform is captured before it is overwritten, so the animation
            // below can start from where the item was.
            var currentMatrix = RenderTransform.Value;
            ((MatrixTransform)RenderTransform).Matrix = matrix;
            ((MatrixTransform)Transform).Matrix = matrix;
            // Here clamp the position within the viewport so that new items do not spawn half off screen
            if (vm == null || vm.ScaleToFitScatterView == false)
            {
                // Compute bounds of the *new item placement* in SV coordinates
                var temp = new Thickness(96d, 96d, 96d, 192d);
                // p1 is the item's bottom-right corner under the matrix as it stands before the
                // nudges below.
                Point p1 = matrix.Transform(new Point(OriginalSize.Width, OriginalSize.Height));
                var scrollViewer = ScribbleSheet?.ScrollViewer;

                Point leftTop;
                Point rightBottom;
                Point leftMargined;
                Point rightDeflated;
                if (scrollViewer != null)
                {
                    // The scroll viewer's corners, and its corners inset by the margins, are
                    // mapped into MainCanvas coordinates so the visible window follows scrolling
                    // and zoom.
                    leftTop = scrollViewer.TranslatePoint(new Point(0, 0), scatterView.MainCanvas);
                    rightBottom = scrollViewer.TranslatePoint(new Point(scrollViewer.ActualWidth, scrollViewer.ActualHeight), scatterView.MainCanvas);

                    leftMargined = scrollViewer.TranslatePoint(new Point(temp.Left, temp.Top), scatterView.MainCanvas);
                    rightDeflated = scrollViewer.TranslatePoint(new Point(scrollViewer.ActualWidth - temp.Right, scrollViewer.ActualHeight - temp.Bottom), scatterView.MainCanvas);
                }
                else
                {
                    // Without a scroll viewer, the scatter view's own bounds and margins serve as
                    // the visible window.
                    leftTop = new Point(0, 0);
                    rightBottom = new Point(scatterView.ActualWidth, scatterView.ActualHeight);

                    leftMargined = new Point(temp.Left, temp.Top);
                    rightDeflated = new Point(scatterView.ActualWidth - temp.Right, scatterView.ActualHeight - temp.Bottom);
                }


                // An item that starts left of or above the visible window is moved to the point 96
                // units inside it.
                if (matrix.OffsetX < leftTop.X)
                {
                    matrix.OffsetX = leftMargined.X;
                }
                if (matrix.OffsetY < leftTop.Y)
                {
                    matrix.OffsetY = leftMargined.Y;
                }

                // Keep item's right/bottom edge inside the viewport; simple translation nudge
                if (p1.X > rightBottom.X)
                {
                    // An item whose bottom-right corner passes the visible edge is pulled back by
                    // how far it passes the deflated edge, which lies 96 in on the right and 192
                    // up from the bottom.
                    matrix.OffsetX -= (p1.X - rightDeflated.X);
                }
                if (p1.Y > rightBottom.Y)
                {
                    matrix.OffsetY -= (p1.Y - rightDeflated.Y);
                }
            }
            // Layout loads apply the adjusted matrix immediately, copy the placement to the view
            // model, and take focus unless the item is TUIO-managed.
            if (vm.LoadedFromLayouts)
            {
                ((MatrixTransform)RenderTransform).Matrix = matrix;
                SetPlacementPropsOnViewModel();
                if (!vm.IsTuioManaged)
                {
                    FocusContent();
                }
            }
            else
            {
                ((MatrixTransform)RenderTransform).Matrix = currentMatrix;
                
                // Otherwise the transform is reset to where it was, and Animate moves it from
                // there to the adjusted matrix with a duration argument of 500 and an empty
                // completion callback.
                Animate(RenderTransform.Value, matrix, null, 500, () =>
                {
                });
            }
        }
    }
}
