using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem
    {
        /// <summary>Content zoom of this item, kept in step with the view model's ZoomScale.</summary>
        public double ZoomScale { get; private set; } = 1.0;

        /// <summary>A mirror item re-counter-scales its controls when the scribble container's scale changes.</summary>
        private void ScaleScreenMirros(ScribbleContainerScaleChangedEvent e)
        {
            if (mivm is ScreenMirrorConnectionViewModel)
            {
                CounterScaleMediaItemUI();
            }
        }

        private void RemoveMediaItem()
        {
            Remove();
        }

        private void ZoomOutScatteritem()
        {
            ContentZoomOut();
        }

        /// <summary>Mirrors the view model's pinning state and runs the unpin-border fade.</summary>
        private void IsBeingPinnedChanged(bool beingPinned)
        {
            IsBeingPinned = beingPinned;
            (beingPinned ? adornerStartAnimationStoryboard : adornerStopAnimationStoryboard)?.Begin();
        }

        private void IsPinnedChanged(bool pinned)
        {
            IsPinned = pinned;
        }

        /// <summary>
        /// The zoom sliders follow the content zoom: the template's ZoomSlider, and the view model's
        /// ZoomSliderValue that the toolbar's zoom flyout binds. A spreadsheet's ZoomSliderValue is
        /// its sheet zoom, which SpreadsheetViewModel keeps, so it is left alone.
        /// </summary>
        private void ZoomScaleChanged(double scale)
        {
            ZoomScale = scale;
            if (MIVM is not SpreadsheetViewModel)
            {
                MIVM.ZoomSliderValue = scale;
            }
            if (zoomSlider != null && zoomSlider.Value != scale)
            {
                zoomSlider.Value = scale;
            }
        }

        /// <summary>
        /// The zoom slider's value becomes the content zoom, and is shown as SetZoomOnLoad shows it:
        /// a web page zooms in its browser, a spreadsheet zooms its own sheet, other content gets its
        /// zoom render transform.
        /// </summary>
        private void SetZoomScale(double sliderValue)
        {
            if (MIVM != null && sliderValue > 0 && MIVM.ZoomScale != sliderValue)
            {
                SetInnerScale(sliderValue);
                SetZoomProps(sliderValue, RotCenter.X, RotCenter.Y);
                if (MIVM is WebViewModel)
                {
                    (PART_Content?.Content as SimpleWebControl)?.SetBrowserZoomScale(sliderValue);
                }
                else if (MIVM is not SpreadsheetViewModel)
                {
                    SetZoomRenderTranform();
                }
            }
        }

        /// <summary>Turning snap rotation back on snaps the item at once.</summary>
        private async void disableSnapRotationChanged(bool disabled)
        {
            if (!disabled)
            {
                await SnapRotationAsync();
                SetPlacementPropsOnViewModel();
            }
        }

        /// <summary>A muted item shows its controls so the mute state can be seen.</summary>
        private void volumeMutedChanged(bool showMuted)
        {
            if (showMuted)
            {
                ShowControls(true);
            }
        }

        private void EnterScreenMirrorFullScreen()
        {
            FullScreenTransform();
        }

        /// <summary>True for another item above this one, which a webcam going full screen swaps depth with.</summary>
        private bool ShouldSwapZIndexWith(MediaItemViewModel item)
        {
            return item != null && item != MIVM && item.ZIndex > MIVM.ZIndex;
        }

        /// <summary>Wheelhouse delete: the item goes the usual way, through the delete prompt that checks its name.</summary>
        private void DeleteItemAndCheckDisplayName(Matrix itemMatrix)
        {
            DeleteScatterItem();
        }

        /// <summary>The Alt key brings up the controls, toolbox placed at the item.</summary>
        private void UpdateToolBoxPosition(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.System && (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt))
            {
                ShowControls(true, true, true, true);
            }
        }

        /// <summary>Shows the item and grows it from its thumbnail matrix to its start size at the drop point (a stored item: to its stored placement).</summary>
        private void AnimateFromThumbToOriginal(MediaItemViewModel vm)
        {
            Show(vm);
        }

        /// <summary>Animates back, hands false to the callback when done; the counter-scaling of the controls may be left for the end.</summary>
        public void Animate(Matrix fromMatrix, Matrix toMatrix, Action<bool> completedCallback, int timeInMilliseconds = 250, bool skipCounterScalingOnAnimateBack = false)
        {
            if (!(Transform is MatrixTransform trans) || !(RenderTransform is MatrixTransform rTrans))
            {
                return;
            }
            var animator = new RAnimator();
            animator.Add(new RMatrixAnimation(fromMatrix, toMatrix, TimeSpan.FromMilliseconds(timeInMilliseconds), o =>
            {
                var matrix = (Matrix)o;
                if (matrix != Matrix.Identity)
                {
                    rTrans.Matrix = trans.Matrix = matrix;
                }
                SetPlacementPropsOnViewModel();
                if (!skipCounterScalingOnAnimateBack)
                {
                    CounterScaleMediaItemUI();
                }
            }, new ExponentialEase()), () =>
            {
                CounterScaleMediaItemUI();
                completedCallback?.Invoke(false);
                ReCalcBitmapCaching();
            });
            animator.BeginAnimations();
        }
    }
}
