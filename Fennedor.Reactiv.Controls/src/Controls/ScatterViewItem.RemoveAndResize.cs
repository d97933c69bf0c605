/*
 * Runs a scatter item's animated removal and delete confirmation, its content zoom and restore,
 * its selection highlight and its handle-based resize. A resize is a cycle: a handle's
 * ManipulationStarting handler records which handle is down in resizeBtnDownState, sets the
 * cursor, pins the item and stores the starting corner-to-corner length in lastBoundsMagnitude.
 * AdornerManipulationDelta then scales the item about the opposite corner using GetOppositePoints
 * and GetDist. AdornerManipulationCompleted resets resizeBtnDownState to none, which turns later
 * deltas into no-ops. Remove computes a target icon matrix, animates the item toward it after a
 * delay and then posts a RemoveMediaItemEvent on the message bus. DeleteScatterItem sends inked
 * items through a Yes/No popup and sticky notes through a save before it calls Remove.
 */
namespace Fennedor.Reactiv.Controls
{
    using ReactiveUI;
    using Splat;
    using System;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Annotations;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Threading;
    using Fennedor.Core;
    using Fennedor.Helpers;
    using Fennedor.Input;
    using Fennedor.Input.Utility;
    using Fennedor.Reactiv.Controls.Helpers;
    using Fennedor.Reactiv.Controls.Interfaces;
    using Fennedor.Reactiv.Events;
    using Fennedor.Reactiv.ViewModels;
    using Fennedor.Reactiv.Views;
    using Fennedor.Services;
    using Fennedor.Views;

    public partial class ScatterViewItem : ContentControl
    {
        /// <summary>
        /// Animates the content's own transform from its current matrix back to identity, or to the
        /// portrait matrix for a rotated portrait video. Nothing happens unless the content exists
        /// and already carries a MatrixTransform, because that matrix is the animation's start
        /// point.
        /// </summary>
        public void RestoreContent(int timeInMilliseconds = 250)
        {
            //gather the transformation of the item who's content is being zoomed 
            //because it needs to be revert back to the original state if it happens to be in the zoom in state.
            if (this.PART_Content?.RenderTransform is not MatrixTransform curTransform)
            {
                return;
            }

            // Identity means no zoom or pan on the content. A portrait video that is shown rotated
            // must keep its rotation, so its target is built by GetPortraitMatrix instead.
            var restoreMatrix = Matrix.Identity;
            if (MIVM is VideoItemViewModel {IsPortraitAndRotated: true} videoItem)
            {
                restoreMatrix = GetPortraitMatrix(restoreMatrix);
            }

            AnimateDoubleTapZoom(curTransform.Matrix, restoreMatrix);
        }

        /// <summary>
        /// When double tap zooming this is used to control zoom. also used to restore content back to its former state
        /// </summary>
        /// <param name="fromMatrix"></param>
        /// <param name="toMatrix"></param>
        /// <param name="timeInMilliseconds"></param>
        public void AnimateDoubleTapZoom(Matrix fromMatrix, Matrix toMatrix, int timeInMilliseconds = 250)
        {
            if (PART_Content == null)
            {
                return;
            }

            // Replacing the transform with a fresh MatrixTransform at the start matrix makes the
            // animation begin at fromMatrix. It also ensures that the cast in the per-frame
            // callback finds a MatrixTransform.
            PART_Content.RenderTransform = new MatrixTransform(fromMatrix);

            var animator = new RAnimator();
            // Each call of onMoveAction receives an intermediate value, which the callback casts
            // to Matrix and writes into the content transform.
            var anim = new RMatrixAnimation(from: fromMatrix,
                                            to: toMatrix,
                                            duration: TimeSpan.FromMilliseconds(timeInMilliseconds),
                                            onMoveAction: o =>
                                            {
                                                // The template part can be gone by the time a frame
                                                // fires, so each frame checks it again.
                                                if (PART_Content == null)
                                                {
                                                    return;
                                                }
                                                var matrixTransform = (MatrixTransform)PART_Content.RenderTransform;
                                                matrixTransform.Matrix = (Matrix)o;
                                                // Subscribers to contentTransformChanged get a new
                                                // MatrixTransform on each frame, not the live one.
                                                // CounterScaleMediaItemUI runs on every frame so its
                                                // adjustment follows the zoom level as it changes.
                                                contentTransformChanged.OnNext(new MatrixTransform(matrixTransform.Matrix = (Matrix)o));
                                                CounterScaleMediaItemUI();
                                            },
                                            easingFunction: new ExponentialEase());

            // Bitmap caching is recalculated once, when the animation finishes, rather than on
            // every frame.
            animator.Add(anim, 
            action: () =>
            {
                ReCalcBitmapCaching();
            });
            animator.BeginAnimations();
        }

        /// <summary>
        /// If item is a multiple selection item(or soley selected), it changes the background color to gray.
        /// especially for A/O
        /// </summary>
        public void Select()
        {
            // Only the content's direct parent is recolored. The highlight is a gray parent
            // background plus 80% content opacity, and Deselect reverses both.
            if (PART_Content == null || PART_Content.Parent == null)
            {
                return;
            }

            (PART_Content.Parent as Grid).Background = System.Windows.Media.Brushes.Gray;
            PART_Content.Opacity = 0.8;
        }

        /// <summary>
        /// Restore the background color to empty
        /// </summary>
        public void Deselect()
        {
            //Empty background
            if (PART_Content == null || PART_Content.Parent == null)
            {
                return;
            }

            // The background is cleared only when the parent is a Grid; opacity goes back to fully
            // opaque in either case.
            if (PART_Content.Parent is Grid parent)
            {
                parent.Background = null;
            }
            PART_Content.Opacity = 1;
        }

        /// <summary>
        /// Remove item from the library, called directly from UpdateMediaCollection in LibraryViewModel, invoked via ScatterView VM change event if mi removed from current tab
        /// </summary>
        public void Remove(int delay = 0, bool skipAnim = false)
        {
            // The view model is flagged as removed and off the canvas before any early return, so
            // even an item that exits below without animating is still marked removed.
            if (MIVM != null)
            {
                MIVM.WasRemoved = true;
                MIVM.IsOnCanvas = false;
            }

            //store from matrix for animation
            var originalMatrix = ((MatrixTransform)this.RenderTransform).Matrix;

            // The remaining steps need the owning ScatterView, its canvas and the current library
            // view model. If any of them is missing, the method stops after flagging the view
            // model and sends no RemoveMediaItemEvent.
            if (scatterView == null || mivm == null)
            {
                return; //item not initialized yet....
            }

            if (scatterView.MainCanvas == null)
            {
                return; //no canvas to go back to
            }

            LibraryViewModel lvm = AppInfo.Instance.CurrentLibraryVM;
            if (lvm == null)
            {
                return;
            }

            // The annotation control is hidden and made non-hit-testable, so it neither shows nor
            // takes input during the exit animation.
            var adorner = this.GetTemplateChild("AnnotationControl");
            if (adorner is ContentControl annotationControl)
            {
                annotationControl.Visibility = Visibility.Hidden;
                annotationControl.IsHitTestVisible = false;
            }

            //If /when library is opened manually calculate where this item resides in the media tab (list/grid). 
            //set the from matrix for the animation based on 
            //1. if the media item is in the current tab
            //2. position within that tab

            bool mivmFound = false;
            // Counts the visible items that come before this one in the media tab's current list;
            // that count sets how far right its thumbnail sits. If the item is not in the list,
            // the loop runs to the end and mivmFound stays false.
            int visiableElementCnt = 0;
            if (lvm.MediaTab.CurrentItems != null)
            {
                foreach (var mediaItem in lvm.MediaTab.CurrentItems)
                {
                    if (mediaItem.Id == mivm.Id)
                    {
                        //found 
                        mivmFound = true;
                        break;
                    }
                    if (mediaItem.IsVisible)
                    {
                        visiableElementCnt++;
                    }
                }
            }

            // scale is how many times larger the original size is than the thumbnail it must fit
            // into, and the tighter dimension decides it. For example, with a 160x90 thumbnail
            // (ratio 1.78) and an 800x600 item (ratio 1.33), the thumbnail is wider. So scale =
            // 600 / 90 = 6.67, the shrunk item is 120x90, and it is centered with (160 - 120) / 2
            // = 20 of horizontal padding.
            var defaultSize = ReactivSuite.ThumbSize;
            var scale = (defaultSize.Width / defaultSize.Height > this.OriginalSize.Width / this.OriginalSize.Height) ? 
                            this.OriginalSize.Height / defaultSize.Height : this.OriginalSize.Width / defaultSize.Width;
            var toX = 0.0;
            var toY = 0.0;
            // The item flies back to its own thumbnail only when all of these hold: it is listed
            // in the current media tab, the library is expanded, the media tab is selected, and it
            // is neither a screen-mirror nor a webcam connection. Otherwise it heads to the bottom
            // of the canvas or of the scribble sheet.
            if (mivmFound && !lvm.Collapsed && lvm.SelectedTab == lvm.MediaTab && mivm is not ScreenMirrorConnectionViewModel && mivm is not WebcamConnectionViewModel)
            {
                //this calculates the x,y matrix to send back to from whence it came
                toX = ((lvm.MediaTab.CurrentFolders.Count * 185) - ((lvm.MediaTab.CurrentFolders.Count > 0) ? 9 : 0)) + (visiableElementCnt * 184) + ZOOMIN_MAX_Scale_Value - LibraryMediaTabView.Delta + ((defaultSize.Width - this.OriginalSize.Width / scale) / 2);
                // toX above adds a fixed step per folder (minus a gap when there are folders), a
                // fixed step per visible item ahead of this one, the two offsets and the centering
                // padding. The result is then clamped to lie between -184 and the canvas width.
                toX = Math.Min(toX, scatterView.MainCanvas.ActualWidth); 
                toX = Math.Max(toX, -184);

                //always rotated so no need to check for Rotation
                toY = lvm.Position.Y + 76 + ((defaultSize.Height - this.OriginalSize.Height / scale) / 2);
                // toY is the library's vertical position plus a fixed offset and the vertical
                // centering padding. On a scribble sheet, x is clamped to the scroll viewer's
                // width instead, and the point, computed in scroll-viewer space, is mapped into
                // MainCanvas space with TranslatePoint.
                if (ScribbleSheet != null)
                {
                    //clamp to right side of scribble
                    toX = Math.Min(toX, ScribbleSheet.ScrollViewer.ActualWidth);
                    toX = Math.Max(toX, -184);

                    var pt = ScribbleSheet.ScrollViewer.TranslatePoint(new Point(toX, toY), (UIElement)scatterView.MainCanvas);
                    toX = pt.X;
                    toY = pt.Y;
                }
            }
            else
            {
                //just set it to the drop down area at the bottom center of the canvas
                if (ScribbleSheet != null)
                {
                    //clamp to right side of scribble
                    toX = Math.Min(toX, ScribbleSheet.ScrollViewer.ActualWidth);
                    // toX is still 0 here, so the clamps leave it at 0. The target is therefore
                    // the scroll viewer's bottom-left corner, mapped into canvas coordinates.
                    toX = Math.Max(toX, -184);
                    toY = ScribbleSheet.ScrollViewer.ActualHeight;
                    var pt = ScribbleSheet.ScrollViewer.TranslatePoint(new Point(toX, toY), (UIElement)scatterView.MainCanvas);
                    toX = pt.X;
                    toY = pt.Y;
                }
                else
                {
                    // Without a scribble sheet, the shrunk item is centered horizontally at the
                    // canvas's bottom edge. For example, a 1920-wide canvas and a 120-wide shrunk
                    // item give toX = (1920 - 120) / 2 = 900.
                    toX = (scatterView.MainCanvas.ActualWidth - this.OriginalSize.Width / scale) / 2;
                    toY = scatterView.MainCanvas.ActualHeight;
                }
            }
            
            var iconTransform = Matrix.Identity;
            // Multiplying in the work area's scale makes the final 1 / scale shrink also undo the
            // work area's zoom.
            scale *= this.WorkArea.Scale.ScaleX;
            // A zero original size makes both ratios above 0/0 = NaN, so the comparison fails and
            // scale becomes 0, which would make 1 / scale infinite. In that case the fixed
            // constants replace both the target and the scale.
            if (OriginalSize.Width == 0 && OriginalSize.Height == 0)
            {
                toX = INACTIVTY_OVER_ELAPSED;
                toY = INACTIVTY_OVER_ELAPSED;
                scale = ZOOMIN_MAX_Scale_Value;
            }
            // Matrix.Scale and then Matrix.Translate append in that order, so the icon matrix maps
            // a point p to p / scale + (toX, toY): it shrinks first, then moves to the target.
            iconTransform.Scale(1 / scale, 1 / scale);
            iconTransform.Translate(toX, toY);
            
            // Before the exit starts, the item's transform is reset to a new MatrixTransform
            // holding its current matrix, and any content zoom is animated back.
            this.RenderTransform = new MatrixTransform(originalMatrix);
            RestoreContent();

            var vm = this.DataContext as MediaItemViewModel;
            // If keyboard focus is inside the item being removed, focus moves to the stage
            // background in Stage and Whiteboard, or to the scribble sheet's scroll viewer. In
            // other apps, or when the view is missing, focus stays where it is.
            if (this.IsKeyboardFocusWithin)
            {
                var shellView = Locator.Current.GetService<IShellContentView>();
                switch (AppInfo.Instance.CurrentApp)
                {
                    case AppID.Stage:
                    case AppID.Whiteboard:
                        {
                            var stageView = shellView?.StageView;
                            if (stageView == null)
                            {
                                break;
                            }
                            stageView.BackgroundView.Focus();
                            break;
                        }
                    case AppID.ScribbleSheet:
                        {
                            var view = shellView?.ScribbleSheet;
                            if (view == null)
                            {
                                break;
                            }
                            view.ScrollViewer.Focus();
                            break;
                        }
                }
            }

            // With skipAnim, the item is detached from each mirroring view that currently shows
            // its grid, and the removal event is sent at once, with no animation or delay.
            if (skipAnim)
            {
                //Remove this item from the MirroringView because of global remove
                if (this.sView?.CurrentVisual == this.PART_Grid)
                {
                    sView.CurrentVisual = null;
                }
                if (this.sTopView?.CurrentVisual == this.PART_Grid)
                {
                    sTopView.CurrentVisual = null;
                }
                if (this.sRightView?.CurrentVisual == this.PART_Grid)
                {
                    sRightView.CurrentVisual = null;
                }

                // The event carries the DataContext as a MediaItemViewModel, which is null when
                // the DataContext is of some other type.
                MessageBus.Current.SendMessage(new RemoveMediaItemEvent(vm));
            }
            else
            {
                // Timing relative to delay: at +150 ms a 500 ms eased animation from the stored
                // matrix to the icon matrix starts. At +250 ms the item stops taking hits, and at
                // the same +250 ms it is detached from the mirroring views and the removal event
                // is sent, 100 ms after the animation was started.
                this.ExecuteWithDelay(() =>
                {
                    Animate(originalMatrix, iconTransform, new ExponentialEase(), 500, null);

                }, delay + 150);

                this.ExecuteWithDelay(() =>
                {
                    this.IsHitTestVisible = false;
                }, delay + 250);


                //remove the item from the parent ScatterView after animation completes
                this.ExecuteWithDelay(() =>
                {
                    //Remove this item from the MirroringView because of global remove
                    if (this.sView?.CurrentVisual == this.PART_Grid)
                    {
                        this.sView.CurrentVisual = null;
                    }
                    if (this.sTopView?.CurrentVisual == this.PART_Grid)
                    {
                        this.sTopView.CurrentVisual = null;
                    }
                    if (this.sRightView?.CurrentVisual == this.PART_Grid)
                    {
                        this.sRightView.CurrentVisual = null;
                    }

                    MessageBus.Current.SendMessage(new RemoveMediaItemEvent(vm));
                }, delay + 250);

            }

        }

        /// <summary>
        /// async void, so callers cannot await it. IsDeleteScatterItemEnabled acts as a latch: it
        /// is cleared on entry and set again only when the user answers No to the ink prompt, so
        /// repeated calls do nothing while a prompt or a removal is pending.
        /// </summary>
        public async void DeleteScatterItem()
        {
            if (MIVM == null)
            {
                return;
            }

            if (!MIVM.IsDeleteScatterItemEnabled)
            {
                return;
            }

            MIVM.IsDeleteScatterItemEnabled = false;

            //store from matrix for animation
            var extMatrix = ((MatrixTransform)this.RenderTransform).Matrix;

            // Inked items other than sticky notes need the user to confirm before they are
            // discarded.
            if (MIVM.IsInked && MIVM is not StickyNoteViewModel)
            {
                if (MIVM is WebViewModel)
                {
                    updateTouchUp.OnNext(null);//to clear shared mouse input
                }
                // if this item is inked and we are deleting it, we need to first show a popup 
                // confirming if they really want to delete this inked item
                PlacementMode placement = PlacementMode.Center;
                UIElement target = null;
                double hOffset = 0;
                double vOffset = 0;
                // If the delete button is armed and was pressed within the last 1500 ms, the
                // prompt opens to the left of DeleteBtn. Otherwise it opens at the last pointer
                // position in the window, and with neither it is centered with no target.
                // Subtracting TickCount values gives elapsed milliseconds even across the
                // counter's wrap, because the arithmetic is unchecked.
                int nowTick = Environment.TickCount;
                if (this.discardInkCloseButtonArmed && (nowTick - discardInkCloseButtonDownTick) < 1500)
                {
                    var deleteBtn = VisualUtility.FindChild(this, "DeleteBtn")
                        as UIElement;

                    if (deleteBtn != null)
                    {
                        target = deleteBtn;
                        placement = PlacementMode.Left;
                    }
                }
                else
                {
                    var win = window ?? Window.GetWindow(this);
                    if (win != null && lastPointerPosInWindow.HasValue)
                    {
                        target = win;
                        placement = PlacementMode.RelativePoint;
                        hOffset = lastPointerPosInWindow.Value.X;
                        vOffset = lastPointerPosInWindow.Value.Y;
                    }
                }

                // The arm flag is cleared on every prompt, so a later delete starts unarmed.
                this.discardInkCloseButtonArmed = false;

                var popup = new PopupMessageBox
                {
                    Title = LocalizationProviderHelper.GetLocalizedValue<string>("DiscardInk"),
                    UseButtonIcons = true,
                    MessageBoxButtons = StandardMessageBoxButton.YesNo,
                    Placement = placement,
                    PlacementTarget = target,
                    HorizontalOffset = hOffset,
                    VerticalOffset = vOffset
                };

                var result = await popup.ShowAsync();
                // None is treated the same as Yes and removes the item.
                if (result == StandardMessageBoxResult.Yes || result == StandardMessageBoxResult.None)
                {
                    //delete
                    Remove();
                }
                else
                {
                    // Declining restores full opacity. Unless sentToFS is set or there is no start
                    // transform, it also animates the item back to startTransform.
                    this.Opacity = 1;
                    //fancy way to restore
                    if (startTransform != null && !sentToFS)
                    {
                        Animate(extMatrix, startTransform.Matrix, null, 500, () =>
                        {
                            //restore rotation and scale if needed  //this has to be done becuase with meyhod restore tranform sometimes the transform for some reason becomes incorrect
                            if (startTransform != null)
                            {
                                // Rotation and scale are read back from the start matrix. A WPF
                                // rotation by θ with uniform scale s has M11 = s·cos θ and M21 =
                                // −s·sin θ, so Atan2(M21, M11) gives −θ and Rotation ends up as θ.
                                // Near ±90° the cosine is about 0, so the scale is taken as M21 /
                                // sin instead. For example, θ = 30° and s = 2 give M11 = 1.732 and
                                // M21 = −1, so angle = −30, Rotation = 30 and scale = 1.732 /
                                // cos(−30°) = 2.
                                var radians = Math.Atan2(startTransform.Matrix.M21, startTransform.Matrix.M11);
                                var angle = radians * 180 / Math.PI;

                                Rotation = -angle;
                                ScaleX = ScaleY = Math.Abs(Math.Round(angle)) == 90 ? startTransform.Matrix.M21 / Math.Sin(radians) : startTransform.Matrix.M11 / Math.Cos(radians);
                                this.SetPlacementPropsOnViewModel();

                                // scaleMatrix is rebuilt from the current Transform, or from
                                // identity when there is none, and then scaled by the stored delta
                                // scale about the stored scale origin.
                                this.scaleMatrix = (this.Transform == null) ? Matrix.Identity : this.Transform.Value;
                                this.scaleMatrix.ScaleAt(currentDeltaScale.X, currentDeltaScale.Y, currentScaleOrigin.X, currentScaleOrigin.Y);
                            }
                           
                        }, true);
                    }

                    // Only this No path re-enables deletion; every path that calls Remove leaves
                    // it disabled.
                    MIVM.IsDeleteScatterItemEnabled = true;
                }
            }
            else if (mivm is StickyNoteViewModel snvm)
            {
                // A sticky note in text-edit mode first hides the pop-out keyboard and leaves edit
                // mode, then waits SNAP_ROTATION_TOGGLE_TRANS_THRESHOLD milliseconds before
                // saving. Because the save is awaited, Remove runs only after SaveSafely
                // completes.
                if (snvm.EditTextMode)
                {
                    Locator.Current.GetService<IShellFloatingKeyboard>().FloatingKeyboardViewModel.ShowPopOutKeyboard = false;
                    snvm.EditTextMode = false;
                    await Task.Delay(SNAP_ROTATION_TOGGLE_TRANS_THRESHOLD);
                }
                await StickyNoteViewModel.SaveSafely(snvm);
                Remove();
            }
            else
            {
                //Simply remove item from canvas and associated media grid
                Remove();
            }
        }

        public void UpdateScaleMatrix()
        {
            // Takes a snapshot of the item's current render transform as the base matrix for later
            // scaling.
            scaleMatrix = this.RenderTransform.Value;
        }

        /// <summary>
        /// Keeps the resize handles at a constant on-screen size regardless of item and work area scale.
        /// </summary>
        private void AdornerCounterScale()
        {
            // The negated comparisons reject NaN as well as zero and negative scales, so the
            // divisions below never divide by zero.
            if (WorkArea == null || !(ScaleX > 0) || !(WorkArea.Scale.ScaleX > 0))
            {
                return;
            }

            // Sizing is skipped entirely unless every checked handle element exists.
            if (topLeftViewbox == null || topRightViewbox == null || bottomLeftViewbox == null || bottomRightViewbox == null)
            {
                return;
            }

            if (centerLeftViewbox == null || centerRightViewbox == null || centerBottomAdorner == null)
            {
                return;
            }

            settings = settings ?? Locator.Current.GetService<PlayerSettings>();
            // The handle size divides out both the item's scale and the work area's scale, so its
            // on-screen size stays at the base size times UIScaleFactor. For example, a base of 40
            // with UIScaleFactor 1, ScaleX 2 and a work area scale of 0.5 gives 40 / 2 / 0.5 = 40.
            var handleSize = ResizeButtonHelper.RESZIEBUTTONBASESIZE * settings.UIScaleFactor / ScaleX / WorkArea.Scale.ScaleX;

            void SizeHandle(FrameworkElement handle)
            {
                handle.Width = handleSize;
                handle.Height = handleSize;
            }

            SizeHandle(topLeftViewbox);
            // Each handle gets a negative margin equal to its full width on its outer sides, which
            // pushes it outside the item's edges. One offset serves every handle because all of
            // them share handleSize.
            var offset = -topLeftViewbox.Width;
            topLeftViewbox.Margin = new Thickness(offset, offset, 0, 0);

            SizeHandle(bottomLeftViewbox);
            bottomLeftViewbox.Margin = new Thickness(offset, 0, 0, offset);

            SizeHandle(topRightViewbox);
            topRightViewbox.Margin = new Thickness(0, offset, offset, 0);

            SizeHandle(bottomRightViewbox);
            bottomRightViewbox.Margin = new Thickness(0, 0, offset, offset);

            SizeHandle(centerLeftViewbox);
            centerLeftViewbox.Margin = new Thickness(offset, 0, 0, 0);

            SizeHandle(centerRightViewbox);
            centerRightViewbox.Margin = new Thickness(0, 0, offset, 0);

            SizeHandle(centerBottomViewbox);
            centerBottomViewbox.Margin = new Thickness(0, 0, 0, offset);
        }

        public void AdornerInitializeTouchDown(ManipulationStartingEventArgs e)
        {
            // The unpin timer is stopped so that a pending tick cannot fire during the resize.
            if (unpinTimer != null)
            {
                unpinTimer.Stop();
            }

            this.InitManipStart(e);
            this.ReleaseMouseCapture();
            // For the resize, the item is set to pinned and not being pinned, on both the control
            // and its view model, and BypassManip is set on a scribble sheet if there is one.
            this.IsBeingPinned = MIVM.IsBeingPinned = false;
            this.IsPinned = MIVM.IsPinned = true;
            if (this.ScribbleSheet != null)
            {
                this.ScribbleSheet.BypassManip = true;
            }
            // Setting IsResizing makes every handle's ManipulationStarting handler return early
            // until AdornerManipulationCompleted changes the state.
            this.AdornerScalerState = AdornerScalerState.IsResizing;

            ResetInactivityTimer();

            ShowControls(false, true, false, false, true);
        }

        /// <summary>
        /// Maps a pointer position in ScatterView coordinates into the space that RenderTransform
        /// outputs, which is where GetOppositePoints places the corners. Any difference between
        /// where the element's origin actually lands in the ScatterView and the transform's own
        /// offset is an extra shift, and subtracting it lines the two up. For example, an origin at
        /// (110, 50) with an offset of (100, 50) is a shift of (10, 0), so (300, 200) becomes (290,
        /// 200).
        /// </summary>
        private Point NormalizeAdornerPointToTransformSpace(Point pointInScatterView)
        {
            if (this.scatterView == null)
            {
                return pointInScatterView;
            }

            var transform = (this.RenderTransform as MatrixTransform)?.Matrix ?? Matrix.Identity;

            Point renderOriginInView;
            try
            {
                // TranslatePoint throws InvalidOperationException when the two elements share no
                // visual ancestor; the point is then returned unchanged.
                renderOriginInView = this.TranslatePoint(new Point(0, 0), scatterView);
            }
            catch
            {
                return pointInScatterView;
            }

            var visualShiftX = renderOriginInView.X - transform.OffsetX;
            var visualShiftY = renderOriginInView.Y - transform.OffsetY;

            if (visualShiftX == 0 && visualShiftY == 0)
            {
                return pointInScatterView;
            }

            return new Point(pointInScatterView.X - visualShiftX, pointInScatterView.Y - visualShiftY);
        }

        /// <summary>
        /// The cursor index comes from the handle and the item's rotation. resizeBtnDownState must
        /// be set before GetOppositePoints is called, because that method throws when no handle is
        /// down. The starting corner-to-corner length is stored as the baseline for the first
        /// delta.
        /// </summary>
        public void AdornerBottomRightManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (AdornerScalerState == AdornerScalerState.IsResizing)
            {
                return;
            }

            int bottomRightCursorIndex = ResizeButtonHelper.GetRotatedIndex(ResizeButtonDownState.bottomRightAdornerIsDown, rotationCursorIndex);
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[bottomRightCursorIndex];
            this.AdornerInitializeTouchDown(e);
            resizeBtnDownState = ResizeButtonDownState.bottomRightAdornerIsDown;

            var (anchorPt, corner4Pt) = this.GetOppositePoints();
            this.lastBoundsMagnitude = (anchorPt - corner4Pt).Length; //x vect - oppositePoint/cnrPt
        }

        public void AdornerTopLeftManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (AdornerScalerState == AdornerScalerState.IsResizing)
            {
                return;
            }

            // The top-left handle uses rotationCursorIndex directly as its cursor index, and it
            // sets resizeBtnDownState before AdornerInitializeTouchDown rather than after.
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[rotationCursorIndex];
            this.resizeBtnDownState = ResizeButtonDownState.topLeftAdornerIsDown;

            var (anchorPt, corner4Pt) = this.GetOppositePoints();
            this.lastBoundsMagnitude = (anchorPt - corner4Pt).Length; //x vect - oppositePoint/cnrPt
            this.AdornerInitializeTouchDown(e);
        }

        public void AdornerBottomLeftManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (AdornerScalerState == AdornerScalerState.IsResizing)
            {
                return;
            }

            int bottomLeftCursorIndex = ResizeButtonHelper.GetRotatedIndex(ResizeButtonDownState.bottomLeftAdornerIsDown, rotationCursorIndex);
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[bottomLeftCursorIndex];
            this.AdornerInitializeTouchDown(e);
            resizeBtnDownState = ResizeButtonDownState.bottomLeftAdornerIsDown;

            // The tuple names differ from the other handlers, but the first element is still the
            // dragged point and the second the opposite point, in the order GetOppositePoints
            // returns them.
            var (oppPoint, mouseDownPointInTspace) = this.GetOppositePoints();
            this.lastBoundsMagnitude = (oppPoint - mouseDownPointInTspace).Length; //x vect - oppositePoint/cnrPt
        }

        public void AdornerTopRightManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (AdornerScalerState == AdornerScalerState.IsResizing)
            {
                return;
            }

            int topRightCursorIndex = ResizeButtonHelper.GetRotatedIndex(ResizeButtonDownState.topRightAdornerIsDown, rotationCursorIndex);
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[topRightCursorIndex];
            this.AdornerInitializeTouchDown(e);
            resizeBtnDownState = ResizeButtonDownState.topRightAdornerIsDown;

            var (anchorPt, corner3Pt) = this.GetOppositePoints();
            this.lastBoundsMagnitude = (anchorPt - corner3Pt).Length; //x vect - oppositePoint/cnrPt
        }

        public void AdornerCenterLeftManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (AdornerScalerState == AdornerScalerState.IsResizing)
            {
                return;
            }

            int ratatedCursorIndex = ResizeButtonHelper.GetRotatedIndex(ResizeButtonDownState.centerLeftAdornerIsDown, rotationCursorIndex);
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[ratatedCursorIndex];
            this.AdornerInitializeTouchDown(e);
            resizeBtnDownState = ResizeButtonDownState.centerLeftAdornerIsDown;

            var (oppPoint, mouseDownPointInTspace) = this.GetOppositePoints();
            this.lastBoundsMagnitude = (oppPoint - mouseDownPointInTspace).Length; //x vect - oppositePoint/cnrPt
        }

        public void AdornerCenterRightManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (AdornerScalerState == AdornerScalerState.IsResizing)
            {
                return;
            }

            int ratatedCursorIndex = ResizeButtonHelper.GetRotatedIndex(ResizeButtonDownState.centerRightAdornerIsDown, rotationCursorIndex);
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[ratatedCursorIndex];
            this.AdornerInitializeTouchDown(e);
            resizeBtnDownState = ResizeButtonDownState.centerRightAdornerIsDown;

            var (oppPoint, mouseDownPointInTspace) = this.GetOppositePoints();
            this.lastBoundsMagnitude = (oppPoint - mouseDownPointInTspace).Length; //x vect - oppositePoint/cnrPt
        }

        public void AdornerCenterBottomManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (AdornerScalerState == AdornerScalerState.IsResizing)
            {
                return;
            }

            int ratatedCursorIndex = ResizeButtonHelper.GetRotatedIndex(ResizeButtonDownState.centerBottomAdornerIsDown, rotationCursorIndex);
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[ratatedCursorIndex];
            this.AdornerInitializeTouchDown(e);
            resizeBtnDownState = ResizeButtonDownState.centerBottomAdornerIsDown;

            var (oppPoint, mouseDownPointInTspace) = this.GetOppositePoints();
            this.lastBoundsMagnitude = (oppPoint - mouseDownPointInTspace).Length; //x vect - oppositePoint/cnrPt
        }

        public void AdornerManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            var manipulator = e.Manipulators.FirstOrDefault();
            if (manipulator == null)
            {
                return;
            }

            if (resizeBtnDownState == ResizeButtonDownState.none)
            {
                return;
            }

            // The live pointer position is taken relative to the ScatterView and normalized into
            // transform space, so it can be compared with the transformed corners.
            var liveTouchPoint = manipulator.GetPosition(this.scatterView);
            var curPos = this.NormalizeAdornerPointToTransformSpace(liveTouchPoint);

            var matrix = (this.RenderTransform as MatrixTransform)?.TransformBounds(new Rect(this.RenderSize));
            _ = matrix.Value;

            // dist is the pointer's projection onto the corner-to-corner axis, measured from the
            // fixed corner. Zero, negative or NaN means the pointer is at or beyond the fixed
            // corner, and the frame is skipped.
            var dist = GetDist(curPos);
            if (!(dist > 0))
            {
                return;
            }

            // This frame's scale factor is the new distance over the baseline. For example,
            // dragging a 100x100 item's bottom-right corner from (100, 100) to (120, 120) gives
            // dist = 169.7 over a baseline of 141.4, a factor of 1.2.
            var deltaRatioLastToCurDist = dist / lastBoundsMagnitude;       //this is the amount to scale by
                                                                            //could there be scaling too big issue here
            var deltaRatioCurDistToOrigX = (this.MIVM.Width + dist) / this.MIVM.Width;
            if (double.IsInfinity(deltaRatioCurDistToOrigX) || double.IsNaN(deltaRatioCurDistToOrigX))
            {
                return;
            }

            var orScale = new Vector(deltaRatioLastToCurDist, deltaRatioLastToCurDist);

            // The second element of GetOppositePoints, the point across from the dragged handle,
            // is passed as the fixed point for the uniform scale.
            var (_, anchorPt) = this.GetOppositePoints();
            TranslateScatterItem(0, 0, orScale, anchorPt);

            //check if this can be moved!!!
            if (resizeBtnDownState != ResizeButtonDownState.none)
            {
                // After scaling, the baseline becomes the larger of the pointer distance and the
                // new corner-to-corner length. The next frame's factor is therefore relative to
                // the size just applied, not to the starting size.
                var (oppPoint, mouseDownPointInTspace) = this.GetOppositePoints();
                var calculatedBoundMagnitude = (oppPoint - mouseDownPointInTspace).Length; //x vect - oppositePoint/cnrPt
                lastBoundsMagnitude = Math.Max(dist, calculatedBoundMagnitude);
            }
        }

        /// <summary>
        /// Returns 0 when no handle is down. Otherwise it normalizes the vector from the opposite
        /// point to the dragged point, and the dot product gives how far along that axis the
        /// pointer sits from the opposite point. In the 100x100 bottom-right case the axis is
        /// (0.707, 0.707), and a pointer at (120, 120) projects to 169.7.
        /// </summary>
        private double GetDist(Point curPos)
        {
            if (resizeBtnDownState == ResizeButtonDownState.none)
            {
                return 0;
            }

            var (oppPoint, mouseDownPointInTspace) = this.GetOppositePoints();
            var vect = oppPoint - mouseDownPointInTspace;
            vect.Normalize();
            return (curPos - mouseDownPointInTspace) * vect;
        }

        /// <summary>
        /// Returns the dragged handle's point and the point opposite it, both in RenderTransform
        /// output space. Each handle maps to a position in the unit square, and its opposite is (1,
        /// 1) minus that position; both are scaled by ActualWidth and ActualHeight before the
        /// transform is applied. For example, center-left (0, 0.5) pairs with center-right (1,
        /// 0.5). Throws when no handle is down, so callers must set resizeBtnDownState first.
        /// </summary>
        private (Point, Point) GetOppositePoints()
        {
            Vector dragCornerVect;
            Vector oppCornerVect;

            switch (resizeBtnDownState)
            {
                case ResizeButtonDownState.topLeftAdornerIsDown:
                    dragCornerVect = new Vector(0, 0);
                    break;
                case ResizeButtonDownState.topRightAdornerIsDown:
                    dragCornerVect = new Vector(1, 0);
                    break;
                case ResizeButtonDownState.bottomLeftAdornerIsDown:
                    dragCornerVect = new Vector(0, 1);
                    break;
                case ResizeButtonDownState.bottomRightAdornerIsDown:
                    dragCornerVect = new Vector(1, 1);
                    break;
                case ResizeButtonDownState.centerLeftAdornerIsDown:
                    dragCornerVect = new Vector(0, 0.5);
                    break;
                case ResizeButtonDownState.centerRightAdornerIsDown:
                    dragCornerVect = new Vector(1, 0.5);
                    break;
                case ResizeButtonDownState.centerTopAdornerIsDown:
                    dragCornerVect = new Vector(0.5, 0);
                    break;
                case ResizeButtonDownState.centerBottomAdornerIsDown:
                    dragCornerVect = new Vector(0.5, 1);
                    break;
                default:
                    throw new InvalidOperationException();
            }

            oppCornerVect = new Vector(1, 1) - dragCornerVect;
            var dragCornerPt = new Point(dragCornerVect.X * this.ActualWidth, dragCornerVect.Y * this.ActualHeight);
            var oppCornerPt = new Point(oppCornerVect.X * this.ActualWidth, oppCornerVect.Y * this.ActualHeight);
            var tspace = this.RenderTransform.Value;
            var dragCornerRaw = tspace.Transform(dragCornerPt);
            var oppCornerRaw = tspace.Transform(oppCornerPt);
            return (dragCornerRaw, oppCornerRaw);
        }

        /// <summary>
        /// fwd triggered when left btn up!
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void AdornerManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // Completion clears resizeBtnDownState, which turns any later AdornerManipulationDelta
            // into a no-op. It also moves the scaler state to WasResizing, so the Starting
            // handlers accept a new drag.
            this.ReCalcBitmapCaching();
            this.AdornerScalerState = AdornerScalerState.WasResizing;
            //triggered when left btn up
            resizeBtnDownState = ResizeButtonDownState.none;
            // Mouse capture is released on the element and globally. The cursor override is
            // cleared here and cleared again in the completion callback.
            this.ReleaseMouseCapture();
            Mouse.Capture(null);
            FinishManipComplete(() =>
            {
                this.CompleteManip(e.TotalManipulation.Translation.Length, false, onCompletedCallback: () =>
                {
                    Mouse.OverrideCursor = null;
                    this.SetPlacementPropsOnViewModel();
                    CounterScaleMediaItemUI();
                });
            });
            
            Mouse.OverrideCursor = null;
            //recalculate the ink transform with the final matrix....
            MIVM.RecalcToolbarPos(true);
        }

        private void SetRotatedAdornerCursors()
        {
            // Stores the rotation-based cursor index that the handle Starting handlers use to pick
            // their cursors; null is passed in the center-top position.
            rotationCursorIndex = ResizeButtonHelper
                .SetResizeButtonCursors(topLeftAdorner, topRightAdorner,
                    bottomLeftAdorner, bottomRightAdorner, centerLeftAdorner,
                    centerRightAdorner, null, centerBottomAdorner,
                    Rotation);
        }
    }
}
