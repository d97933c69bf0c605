/*
 * Handles how a scatter item zooms, resizes and goes fullscreen, and how it counts and reacts to
 * pointer presses and releases. SetZoomRenderTranform reads the zoom state from MIVM, turns it
 * into a scale matrix, bounds-checks it, applies it to PART_Content and writes the normalised
 * values back through SetZoomProps. FullScreenTransform and ReturnFromFullScreen share
 * fullScreenCount, preFullScreenMatrix, sizeBeforeFullScreen and the snap flags, so an item must
 * enter fullscreen before it can return. PointerDown and PointerUp share numTouches, pointArray,
 * toolbarArray and the pinning flags. Each counted down increments numTouches and each up
 * decrements it, while touch leave and lost capture reset it to zero.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Threading.Tasks;
using Fennedor.Helpers;
using Fennedor.Core;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Input.Utility;
using Splat;
using ReactiveUI;
using System.Reactive.Subjects;
using Fennedor.Reactiv.Events;
using Fennedor.Input;
using Fennedor.Reactiv.Controls;
using RSM = Fennedor.Reactiv.ViewModels.ScreenMirrorConnectionViewModel;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem : ContentControl
    {
        /// <summary>
        /// Rebuilds the zoom transform of the inner content from the view model's ZoomScale and
        /// ZoomCenterX/Y. It may reschedule itself on the UI thread and return early, so the
        /// transform is only applied once a usable and stable size is known.
        /// </summary>
        private void SetZoomRenderTranform()
        {
            // Without the content part there is nothing to transform and no zoom props are
            // written.
            if (PART_Content == null)
            {
                return;
            }

            Matrix zoomMatrix = System.Windows.Media.Matrix.Identity;

            // With no view model the zoom is 1. NaN fails the `> 0` test, so NaN, zero, negative
            // values and any value below 1 all end up as 1, and content is never shrunk by this
            // path. For example, 0.5 becomes 1.
            var zoom = MIVM?.ZoomScale ?? 1.0;

            if (!(zoom > 0)) zoom = 1;
            if (zoom < 1) zoom = 1;

            // Explicit Width/Height are preferred. When they are unset (NaN) or zero, the `> 0`
            // tests fail and the laid-out ActualWidth/ActualHeight are used instead.
            var w = PART_Content.Width;
            var h = PART_Content.Height;

            if (!(w > 0) || !(h > 0))
            {
                w = PART_Content.ActualWidth;
                h = PART_Content.ActualHeight;
            }
            
            // For webcam view models, their own positive Width/Height replace the measured size.
            if (MIVM is WebcamConnectionViewModel wvm)
            {
                if (wvm.Width > 0) w = wvm.Width;
                if (wvm.Height > 0) h = wvm.Height;
            }

            // Before the first layout pass the size can still be zero. The call is retried about
            // one frame (16 ms) later, and this repeats until a positive size exists. No transform
            // or zoom prop is changed meanwhile.
            if (!(w > 0) || !(h > 0)) 
            {
                UIThreadHelper.RunAsync(async () =>
                {
                    await Task.Delay(16);
                    SetZoomRenderTranform();
                });
                return;
            }
            
            // UI may have scaled the width/height to slightly less or more than the exact, so check for flicker
            if (MIVM != null && MIVM.Width > 0 && MIVM.Height > 0)
            {
                // A difference of up to 1 unit is accepted. With w = 799.4 and MIVM.Width = 800
                // the difference is 0.6, so the method continues. With w = 798 it is 2, so it
                // retries after 33 ms, and it keeps retrying while the gap stays above 1.
                if (Math.Abs(w - MIVM.Width) > 1.0 || Math.Abs(h - MIVM.Height) > 1.0)
                {
                    UIThreadHelper.RunAsync(async () =>
                    {
                        await Task.Delay(33);
                        SetZoomRenderTranform();
                    });
                    return;
                }
            }

            var zoomCenterX = MIVM?.ZoomCenterX ?? 0;
            var zoomCenterY = MIVM?.ZoomCenterY ?? 0;

            // ScaleAt on the identity gives M11 = M22 = zoom and OffsetX = cx·(1 − zoom). For zoom
            // 2 and cx = 100, OffsetX is −100.
            zoomMatrix.ScaleAt(zoom, zoom, zoomCenterX, zoomCenterY);

            // ZoomBoundsCheck receives the chosen content size, and its result replaces the matrix
            // before it is applied.
            zoomMatrix = ZoomBoundsCheck(zoomMatrix, w, h);

            MatrixTransform matrixTransform = new MatrixTransform(zoomMatrix);
            PART_Content.RenderTransform = matrixTransform;

            // UPdate innerscale
            SetInnerScale(zoom);

            // innerscale keeps the applied zoom for the rest of the item's code.
            innerscale = zoom;

            // Inverts the ScaleAt offset formula to recover the centre actually used after the
            // bounds check: cx = OffsetX / (1 − M11). For OffsetX −100 at zoom 2 this gives −100 /
            // −1 = 100. At zoom 1 the division would be by zero, so the centre is reported as 0.
            double left = zoomMatrix.M11 == 1.0 ? 0.0 : zoomMatrix.OffsetX / (1.0 - zoomMatrix.M11);
            double top = zoomMatrix.M22 == 1.0 ? 0.0 : zoomMatrix.OffsetY / (1.0 - zoomMatrix.M22);

            // Writing back from the applied matrix keeps the view model in sync with any centre
            // that ZoomBoundsCheck moved. A zoom of 1 also sets Zoomed to false.
            SetZoomProps(innerscale, left, top);

            // Subscribers are only notified after RenderTransform has been replaced, so they see
            // the new matrix.
            ContentTransformChanged.OnNext(matrixTransform);
            CounterScalableContainer?.UpdateCounterScaleControls();
        }


        /// <summary>
        /// Builds the matrix that shrinks an item of OriginalSize to fit ThumbSize, centred on
        /// DropLocation, and stores the resulting position. vm may be null, in which case only the
        /// control's own PositionX/Y change.
        /// </summary>
        private MatrixTransform TransformOriginalToThumb(MediaItemViewModel vm)
        {
            Size thumbSize = ReactivSuite.ThumbSize;

            var scale = 0.0;
            // Fit-inside test: when the thumb is relatively wider than the original, height limits
            // the fit, otherwise width does. Example: original 1920x1080 and thumb 320x240 give
            // ratios 1.33 < 1.78, so scale = 1920/320 = 6 and the result is 320x180.
            if (thumbSize.Width / thumbSize.Height > OriginalSize.Width / OriginalSize.Height)
            {
                scale = OriginalSize.Height / thumbSize.Height;
            }
            else
            {
                scale = OriginalSize.Width / thumbSize.Width;
            }

            // Subtracts half of the scaled size so the item's centre lands on the drop point. For
            // a drop at (500,400) with the 320x180 example, the top-left is (340,310).
            double pointToCenterX = DropLocation.X - OriginalSize.Width / (scale * 2);
            double pointToCenterY = DropLocation.Y - OriginalSize.Height / (scale * 2);

            Matrix matrix = Matrix.Identity;
            // The translation is applied after the scale, so the offsets are in parent units and
            // are not divided by scale.
            matrix.Scale(1/scale, 1/scale);
            matrix.Translate(pointToCenterX, pointToCenterY);
            
            PositionX = pointToCenterX;
            PositionY = pointToCenterY;

            // Yes - don't update this if loaded from session, because window size may not have been valid when dropped.
            if(vm != null && !vm.LoadedFromFile)
            {
                if(vm is WebcamConnectionViewModel wvm)
                {
                    if (!wvm.IsCaptureDevice)
                    {
                        // Non-capture webcam models copy placement fields one by one from the
                        // control, while capture devices and every other model type go through
                        // SetPlacementPropsOnViewModel.
                        vm.PositionX = PositionX;
                        vm.PositionY = PositionY;
                        vm.ScaleCenterX = currentScaleOrigin.X;
                        vm.ScaleCenterY = currentScaleOrigin.Y;
                        vm.RotationCenterX = RotCenter.X;
                        vm.RotationCenterY = RotCenter.Y;
                        vm.Rotation = Rotation;
                    }
                    else
                    {
                        SetPlacementPropsOnViewModel();
                    }
                }
                else
                {
                    SetPlacementPropsOnViewModel();
                }
            }
            return new MatrixTransform(matrix);
        }

        /// <summary>
        /// Animates the item over 250 ms from fromMatrix to a matrix that fits OriginalSize inside
        /// boxSize. The result is centred on the panel centre when isCenter is true, otherwise on
        /// DropLocation, and then pulled back inside the main canvas.
        /// </summary>
        private void BoxTransform(Size boxSize, Matrix fromMatrix, bool isCenter = false)
        {
            // SetPanelSize(false) runs before PanelSize is read for the centred case.
            scatterView.SetPanelSize(false);
            double scale = 0.0;
            double pointToCenterX = 0.0;
            double pointToCenterY = 0.0;

            // Same fit-inside rule as TransformOriginalToThumb: scale is original/box along the
            // limiting axis, and the item is drawn at 1/scale.
            if(boxSize.Width / boxSize.Height > OriginalSize.Width / OriginalSize.Height)
            {
                scale = OriginalSize.Height / boxSize.Height;
            }
            else
            {
                scale = OriginalSize.Width / boxSize.Width;
            }

            pointToCenterX = (isCenter ? scatterView.PanelSize.Width/2 : DropLocation.X) - OriginalSize.Width / (scale * 2);
            pointToCenterY = (isCenter ? scatterView.PanelSize.Height/2 : DropLocation.Y) - OriginalSize.Height / (scale * 2);

            // minY is actually the bottom edge after scaling. When it passes the canvas height,
            // the item is moved up by the overflow. The top edge is not checked.
            double minY = pointToCenterY + OriginalSize.Height / scale;

            if (minY > scatterView.MainCanvas.ActualHeight)
            {
                double offset = minY - scatterView.MainCanvas.ActualHeight;
                pointToCenterY -= offset;
            }

            // The left clamp runs before the right one. An item wider than the canvas is first set
            // to X = 0 and then shifted left by the right-hand overflow, so the right edge wins.
            if(pointToCenterX < 0)
            {
                pointToCenterX = 0;
            }

            double maxX = pointToCenterX + OriginalSize.Width / scale;
            if (maxX > scatterView.MainCanvas.ActualWidth)
            {
                double offset = maxX - scatterView.MainCanvas.ActualWidth;
                pointToCenterX -= offset;
            }

            Matrix matrix = Matrix.Identity;
            double toScaleX = 1 / scale;
            double toScaleY = 1 / scale;
            matrix.Scale(1/scale, 1/scale);
            matrix.Translate(pointToCenterX, pointToCenterY);

            // The start matrix is applied first, so the animation does not jump from whatever
            // transform was there before.
            MatrixTransform transform = new MatrixTransform(fromMatrix);
            this.RenderTransform = transform;

            // ScaleX/ScaleY only take the new uniform 1/scale once the animation completes.
            Animate(fromMatrix, matrix, null, 250, () =>
            {
                ScaleX = toScaleX;
                ScaleY = toScaleY;
            }, false);

            Matrix counterscaleMatrix = Matrix.Identity;
            counterscaleMatrix.Scale(1/scale, 1/scale);

            // The counter-scale Transform is set at once rather than at the end of the animation.
            Transform = new MatrixTransform(counterscaleMatrix);
        }

        /// <summary>
        /// Sizes the rotation icon so it keeps a constant on-screen size. It divides the base size
        /// by both the item scale and the work-area scale, for example an item at 2 inside a work
        /// area at 0.5 divides by 1. The positive-scale guard prevents division by zero, and the
        /// settings service is fetched once and cached.
        /// </summary>
        private void RotationIconCounterScale()
        {
            if (WorkArea != null && ScaleX > 0 && WorkArea.Scale.ScaleX > 0)
            {
                if (topLeftViewbox == null)
                {
                    return;
                }

                settings = settings ?? Locator.Current.GetService<PlayerSettings>();

                var rotateIconSize = ((double)ITEM_REMOVE_THRESHOLD * settings.UIScaleFactor) / ScaleX / WorkArea.Scale.ScaleX;

                rotationIcon.Width = rotateIconSize;
                rotationIcon.Height = rotateIconSize;
                // The negative top margin equal to the icon size lifts the icon fully above its
                // slot.
                rotationIcon.Margin = new Thickness(0, -rotateIconSize, 0, 0);

            }
        }
        private void CounterScaleScatterItemUI()
        {
            AdornerCounterScale();
            RotationIconCounterScale();
        }
        /// <summary>
        /// Counter-scaled controls inside the content are updated before the item's own adorners
        /// and rotation icon.
        /// </summary>
        private void CounterScaleMediaItemUI()
        {
            CounterScalableContainer?.UpdateCounterScaleControls();
            CounterScaleScatterItemUI();
        }

        /// <summary>
        /// Returns the length of each matrix column as the X and Y scale. For uniform scale s with
        /// any rotation, both values are s. A 90° rotation at scale 2 has M11 = 0, M21 = −2, M12 =
        /// 2, M22 = 0, which gives (2, 2).
        /// </summary>
        private static (double, double) GetMatrixScale(in Matrix m)
        {
            return (
                    Math.Sqrt(m.M11 * m.M11 + m.M21 * m.M21),
                    Math.Sqrt(m.M12 * m.M12 + m.M22 * m.M22)
                   );
        }

        /// <summary>
        /// A WPF Matrix.Rotate(θ) stores M11 = cos θ and M21 = −sin θ, so this returns −θ. A 30°
        /// rotation reads as −30, which is why ReturnFromFullScreen negates it.
        /// </summary>
        private static double GetMatrixRotationInDegrees(in Matrix m)
        {
            return Math.Atan2(m.M21, m.M11) * 180 / Math.PI;
        }

        /// <summary>
        /// Scales and centres the item's current bounds to fill the scatter view, animating over
        /// 250 ms. The first call saves the pre-fullscreen state, and later calls before
        /// ReturnFromFullScreen keep that saved state.
        /// </summary>
        private void FullScreenTransform()
        {
            if (window == null)
            {
                window = Window.GetWindow(this);
            }
            if (window == null)
            {
                return;
            }

            // Layout is forced first so that TransformToAncestor and RenderSize reflect the
            // current arrangement.
            window.UpdateLayout();

            GeneralTransform transformToAncestor;
            try
            {
                // If the item cannot be mapped to the scatter view, an error is logged and its own
                // RenderTransform is used instead.
                transformToAncestor = TransformToAncestor(scatterView);
            }
            catch (Exception)
            {
                LogHost.Default.Error("Fullscreen TransformToAncestor failed");
                transformToAncestor = RenderTransform;
            }

            var contentBounds = new Rect(RenderSize);
            if (mivm is RSM rsmvm)
            {
                // For screen-mirror models, the bounds come from the mirror's pixel size
                // multiplied by 4 rather than RenderSize.
                contentBounds = new Rect(new Size(4*rsmvm.PixelWidth, 4*rsmvm.PixelHeight));
            }
            Rect bounds = transformToAncestor.TransformBounds(contentBounds);

            // Uses the smaller fit factor so the whole item stays visible. With a 1920x1080 view
            // and 400x400 bounds, scale = min(2.7, 4.8) = 2.7. The width becomes 1080 and
            // centerOffsetX = (1920 − 1080)/2 = 420.
            var scaleFromHeight = scatterView.ActualHeight / bounds.Height;
            var scaleFromWidth = scatterView.ActualWidth / bounds.Width;
            var scale = Math.Min(scaleFromHeight, scaleFromWidth);

            var centerOffsetX = (scatterView.ActualWidth - bounds.Width * scale) / 2;
            var centerOffsetY = (scatterView.ActualHeight - bounds.Height * scale) / 2;

            Point topLeftOffset = transformToAncestor.Transform(new Point(0, 0));

            initialMatrix = RenderTransform.Value;

            // fullScreenCount 0 means this is a fresh entry, so the matrix, size and snap setting
            // to restore are saved. On repeated entries only snapAdjustAfterFullScreen can turn
            // on, when snap rotation was off before and is on now.
            if (fullScreenCount == 0)
            {
                sizeBeforeFullScreen = RenderSize;
                preFullScreenMatrix = initialMatrix;
                isSnapRotateDisabledBeforeFullScreen = MIVM.DisableSnapRotation;
                snapAdjustAfterFullScreen = false;
            }
            else
            {
                snapAdjustAfterFullScreen = snapAdjustAfterFullScreen
                    || (isSnapRotateDisabledBeforeFullScreen && !MIVM.DisableSnapRotation);
            }
            fullScreenCount++;

            // Scale multiplies the offsets too, so both offsets are then overwritten.
            // (topLeftOffset − bounds) is the distance of the item's origin from its bounding box
            // corner, which is non-zero when rotated. Scaled and added to the centring offset, it
            // places the scaled bounds in the middle.
            System.Windows.Media.Matrix animTarget = initialMatrix;
            animTarget.Scale(scale, scale);
            animTarget.OffsetX = centerOffsetX + (topLeftOffset.X - bounds.X) * scale;
            animTarget.OffsetY = centerOffsetY + (topLeftOffset.Y - bounds.Y) * scale;

            RenderTransform = new MatrixTransform(initialMatrix);

            (ScaleX, ScaleY) = GetMatrixScale(in animTarget);
            
            Matrix counterscaleMatrix = Matrix.Identity;
            counterscaleMatrix.Scale(ScaleX, ScaleY);

            // The counter-scale Transform is applied immediately and again when the animation
            // completes.
            Animate(initialMatrix, animTarget, null, 250, () =>
            {
                Transform = new MatrixTransform(counterscaleMatrix);
            }, true);
            Transform = new MatrixTransform(counterscaleMatrix);
        }

        /// <summary>
        /// Returns the saved pre-fullscreen matrix. When the snap adjustment is flagged, the
        /// current fullscreen rotation is prepended around the old centre, so the item returns with
        /// its present angle. Example: it was 10° before and snapped to 0°. The readings are −10
        /// and 0, so a −10° rotation is added, and 10 − 10 gives 0.
        /// </summary>
        private Matrix GetReturnFromFullScreenMatrix()
        {
            Matrix currentMatrix = RenderTransform.Value;
            Matrix m = preFullScreenMatrix;

            if (snapAdjustAfterFullScreen)
            {
                var currentRotation = GetMatrixRotationInDegrees(in currentMatrix);
                var initialRotation = GetMatrixRotationInDegrees(in m);
                m.RotateAtPrepend(initialRotation - currentRotation, sizeBeforeFullScreen.Width / 2, sizeBeforeFullScreen.Height / 2);
            }

            return m;
        }

        /// <summary>
        /// Restores the pre-fullscreen placement, animating over 500 ms unless skipAnimation is
        /// set. Resetting fullScreenCount first means the next FullScreenTransform saves fresh
        /// state.
        /// </summary>
        private void ReturnFromFullScreen(bool skipAnimation = false)
        {
            fullScreenCount = 0;

            Matrix from = RenderTransform.Value;
            Matrix to = GetReturnFromFullScreenMatrix();

            (ScaleX, ScaleY) = GetMatrixScale(in to);
            // The negation turns the −θ reading back into the rotation angle.
            Rotation = -GetMatrixRotationInDegrees(in to);

            Matrix counterscaleMatrix = Matrix.Identity;
            counterscaleMatrix.Scale(ScaleX, ScaleY);

            if (!skipAnimation)
            {
                Animate(from, to, null, 500, () =>
                {
                    Transform = new MatrixTransform(counterscaleMatrix);
                }, false);
                Transform = new MatrixTransform(counterscaleMatrix); 
            }
            else
            {
                // Without animation, the content's counter-scaled controls have to be updated here
                // directly.
                RenderTransform = new MatrixTransform(to);
                Transform = new MatrixTransform(counterscaleMatrix);
                CounterScalableContainer?.UpdateCounterScaleControls();
            }
            
            SetRotatedAdornerCursors();
        }

        private void SetZoomState(bool state)
        {
            mivm.Zoomed = state;
        }

        /// <summary>
        /// Returns true with no annotation model and false in edit mode. Otherwise EditMode is
        /// already false, so the result depends only on sentToFS.
        /// </summary>
        bool CanUnpin()
        {
            var annotVm = mivm.AnnotationViewModel;
            if (annotVm == null)
            {
                return true;
            }
            if (annotVm.EditMode)
            {
                return false;
            }
            return !annotVm.EditMode && !sentToFS;
        }
        #region zoom
        /// <summary>
        /// Writes all four zoom values to the view model. isUpdatingZoomProps is true only while
        /// these writes run, and the finally block clears it even if a setter throws.
        /// </summary>
        private void SetZoomProps(double scale, double centerX, double centerY)
        {
            try
            {
                isUpdatingZoomProps = true;
                MIVM.ZoomScale = scale;
                MIVM.Zoomed = (scale != 1.0);
                MIVM.ZoomCenterX = centerX;
                MIVM.ZoomCenterY = centerY;
            } finally
            {
                isUpdatingZoomProps = false;
            }
        }
        #endregion zoom

        //handles when user presses the MIRACAST stylus on the device in screenmirror or if our RM pen is used as a digitizer to operate itself, lets us push the inputs thru untouched to the miraged device which is marked with "touchbackEnabled" property in screenremote.  
        protected override void OnPreviewStylusDown(StylusDownEventArgs e)
        {
            // RSM miracast digitizer touchback - pass through without any modifications!
            if(MIVM != null && !MIVM.IsBrowser)
            {
                // Returning before base skips both the base handling and this item's own reaction.
                // Browser models never take this bypass.
                if(MIVM is RSM vm )
                {
                    if(vm.IsMiracast && vm.IsMiracastTouchbackEnabled)
                    {
                        return;
                    }
                }
            }
            //else continue as usual
            base.OnPreviewStylusDown(e);
            // Only real stylus devices mark the pen as down, show the controls, focus the item and
            // raise it.
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                isPenDown = true;
                ShowControls(false, true, false, false);
                SetScatterItemFocus();
                BringToTop();
            }
        }

        protected override void OnPreviewStylusUp(StylusEventArgs e)
        {
            // RSM miracast digitizer touchback - pass through without any modifications!
            if (MIVM != null && !MIVM.IsBrowser)
            {
                // Same touchback bypass as on stylus down, so isPenDown is left untouched for
                // those mirrors.
                if (MIVM is RSM vm)
                {
                    if (vm.IsMiracast && vm.IsMiracastTouchbackEnabled)
                    {
                        return;
                    }
                }
            }
            
            base.OnPreviewStylusUp(e);
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                isPenDown = false;
            }
        }
        
        //same principle like above - only for fingers - windows OS native touch, used for gesture toche, - since screen mirror now uses this all time for touchback, we disabled this here for this type of input
        private void OnPreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Touch downs are wrapped so that touch, mouse and pen share one PointerDown path.
            PointerDown(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Leaving the item with counted touches clears the one-shot control-hiding block, resets
        /// the touch count, stops rotate and pinning, and broadcasts that no touches remain. The
        /// lost-capture handlers below do the same.
        /// </summary>
        protected override void OnTouchLeave(TouchEventArgs e)
        {
            base.OnTouchLeave(e);
            BlockHidingControlsOnceOnPointerUp = false;
            if (numTouches > 0)
            {
                numTouches = 0;
                if( mivm != null)
                {
                    mivm.IsRotate = false;
                    mivm.IsBeingPinned = false;
                }
                MessageBus.Current.SendMessage<ScatterItemNoTouchesEvent>(new ScatterItemNoTouchesEvent(this));
            }
        }
        
        /// <summary>
        /// Starts a press. Presses that pass the early returns are counted in numTouches, and the
        /// positions PointerUp needs for its tap and drag checks are recorded.
        /// </summary>
        private void PointerDown(ReactivPointerArgs e)
        {
            // Recorded before the CanExecuteIO check, so it changes even when the press is
            // otherwise ignored.
            lastInputWasTouch = e.PointerType == ReactivPointerArgs.EventType.Touch;
            
            if (!mivm.CanExecuteIO)
            {
                return;
            }

            // The delete-button arm is cleared on every press and only set again, with its tick
            // time, when the hit element lies inside DeleteBtn.
            discardInkCloseButtonArmed = false;

            if (window == null)
            {
                window = Window.GetWindow(this);
            }

            if (window != null)
            {
                lastPointerPosInWindow = e.GetPosition(window);
            }

            if (this.FindChild("DeleteBtn") is Button deleteBtn)
            {
                var p = e.GetPosition(this);
                var hit = VisualTreeHelper.HitTest(this, p)?.VisualHit;
                if (hit != null && deleteBtn.FindIfChild(hit) != null)
                {
                    discardInkCloseButtonArmed = true;
                    discardInkCloseButtonDownTick = Environment.TickCount;
                }
            }

            // Builds a closure that, when the pointer is over the item's controls, pins the item
            // and ends the pinning gesture. It is called on the right-click path, on first touches
            // that can unpin, and again at the end, so each call can re-pin the item.
            static Func<bool> checkAndHandleIfMouseOverControls(ScatterViewItem scatterViewItem, ReactivPointerArgs e)
            {
                return () =>
                {
                    if (scatterViewItem.IsMouseOverControls() || scatterViewItem.IsMouseOverAdditionalControls(e)) 
                    {
                        scatterViewItem.IsPinned = true;
                        scatterViewItem.IsBeingPinned = false;
                        return true;
                    }
                    return false;
                };
            }

            var checkAndHandleMouse = checkAndHandleIfMouseOverControls(this, e);

            // The flag is consumed by the next PointerUp, which then skips hiding the controls
            // once.
            if (MIVM.DisableControls)
            {
                BlockHidingControlsOnceOnPointerUp = true;
            }

            ReleaseMouseCapture();

            e.CapturePointer(null);


            var avm = mivm?.AnnotationViewModel;

            // A right-click only runs the controls check and returns before numTouches changes.
            if (e.PointerType == ReactivPointerArgs.EventType.Mouse && e.RightButton == MouseButtonState.Pressed)
            {
                checkAndHandleMouse();
                return;
            }

            if(avm != null)
            {
                // In edit mode the two app IDs checked here show the controls. For touchback
                // mirrors this only happens inside the inner bounds.
                if (AppInfo.Instance.CurrentApp == AppID.ReactivStudio || AppInfo.Instance.CurrentApp == AppID.BuildSpaceMapper)
                {
                    if (avm.EditMode)
                    {
                        if(MIVM is ScreenMirrorConnectionViewModel miravm && miravm.IsMiracast && miravm.IsMiracastTouchbackEnabled)
                        {
                            //if finger is in the controls or close to control bar, dont make them visible
                            //unless finger closer to wareframe - therefore allow finger showing control if within InnerBounds of miracast, otherwise control bar will overlay the whole screen for the miracast user..
                            if (IsWithinScreenMirrorInnerBounds(e))
                            {
                                ShowControls(true, true, false, false);
                            }
                        }
                        else
                        {
                            ShowControls(true, true, false, false);
                        }
                    }
                }
            }

            if (!checkAndHandleMouse())
            {
                // Not being pinned from scatterview level, so restore these two states
                // which may have been set by other components
                if (avm != null)
                {
                    avm.OverAdditionalControls = false;
                    avm.PinsReleased = false;
                }
            }

            // Check for sticky text
            if (mivm is StickyNoteViewModel stickyVm)
            {
                // While editing sticky text, presses outside the title bar return here uncounted.
                // A title-bar press ends text editing in the two app IDs checked.
                if (stickyVm.EditTextMode)
                {
                    if (!stickyVm.IsHoldingTitleBar)
                    {
                        return;
                    }
                    if (AppInfo.Instance.CurrentApp == AppID.ReactivStudio || AppInfo.Instance.CurrentApp == AppID.BuildSpaceMapper)
                    {
                        stickyVm.EditTextMode = false;
                    }
                }
            }

            // pointArray[2] holds the down position in window units, and toolbarArray[0] holds it
            // in item units. PointerUp compares the latter with the up position.
            Point ptpt = e.GetPosition(window);
            Point ptpts = e.GetPosition(this);
            pointArray[2] = ptpt;
            toolbarArray[0] = ptpts;

            numTouches++;

            // A third simultaneous touch turns off zoomability. Nothing in this method turns it
            // back on.
            if (numTouches > 2)
            {
                IsZoomable = false;
            }

            // The first touch starts the unpin timer, unless the item cannot be unpinned or the
            // pointer is over controls. It also snapshots the transform and announces a single
            // touch.
            if (numTouches == 1)
            {
                startTouchTime = e.Timestamp;
                
                if (CanUnpin())
                {
                    //Clicking with mouse takes us from here.
                    if (!checkAndHandleMouse())
                    {
                        pinTime = e.Timestamp;
                        unpinTimer.Start();
                        mivm.IsBeingPinned = true;
                    }
                    startTransform = new MatrixTransform(RenderTransform.Value);
                }

                SetScatterItemFocus();
                
                MessageBus.Current.SendMessage<ScatterItemSingleTouchEvent>(new ScatterItemSingleTouchEvent(this));
            }
            else if (numTouches > 1)
            {
                // Extra touches stop rotation on a pinned item, otherwise they apply the transform
                // overlay.
                if (IsPinned)
                {
                    mivm.IsRotate = false;
                }
                else
                {
                    SetScatterItemTransformOverlay();
                }
            }

            checkAndHandleMouse();
        }

        private void OnTouchMove(object sender, TouchEventArgs e)
        {
            // Only acts while the rotation icon is held. Moves are forwarded as pointer moves when
            // the right button simulates touch, and the touch device is recaptured to this item
            // first if it was captured elsewhere.
            if (rotationIconMouseDown)
            {
                TouchDevice touchDevice = e.TouchDevice;
                IInputElement touchCaptured = touchDevice?.Captured;

                // HACK: If mouse pointer is hovering over scatteritem but it's capturing something else, and the
                // mouse button is down simulating touch, force it to be captured here.
                if (mState.RightMouseIsDown && touchCaptured != this && touchDevice != null)
                {
                    touchDevice.Capture(this);
                    touchCaptured = touchDevice.Captured;
                }

                if (mState.RightMouseIsDown && touchCaptured == this)
                {
                    ScatterViewItem_PreviewPointerMove(this, new ReactivPointerArgs(e));
                }
            }
        }

        private void OnPreviewTouchUp(object sender, TouchEventArgs e)
        {
            // HACK: Filter out spurious simulated touch events, based on the implementation in the original OnTouchUp
            if ((e.TouchDevice as MouseTouchDevice != null) && (System.Windows.Input.Mouse.LeftButton == MouseButtonState.Pressed))
            {
                return;
            }

            // Rotation-icon and right-button gestures get their button-up handling before the
            // shared PointerUp.
            if (rotationIconMouseDown || mState.RightMouseIsDown)
            {
                ScatterViewItem_PointerButtonUp(this, new ReactivPointerArgs(e));
            }

            PointerUp(sender, new ReactivPointerArgs(e));
        }
        
        //this is the main method for all previewtouchup, whether they come from mouse, miracast or other.
        private void PointerUp(object sender, ReactivPointerArgs e)
        {
            if (window == null)
            {
                window = Window.GetWindow(this);
            }

            if (window != null)
            {
                lastPointerPosInWindow = e.GetPosition(window);
            }

            Point prePt = e.GetPosition(this);
            Point pt = prePt;

            // The one-shot block is read and cleared at the start, so it affects only this
            // release.
            var blockHidingControlsThisOnce = BlockHidingControlsOnceOnPointerUp;
            BlockHidingControlsOnceOnPointerUp = false;

            // A count of 1 means this release lifts the last touch, so the inactivity timer
            // restarts.
            if (numTouches == 1)
            {
                ResetInactivityTimer();
            }

            //THIS IS ESSENTIAL TO BRING THE GOOGLE APPS AND WEBVIEWS IF CLICKED, LOWER IN CONTROL!!!!
            if (AppInfo.Instance.CurrentApp == AppID.GoogleSlides)
            {
                // For the one app ID checked, an up on a visible screenshot card only lowers the
                // touch count and returns. The count is clamped at zero, with a no-touches
                // broadcast, and all controls and tap logic are skipped.
                var screenShotCard = ((this).FindChild("ScreenShotCard")) as UIElement;
                if (screenShotCard != null && screenShotCard.IsVisible)
                {
                    var shotCardTouchPt = e.GetPosition(screenShotCard);
                    HitTestResult result = VisualTreeHelper.HitTest(screenShotCard, shotCardTouchPt);
                    if (result != null)
                    {
                        numTouches--;

                        if (numTouches <= 0)
                        {
                            numTouches = 0;
                            if (mivm != null)
                            {
                                mivm.IsRotate = false;
                            }
                            MessageBus.Current.SendMessage<ScatterItemNoTouchesEvent>(new ScatterItemNoTouchesEvent(this));
                        }

                        return;
                    }
                }
            }

            // Right-button releases hide the controls and return before the touch count is
            // lowered.
            if (mState.RightMouseIsDown)
            {
                ShowControls(false, false, false, false);
                return;
            }

            if (mivm.DisableControls)
            {
                var canShowControls = true;

                if (MIVM is ScreenMirrorConnectionViewModel miravm && miravm.IsMiracast && miravm.IsMiracastTouchbackEnabled)
                {
                    var preP = toolbarArray[0];
                    var postP = pt;

                    var dx = (postP.X - preP.X);
                    var dy = (postP.Y - preP.Y);

                    // Compares the squared movement against 15² = 225. With dx = 9 and dy = 12 the
                    // value is 225, so the controls may show. With dx = dy = 12 it is 288, so they
                    // do not. The release must also fall within the mirror's inner bounds.
                    var m6 = dx * dx + dy * dy;

                    const int mirroringSensitivityThreshold = 15 * 15;
                    var minDistanceCheckIsOk = m6 <= mirroringSensitivityThreshold;
                    var dragOnInnerBoundsOk = IsWithinScreenMirrorInnerBounds(e);
                    canShowControls = minDistanceCheckIsOk && dragOnInnerBoundsOk;
                }

                if (canShowControls)
                {

                    if (mivm is WebViewModel)
                    {
                        if (!IsTouchOrMouseDownOverHiddenControlBar(e))
                        {
                            ShowControls(true, mivm.IsPinned, false, false);
                        }
                    }
                    else
                    {
                        ShowControls(true, mivm.IsPinned, false, false);
                    }
                }
            }
            else
            {
                // With the block set, the controls stay as they are and only the inactivity timer
                // restarts.
                if (!blockHidingControlsThisOnce)
                {
                    ShowControls(false, true, false, false);
                }
                else
                {
                    ResetInactivityTimer();
                }
            }

            ReleaseMouseCapture();

            e.CapturePointer(null);

            toolbarArray[1] = pt;
            // After lowering the count, one remaining touch keeps the item in the pinning state
            // and resyncs scaleMatrix from Transform. Zero or fewer broadcasts no touches and
            // clamps the count at zero.
            numTouches--;

            if (numTouches == 1)
            {
                mivm.IsRotate = false;
                mivm.IsBeingPinned = true; //else it gets hidden at every second touch..
                scaleMatrix = Transform.Value; //and this gets rid of the shrinking on double and multi touches
            }

            if (numTouches <= 0)
            {
                MessageBus.Current.SendMessage<ScatterItemNoTouchesEvent>(new ScatterItemNoTouchesEvent(this));

                numTouches = 0;
                mivm.IsRotate = false;
            }

            updateTouchUp.OnNext(e);

            // Annotation editing or pen selection always leaves the item pinned after a release.
            if (mivm.AnnotationViewModel != null && (mivm.AnnotationViewModel.EditMode || mivm.AnnotationViewModel.PenSelectEnabled))
            {
                mivm.IsBeingPinned = false;
                IsPinned = mivm.IsPinned = true;
            }

            StopAutoPanning();

            // The tap analysis below runs only for a zoomable item that has an annotation model,
            // no save prompt and no active annotation tool. A tool mode zeroes the current time
            // slot.
            if (!IsZoomable)
            {
                return;
            }
            if (mivm == null)
            {
                return;
            }
            if (mivm.AnnotationViewModel == null)
            {
                return;
            }
            if (mivm.AnnotationViewModel.SavePromptVisible)
            {
                return;
            }
            if (mivm.AnnotationViewModel.EditMode ||
                mivm.AnnotationViewModel.ColorPickerEnabled ||
                mivm.AnnotationViewModel.PenSelectEnabled ||
                mivm.AnnotationViewModel.SizeSelectEnabled)
            {
                pointTimeArray[pointIndex] = 0;
                return;
            }


            //Get distance between two latest points when touchup
            var ptp = e.GetPosition(window);
            // pointIndex alternates between slots 0 and 1, so pointArray[0..1] and pointTimeArray
            // hold the two most recent releases.
            pointIndex = (pointIndex + 1) % 2;
            pointArray[pointIndex] = ptp;
            pointTimeArray[pointIndex] = e.Timestamp;



            if (maxtouchcount <= 1)
            {
                int diffTime = Math.Abs(pointTimeArray[0] - pointTimeArray[1]);
                // Converts ticks to milliseconds and masks off the sign bit, keeping the value
                // between 0 and int.MaxValue.
                LastTimeTouched = (int)((DateTime.Now.Ticks / 10000) & int.MaxValue);
                var judgeVec1 = new Vector(pointArray[0].X - pointArray[1].X, pointArray[0].Y - pointArray[1].Y);//touchupつ前の点とその一つ前の点
                var judgeVec2 = new Vector(pointArray[0].X - pointArray[2].X, pointArray[0].Y - pointArray[2].Y);//touchupつ前の点とdown時の点
                var judgeVec3 = new Vector(toolbarArray[1].X - toolbarArray[0].X, toolbarArray[1].Y - toolbarArray[0].Y);

                // A release more than DOUBLE_TAP_DELAY after the previous one, with less than 50
                // units of movement since the press, counts as a tap. It clears the annotation pin
                // flags and the right-button memory when any listed condition holds, such as a pen
                // or a press longer than the delays. Both branches return.
                if (diffTime > DOUBLE_TAP_DELAY && judgeVec3.Length < 50)//Checks if clicking on a point and if it differs too much
                {
                    int diffTimeStart = Math.Abs(startTouchTime - e.Timestamp);

                    if (mState.RightMouseWasDown || mivm.ControlBarHasTouchDown
                        || !(diffTimeStart < DOUBLE_TAP_DELAY)// Clicking/tapping is < 300ms
                        || !(diffTimeStart < UNPINTIME)
                        || mivm.AnnotationViewModel.OverAdditionalControls
                        || mivm.AnnotationViewModel.PinsReleased
                        || e.PointerType == ReactivPointerArgs.EventType.Pen)// lets not unpin when holding pen...
                    {
                        mivm.AnnotationViewModel.PinsReleased = false;
                        mivm.AnnotationViewModel.OverAdditionalControls = false;
                        mState.RightMouseWasDown = false;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Losing mouse capture mid-gesture resets the count and state in the same way as touch
        /// leave.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            BlockHidingControlsOnceOnPointerUp = false;
            if (numTouches > 0)
            {
                numTouches = 0;
                if (mivm != null)
                {
                    mivm.IsRotate = false;
                    mivm.IsBeingPinned = false;
                }
                MessageBus.Current.SendMessage<ScatterItemNoTouchesEvent>(new ScatterItemNoTouchesEvent(this));
            }
        }

        /// <summary>
        /// Lost touch capture gets the same reset as lost mouse capture.
        /// </summary>
        protected override void OnLostTouchCapture(TouchEventArgs e)
        {
            base.OnLostTouchCapture(e);
            BlockHidingControlsOnceOnPointerUp = false;
            if (numTouches > 0)
            {
                numTouches = 0;
                if (mivm != null)
                {
                    mivm.IsRotate = false;
                    mivm.IsBeingPinned = false;
                }
                MessageBus.Current.SendMessage<ScatterItemNoTouchesEvent>(new ScatterItemNoTouchesEvent(this));
            }
        }

        /// <summary>
        /// Matrix is a struct, so the caller's matrix is not changed. Video models get rotation,
        /// then aspect scaling, then an X shift applied to the copy. Every other model gets the
        /// identity, and the input is discarded.
        /// </summary>
        private Matrix GetPortraitMatrix(Matrix matrix)
        {
            if (MIVM is VideoItemViewModel vm)
            {
                matrix.Rotate(vm.PortaitRotation);
                matrix.Scale(vm.PortaitAspectRatioX, vm.PortaitAspectRatioY);
                matrix.Translate(vm.PortaitTranslateX, 0);
                return matrix;
            }
            else
            {
                return Matrix.Identity;
            }
        }
    }
}
