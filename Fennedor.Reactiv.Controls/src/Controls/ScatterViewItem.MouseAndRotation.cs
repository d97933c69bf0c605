/*
 * Handles this item's interactive transforms: Ctrl+wheel zoom of the inner content, drag rotation
 * and scaling about the item centre, and the finishing steps when the pointer is released. Touch
 * and mouse handlers wrap their arguments in ReactivPointerArgs and pass them to three shared
 * routines: button-down, pointer-move and button-up. Button-down records the start position, angle
 * and distance in fields, and each move turns these into deltas and then overwrites them.
 * Button-up clears the flags rotationIconMouseDown, mState.RightMouseIsDown and
 * rotateScaleDisabled, reads rotation and offset back from RenderTransform, snaps the angle and
 * schedules a bitmap cache update.
 */
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Helpers;
using Fennedor.Input;
using System.Threading.Tasks;
using Fennedor.Core;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;

namespace Fennedor.Reactiv.Controls {

    /// <summary>
    /// ScatterViewItem is the container for a generated item with a dragdrop and rotate /scale thumb
    /// </summary>
    public partial class ScatterViewItem : ContentControl {

		/// <summary>
		/// Zooms PART_Content rather than the item. The target matrix is built from identity scaled
		/// by the total innerscale about the pointer, and the content animates from its current
		/// matrix to that target over 250 ms.
		/// </summary>
		private void ScatterViewItem_MouseWheel(object sender, MouseWheelEventArgs e) {
			// This is an exact comparison, so Ctrl together with Shift, or no modifier, returns
			// before e.Handled is set and the event keeps routing.
			if(Keyboard.Modifiers != ModifierKeys.Control) {
				return;
			}

			if(!mivm.IsZoomable) {
				return;
			}

			// Disable zoom for spreadsheets.
			if(mivm is SpreadsheetViewModel) {
				return;
			}
			
			// Don't allow when the save prompt is open.
			if(mivm.AnnotationViewModel != null && mivm.AnnotationViewModel.SavePromptVisible) {
				return;
			}

			// Setting Handled only after every guard has passed means a rejected wheel event still
			// reaches ancestors.
			e.Handled = true;

			if(e.Delta > 0) // Scroll wheel up.
			{
				Point mouseScreenPos = e.GetPosition(this);

				MatrixTransform transform = PART_Content.RenderTransform as MatrixTransform;
				Matrix scatterMatrix = transform == null ? Matrix.Identity : transform.Matrix;
				// The target starts at identity instead of the current matrix because innerscale
				// already holds the cumulative zoom. With step factor f, two wheel-ups give
				// ScaleAt(f², f²).
				Matrix prevScatterMatrix = new Matrix();
				prevScatterMatrix = Matrix.Identity;

				Rect scatterBounds2 = transform.TransformBounds(new Rect(PART_Content.RenderSize));
				Point mouseScreenPosInItem = new Point((-scatterBounds2.X + mouseScreenPos.X) / innerscale - PART_Content.RenderSize.Width / 2,
				(-scatterBounds2.Y + mouseScreenPos.Y) / innerscale - PART_Content.RenderSize.Height / 2);

				// deltaX is the pointer in content coordinates minus the pointer in item
				// coordinates, divided by CurrentScale, and half of it shifts the scale centre.
				// For example, 200 and 100 at CurrentScale 2 give deltaX 50 and centre X 225.
				Point mousePosInItem = e.GetPosition(this.PART_Content); //MouseX and MouseY
				double deltaX = mousePosInItem.X - mouseScreenPos.X;
				double deltaY = mousePosInItem.Y - mouseScreenPos.Y;

				deltaX /= CurrentScale;
				deltaY /= CurrentScale;
				// SetInnerScale receives the new value before the field itself changes, so the two
				// stay equal after both lines.
				SetInnerScale(innerscale * SCROLLWHEEL_SCALE_FACTOR);
				innerscale *= SCROLLWHEEL_SCALE_FACTOR;
				if(innerscale > ZOOMIN_MAX_Scale_Value) {
					SetInnerScale(ZOOMIN_MAX_Scale_Value);
					innerscale = ZOOMIN_MAX_Scale_Value;
				}

				// For a portrait-rotated video, an unzoomed item converts the target (and the
				// current matrix if it is identity) with GetPortraitMatrix. A zoomed item instead
				// reapplies the view model's rotation and X translation. Both happen before
				// ScaleAt, so the zoom is applied on top of them.
				if(MIVM is VideoItemViewModel && (MIVM as VideoItemViewModel).IsPortraitAndRotated) {
					if(!MIVM.Zoomed) {

						// An un-zoomed portrait image was stretched to fill the ScatterViewItem.
						// Inverse transform it to make it landscape-scale as if it were its landscape scale.

						if(scatterMatrix.IsIdentity) {
							scatterMatrix = GetPortraitMatrix(scatterMatrix);
						}
						prevScatterMatrix = GetPortraitMatrix(prevScatterMatrix);
					}
					else {
						// We are already zoomed, so now re-establish the portrait transform.
						prevScatterMatrix.Rotate((MIVM as VideoItemViewModel).PortaitRotation);
						prevScatterMatrix.Translate((MIVM as VideoItemViewModel).PortaitTranslateX, 0);
					}
				}

				double panMinX = -PART_Content.RenderSize.Width / 2 + PART_Content.RenderSize.Width / (innerscale * 2);
				if(mouseScreenPosInItem.X < panMinX) {
					mouseScreenPosInItem.X = panMinX;
				}
				else if(mouseScreenPosInItem.X > -panMinX) {
					mouseScreenPosInItem.X = -panMinX;
				}

				double panMinY = -PART_Content.RenderSize.Height / 2 + PART_Content.RenderSize.Height / (innerscale * 2);
				if(mouseScreenPosInItem.Y < panMinY) {
					mouseScreenPosInItem.Y = panMinY;
				}
				else if(mouseScreenPosInItem.Y > -panMinY) {
					mouseScreenPosInItem.Y = -panMinY;
				}

				prevScatterMatrix.ScaleAt(innerscale, innerscale, mousePosInItem.X + deltaX / 2, mousePosInItem.Y + deltaY / 2);
				// The zoom state and the props are set when the animation starts, not when it
				// finishes.
				AnimateDoubleTapZoom(scatterMatrix, prevScatterMatrix, 250);
				SetZoomState(true);
				SetZoomProps(innerscale, mousePosInItem.X + deltaX / 2, mousePosInItem.Y + deltaY / 2);
			}
			else if(mivm.Zoomed) {  // Scroll wheel down.

				// Wheel-down acts only when the item is already zoomed. Otherwise the handler
				// skips straight to ShowControls.
				Point mouseScreenPos = e.GetPosition(this);

				MatrixTransform transform = PART_Content.RenderTransform as MatrixTransform;
				Matrix scatterMatrix = transform == null ? Matrix.Identity : transform.Matrix;
				Matrix prevScatterMatrix = new Matrix();
				prevScatterMatrix = Matrix.Identity;

				Rect scatterBounds2 = transform.TransformBounds(new Rect(PART_Content.RenderSize));
				Point mouseScreenPosInItem = new Point((-scatterBounds2.X + mouseScreenPos.X) / innerscale - PART_Content.RenderSize.Width / 2,
				(-scatterBounds2.Y + mouseScreenPos.Y) / innerscale - PART_Content.RenderSize.Height / 2);

				Point mousePosInItem = e.GetPosition(this.PART_Content); //MouseX and MouseY
				double deltaX = mousePosInItem.X - mouseScreenPos.X;
				double deltaY = mousePosInItem.Y - mouseScreenPos.Y;

				deltaX /= CurrentScale;
				deltaY /= CurrentScale;
				SetInnerScale(innerscale * SCROLLWHEEL_ZOOMOUT_SCALE_FACTOR);
				innerscale *= SCROLLWHEEL_ZOOMOUT_SCALE_FACTOR;

				// ScaleAt runs only while innerscale stays above 1. At or below 1 the target
				// remains identity, which later counts as fully zoomed out. For example, 1.2 times
				// a factor of 0.8 gives 0.96, so the target is identity and innerscale resets to
				// 1.
				if(innerscale > 1) {
					double panMinX = -PART_Content.RenderSize.Width / 2 + PART_Content.RenderSize.Width / (innerscale * 2);
					if(mouseScreenPosInItem.X < panMinX) {
						mouseScreenPosInItem.X = panMinX;
					}
					else if(mouseScreenPosInItem.X > -panMinX) {
						mouseScreenPosInItem.X = -panMinX;
					}

					double panMinY = -PART_Content.RenderSize.Height / 2 + PART_Content.RenderSize.Height / (innerscale * 2);
					if(mouseScreenPosInItem.Y < panMinY) {
						mouseScreenPosInItem.Y = panMinY;
					}
					else if(mouseScreenPosInItem.Y > -panMinY) {
						mouseScreenPosInItem.Y = -panMinY;
					}

					prevScatterMatrix.ScaleAt(innerscale, innerscale, mousePosInItem.X + deltaX / 2, mousePosInItem.Y + deltaY / 2);
				}

				VideoItemViewModel vm = MIVM as VideoItemViewModel;
				// For a portrait video that reaches identity, this path resets the scale, converts
				// the target with GetPortraitMatrix, animates and returns. It therefore skips both
				// SetZoomProps and the final ShowControls.
				if(vm != null && vm.IsPortraitAndRotated) {
					bool zoomStateChange = false;
					// There is no way to zoom out from the portrait video other than to reset the item's size and position.
					if(prevScatterMatrix == Matrix.Identity)  // To set zoomed = false have to make the prevScatterMatrix identity.
                    {
						SetInnerScale(1);
						innerscale = 1;
						SetZoomState(false);
						zoomStateChange = true;
					}
					prevScatterMatrix = GetPortraitMatrix(prevScatterMatrix); // Inverse the translation and scale effect of the portrait transform.
                    if(zoomStateChange == true) {
						AnimateDoubleTapZoom(scatterMatrix, prevScatterMatrix, 250);
						return;						
					}
				}

				AnimateDoubleTapZoom(scatterMatrix, prevScatterMatrix, 250);
				// This is an exact matrix equality, so any scale left over from the step above 1
				// keeps the item in the zoomed state.
				if(prevScatterMatrix == Matrix.Identity)  // To set zoomed = false have to make the prevScatterMatrix identity.
				{
					SetInnerScale(1);
					innerscale = 1;
					SetZoomState(false);
				}
				else {
					SetZoomState(true);
				}
				SetZoomProps(innerscale, mousePosInItem.X + deltaX / 2, mousePosInItem.Y + deltaY / 2);
			}
			ShowControls(false, true, false, false, false);
		}

		/// <summary>
		/// Touch input on the rotation icon goes through the same path as the mouse.
		/// </summary>
		void RotationIcon_PreviewTouchDown(object sender, TouchEventArgs e) {
			RotationIcon_PreviewPointerDown(new ReactivPointerArgs(e));
		}

		/// <summary>
		/// Starts an icon-driven gesture. A second press while one is active is ignored, and the
		/// right button never starts one.
		/// </summary>
		void RotationIcon_PreviewPointerDown(ReactivPointerArgs e) {
			if(rotationIconMouseDown) {
				return;
            }

			if(e.RightButton == MouseButtonState.Pressed) {
				return;
			}
			// The flag must be set before the button-down routine runs, because that routine reads
			// it to bypass the over-controls early return.
			rotationIconMouseDown = true;
			BringToTop();

			ScatterViewItem_ReactivPointerButtonDown(e);

			IInputElement element = null;
			// Touch captures the pointer on the item itself and the mouse on the icon. A mouse
			// press then also takes mouse capture on the item directly.
			if(e.PointerType == ReactivPointerArgs.EventType.Touch) {
				element = this;
			}
			else {
				element = rotationIcon;
			}
			e.CapturePointer(element);
			if(e.PointerType == ReactivPointerArgs.EventType.Mouse) {
				Mouse.Capture(this);
			}

			// Cleared at each press. The move routine sets it once the pointer travels far enough
			// from the start.
			manipThresholdExceeded = false;
		}

		void RotationIcon_PreviewTouchMove(object sender, TouchEventArgs e) {
			if(e.TouchDevice?.Captured == this) {
				return; // Raised twice - once for its own handler, and once for the ScatterViewItem_PreviewPointerMove.
			}
			ScatterViewItem_PreviewPointerMove(rotationIcon, new ReactivPointerArgs(e));
		}

		/// <summary>
		/// Ends the icon gesture and re-pins the item even if no gesture was recorded as down. This
		/// differs from PointerButtonUp, which re-pins only when one was.
		/// </summary>
		void RotationIcon_PreviewTouchUp(object sender, TouchEventArgs e) {
			ScatterViewItem_PointerButtonUp(rotationIcon, new ReactivPointerArgs(e));
			rotationIconMouseDown = false;
			if(MIVM != null) {
				MIVM.IsPinned = true;
				MIVM.IsBeingPinned = false;
			}
		}

		void RotationIcon_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			RotationIcon_PreviewPointerDown(new ReactivPointerArgs((MouseEventArgs)e)); // Don't use ReactivArgs(MouseButtonEventArgs) ctor because that will pass MouseEventArgs.GetPosition around
																		// the wrong ui element.
		}

		void RotationIcon_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			ScatterViewItem_PointerButtonUp(rotationIcon, new ReactivPointerArgs((MouseEventArgs)e));
			rotationIconMouseDown = false;
			if(MIVM != null) {
				MIVM.IsPinned = true;
				MIVM.IsBeingPinned = false;
			}
		}

		/// <summary>
		/// Moves are forwarded only during an icon gesture with the left button still held. Plain
		/// hovering over the icon does nothing.
		/// </summary>
		void RotationIcon_PreviewMouseMove(object sender, MouseEventArgs e) {
			if(rotationIconMouseDown) {
				if(e.LeftButton == MouseButtonState.Pressed) {
					ScatterViewItem_PreviewPointerMove(rotationIcon, new ReactivPointerArgs(e));
				}
			}
		}

		void RotationIcon_MouseEnter(object sender, MouseEventArgs e) {
		}

		void RotationIcon_MouseLeave(object sender, MouseEventArgs e) {
		}

		/// <summary>
		/// A lost capture during an icon gesture is treated as a release, so the item is re-pinned
		/// and its placement saved.
		/// </summary>
		void RotationIcon_LostMouseCapture(object sender, MouseEventArgs e) {
			if(!rotationIconMouseDown) {
				return;
			}
			ScatterViewItem_PointerButtonUp(rotationIcon, new ReactivPointerArgs(e));
			rotationIconMouseDown = false;
			if(MIVM != null) {
				MIVM.IsPinned = true;
				MIVM.IsBeingPinned = false;
			}
		}

		void RotationIcon_LostTouchCapture(object sender, TouchEventArgs e) {

			// After this guard, a touch that is no longer active, or a mouse-promoted touch with
			// the left button released, falls through to the release path.
			if(!rotationIconMouseDown) {
				return;
			}
			// For mouse - captured event fires when entering the icon.
			// Exit if mouse button down as the LostTouchCapture is just resulting from entering the icon.
			if(e.TouchDevice is MouseTouchDevice
				&& Mouse.LeftButton == MouseButtonState.Pressed
				) {
				return;
			}

			// For touch, the LostTouchCapture is called when losing touch capture for a touch device.
			// Keep manipulating if the touch is still active.
			// Exit if touch device is still active i.e. manipulation to continue.
			if(!(e.TouchDevice is MouseTouchDevice)) {
				if(e.TouchDevice?.IsActive == true) {
					return;
				}
			}

			ScatterViewItem_PointerButtonUp(rotationIcon, new ReactivPointerArgs(e));
			rotationIconMouseDown = false;
			if(MIVM != null) {
				MIVM.IsPinned = true;
				MIVM.IsBeingPinned = false;
			}
		}

		void ScatterViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
		}

		/// <summary>
		/// Records the baseline for a rotate and scale gesture. It returns early when a corner
		/// adorner is hovered, when the item is sent to fullscreen, or when the pointer is over the
		/// controls (unless the gesture came from the icon). Otherwise it unpins the item,
		/// publishes ScatterItemPinnedEvent on the message bus and captures the pointer.
		/// </summary>
		void ScatterViewItem_ReactivPointerButtonDown(ReactivPointerArgs e) {

			// Don't rotate when editing a sticky note.
			if(mivm is StickyNoteViewModel && (mivm as StickyNoteViewModel).EditTextMode) {
				return;
			}

			var MouseOverRotationIcon = false;
			// All four adorners must exist for the hover test. If any is null, the pointer is
			// treated as not over an adorner.
			if(bottomLeftAdorner != null && topRightAdorner != null && bottomRightAdorner != null && topLeftAdorner != null &&
				(bottomLeftAdorner.IsMouseOver || topRightAdorner.IsMouseOver || bottomRightAdorner.IsMouseOver || topLeftAdorner.IsMouseOver)) {
				MouseOverRotationIcon = true; // Don't attempt to move video when dragging the scale icons, especially the top left icon for the video close button.
			}

			var MouseOverControls = IsMouseOverControls();
			var MouseOverAdditionalControls = IsMouseOverAdditionalControls(null);

			if(MouseOverRotationIcon) {
				return;
			}

			mState.RightMouseWasDown = true;

			// The snapshot is taken before the fullscreen and controls checks, so it updates even
			// on presses that go no further.
			startTransform = new MatrixTransform(this.RenderTransform.Value);

			if(sentToFS) {
				return;
			}

			// For an icon gesture, hovering over the controls does not stop the routine.
			if(rotationIconMouseDown == false) {
				if(MouseOverControls || MouseOverAdditionalControls) {
					return;
				}
			}

			SetScatterItemTransformOverlay();
			unpinTimer.Stop();

			mState.RightMouseIsDown = true;
			mivm.IsPinned = false;
			mivm.IsBeingPinned = true;
			ReactiveUI.MessageBus.Current.SendMessage(new ScatterItemPinnedEvent(this));

			Point mousePosInWindow = e.GetPosition(this);
			Point mousePosInScatterview = e.GetPosition(this.scatterView);

			// The start point and previous-move point are in scatterView coordinates, matching
			// itemCenter below.
			mState.MouseDownStartPos = mousePosInScatterview;
			previousMMPos = mousePosInScatterview;

			mState.MouseDownStartTime = e.Timestamp;

			_itemCenter = new Point(this.ActualWidth / 2, this.ActualHeight / 2);
			itemCenter = this.TranslatePoint(_itemCenter, this.scatterView);

			// Calculate what angle in degrees the cursor is at from the center of the ScatterItemView.
			double _angle = (Math.Atan((mState.MouseDownStartPos.Y - itemCenter.Y) / (mState.MouseDownStartPos.X - itemCenter.X))) * 180 / Math.PI;
			// Atan only returns -90 to 90 degrees, so points left of the centre get 180 added. For
			// example, an offset of (-10, 10) gives Atan(-1) = -45, which is adjusted to 135.
			if((mState.MouseDownStartPos.X - itemCenter.X) < 0) {
				_angle += 180;
			}
			// This angle is the baseline that the first move subtracts from to get its rotation
			// delta.
			RightMouseDownRotation = _angle;

			double distanceX = mState.MouseDownStartPos.X - itemCenter.X;
			double distanceY = mState.MouseDownStartPos.Y - itemCenter.Y;
			// startDist is the baseline for the first scale ratio. Each later move replaces it.
			startDist = Math.Sqrt(distanceX * distanceX + distanceY * distanceY);

			// If the cursor is nearer to the center of the item that a certain threshold, prevent any transforms from occurring
			// until the cursor moves outside a larger threshold.
			double distanceXHelper = mousePosInWindow.X - _itemCenter.X;
			// The dead-zone test uses item-local coordinates and _itemCenter, not the scatterView
			// values above.
			double distanceYHelper = mousePosInWindow.Y - _itemCenter.Y;
			double distHelper = Math.Sqrt(distanceXHelper * distanceXHelper + distanceYHelper * distanceYHelper);

			if(distHelper < OriginalSize.Height *LOWER_RADIUS_HEIGHT_SCALE_FACTOR)
			{
				// The move routine clears this flag once the pointer passes the larger upper
				// radius.
				rotateScaleDisabled = true;
			}

			// For scale preservation on corners.
			originalScale = ScaleX;

			// The counter only grows here, so the minimum scale is fixed from ScaleX at the item's
			// first grab. Later grabs reuse it.
			mousControlManipCounter++;

			// Specify the minimum allowable scale.
			// The initial grab position matters for the amount of scroll required for a smooth transition.
			if(mousControlManipCounter == 1) {
				minMouseControlScale = ScaleX * MIN_MOUSE_SCALE_FACTOR;
			}

			e.CapturePointer(this);

			if(MIVM.DisableControls == false) {
				// Controls are shown for every gesture except a touch that starts on the rotation
				// icon.
				if(rotationIconMouseDown == false || e.PointerType != ReactivPointerArgs.EventType.Touch) {
					ShowControls(false, true, false, false, false);
				}
			}
		}

		/// <summary>
		/// The move routine restarts this timer on every move. Here it is stopped only once the
		/// content is gone, and is otherwise left running.
		/// </summary>
		void MouseInactivityTimerElapsed(object sender, EventArgs e) {
			// Cancel mouse inactivity timer if already disposed.
			if(PART_Content == null) {
				mouseInactivityTimer.Stop();
			}
		}

		void ScatterViewItem_PreviewMouseMove(object sender, MouseEventArgs e) {
			// Left is released but a gesture is still marked down, which means the button-up was
			// missed for a real mouse. The gesture is ended here. Mouse events produced by touch
			// or a stylus are passed on as moves instead.
			if(e.LeftButton == MouseButtonState.Released
				&& mState.RightMouseIsDown == true) {
				// Lost a mouse up event that did not come from touch or a pen.
				if(e.StylusDevice?.TabletDevice?.Type != TabletDeviceType.Touch
					&& e.StylusDevice?.TabletDevice?.Type != TabletDeviceType.Stylus) {
					ScatterViewItem_PointerButtonUp(this, new ReactivPointerArgs(e));
					return;
				}
			}
			ScatterViewItem_PreviewPointerMove(sender, new ReactivPointerArgs(e));
		}

		void ScatterViewItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// A left-button release ends a gesture only when one is active, whether from the icon
			// or the item.
			if(rotationIconMouseDown || mState.RightMouseIsDown) {
				ScatterViewItem_PointerButtonUp(this, new ReactivPointerArgs((MouseEventArgs)e));
			}
		}

        /// <summary>
        /// Applies one step of a rotate and scale gesture to RenderTransform. Each step scales by
        /// the ratio of the new centre distance to the previous one and rotates by the angle change
        /// since the previous move, both about itemCenter.
        /// </summary>
        void ScatterViewItem_PreviewPointerMove(object sender, ReactivPointerArgs e) {


			mouseInactivityTimer.Stop();
            mouseInactivityTimer.Start();

			// Together with the next two conditions, a move proceeds only when a gesture is down
			// and either the item is unpinned or the icon is driving. A pinned item can only be
			// turned from the icon.
			bool destroyMM = (mState.RightMouseIsDown && IsPinned) ? rotationIconMouseDown : true;
            if (mState.RightMouseIsDown && destroyMM)
            {
                if (IsPinned == false || rotationIconMouseDown == true)
                {
					MatrixTransform matRenderTransform = this.RenderTransform as MatrixTransform;
					Matrix transform = matRenderTransform == null ? Matrix.Identity : matRenderTransform.Matrix;

					// oldBounds is the transformed bounding box before this step. Its smaller side
					// decides whether shrinking is still allowed.
					Rect oldBounds = matRenderTransform.TransformBounds(new Rect(this.RenderSize));

					currentScaleOrigin = itemCenter;
					// scaleMatrix is reseeded from the current transform whenever it is identity
					// or holds NaN or infinite values.
					if(scaleMatrix == Matrix.Identity || IsMatrixNaNOrInfinite(scaleMatrix)) {
						scaleMatrix = transform;
					}

					Point newPos = e.GetPosition(this);

					Point newScatterviewPos = newPos;
					if(scatterView != null) {
						// The angle and distance use scatterView coordinates to match itemCenter.
						// Without a scatterView they fall back to item coordinates.
						newScatterviewPos = e.GetPosition(scatterView);
					}

					// If the cursor is nearer to the center of the item that a certain threshold, prevent any transforms from occurring
					// until the cursor moves outside a larger threshold.

					double distanceX = newPos.X - _itemCenter.X;
					double distanceY = newPos.Y - _itemCenter.Y;
					double dist = Math.Sqrt(distanceX * distanceX + distanceY * distanceY);

					// There is a hysteresis dead zone around the centre for item gestures only.
					// Inside the lower radius transforms stop, and only beyond the upper radius do
					// they resume with rebased baselines. Between the radii the previous state
					// holds.
					if(!rotationIconMouseDown) {
						if(dist < OriginalSize.Height * LOWER_RADIUS_HEIGHT_SCALE_FACTOR)
						{
							rotateScaleDisabled = true;
						}

						// Upper threshold - Re-enable transforms
						// Also reset variables so that no delta transform is preserved from the initial disable/enable.
						if(rotateScaleDisabled == true)
						{
							if(dist > OriginalSize.Height * UPPER_RADIUS_HEIGHT_SCALE_FACTOR)
							{
								rotateScaleDisabled = false;
								ResetPointerVariables(e);
							}
						}
					}

                    // The marker ellipses are positioned before the dead-zone return, so they
                    // track the pointer even while transforms are disabled.
                    UIThreadHelper.Run(() =>
                    {
                        Canvas.SetLeft(centerEllipse, _itemCenter.X - 15);
                        Canvas.SetTop(centerEllipse, _itemCenter.Y - 15);
                        centerEllipse.Visibility = Visibility.Visible;
                        Canvas.SetLeft(posEllipse, newPos.X - 15);
                        Canvas.SetTop(posEllipse, newPos.Y - 15);
                        posEllipse.Visibility = Visibility.Visible;
                    });

                    if (rotateScaleDisabled)
                    {
                        return;
                    }
                    double _angle = (Math.Atan((newScatterviewPos.Y - itemCenter.Y) / (newScatterviewPos.X - itemCenter.X))) * 180 / Math.PI;

					double oldAngle = 0;
					if(firstInstance) {
						oldAngle = Rotation;
					}

					Rotation = _angle;
					// The same half-plane correction as at button-down keeps the angles
					// comparable.
					if((newScatterviewPos.X - itemCenter.X) < 0) {
						_angle += 180;
					}


					// The delta is taken against the previous move, not the press. For example,
					// going from 135 to 140 degrees rotates by 5 degrees, and 140 becomes the new
					// baseline.
					double deltaRot = _angle - RightMouseDownRotation;
					RightMouseDownRotation = _angle;

					double distanceX1 = mState.MouseDownStartPos.X - newScatterviewPos.X;
					double distanceY1 = mState.MouseDownStartPos.Y - newScatterviewPos.Y;
					if(Math.Sqrt(distanceX1 * distanceX1 + distanceY1 * distanceY1) > ZOOMIN_MAX_Scale_Value) {
						manipThresholdExceeded = true;
					}

					double distanceX2 = newScatterviewPos.X - itemCenter.X;
					double distanceY2 = newScatterviewPos.Y - itemCenter.Y;
					double dist2 = Math.Sqrt(distanceX2 * distanceX2 + distanceY2 * distanceY2);
					// This is the ratio of the new centre distance to the previous one. For
					// example, 100 to 110 gives 1.1, so the item grows 10%. The ratios compound
					// from one move to the next.
					double deltaDist = dist2 / startDist;

					double pixelMargin = 1;
					if(ScribbleSheet != null) {
						// pixelMargin converts layout units to sheet pixels when the item sits on
						// a ScribbleSheet. Otherwise it stays 1.
						pixelMargin = ScribbleSheet.ScrollViewer.ActualWidth / ScribbleSheet.ViewModel.ContainerPixelSize.Width;
					}

                    double minScale = MIN_PIXEL_THRESHOLD * pixelMargin / WorkArea.Scale.ScaleX;

                    double minSide = Math.Min(oldBounds.Width, oldBounds.Height) * pixelMargin;

                    Vector deltaScale = new Vector(deltaDist, deltaDist);
					// An icon gesture forces a unit scale, so it only rotates.
					if(rotationIconMouseDown)
						deltaScale = new Vector(1, 1);

					// Shrinking is blocked once the smaller side falls to minScale, but growth (a
					// ratio above 1) is always let through.
					if (minSide > minScale || deltaDist > 1)
					{
						deltaScale = CheckMinimumScale(deltaScale);

                        currentDeltaScale = deltaScale;
                        currentScaleOrigin = itemCenter;
                        // ScaleX and ScaleY accumulate the per-move ratios alongside the matrix.
                        transform.ScaleAt(currentDeltaScale.X, currentDeltaScale.Y, currentScaleOrigin.X, currentScaleOrigin.Y);
                        ScaleX *= currentDeltaScale.X;
                        ScaleY *= currentDeltaScale.Y;

						// The separate Transform property receives the same scale about the same
						// origin.
						Matrix preserveTransform = Transform == null ? Matrix.Identity : Transform.Value;
						preserveTransform.ScaleAt(currentDeltaScale.X, currentDeltaScale.Y, currentScaleOrigin.X, currentScaleOrigin.Y);
						Transform = new MatrixTransform(preserveTransform);

						if(!rotationIconMouseDown) {
							CounterScaleScatterItemUI();
						}
					}

					startDist = dist2;

					// On the first move, the earlier Rotation is undone on scaleMatrix and
					// transform gets no rotation, so that move only scales.
					if(firstInstance)
                    {
						firstInstance = false;
						// Return to previous angle to because we know its a clean slate when first mouse event is generated.
						// Get delta rotation properly for first rotation.
						scaleMatrix.RotateAt(-oldAngle, itemCenter.X, itemCenter.Y);
					}
					else {
						transform.RotateAt(deltaRot, itemCenter.X, itemCenter.Y);
					}

					// A matrix with NaN or infinite values is never assigned, so RenderTransform
					// keeps its last value.
					if(IsMatrixNaNOrInfinite(transform) || IsMatrixNaNOrInfinite(scaleMatrix))
                    {
						return;
                    }


					this.RenderTransform = new MatrixTransform(transform);
					SetPlacementPropsOnViewModel();
				}
            }
		}

		void ScatterViewItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e) {
		}

		/// <summary>
		/// Ends a gesture. It clears the state and capture, writes rotation and position back from
		/// RenderTransform, and then (unless an early return applies) snaps rotation, saves
		/// placement and schedules bitmap caching.
		/// </summary>
		async void ScatterViewItem_PointerButtonUp(object sender, ReactivPointerArgs e) {

			// Whether a gesture was down is read before the flags are cleared, and it decides the
			// re-pin below.
			bool mIsDown = rotationIconMouseDown || mState.RightMouseIsDown;

			mState.RightMouseIsDown = false;
			ReleaseMouseCapture();
			e.ReleaseCapture(this);

			rotationIconMouseDown = false;
			rotateScaleDisabled = false;

			mivm.IsRotate = false;
			if(mIsDown && mivm != null) {
				mivm.IsPinned = true;
				mivm.IsBeingPinned = false;
			}

			updateTouchUp.OnNext(null);
			// Fullscreen items zoom their content out and return before the markers are hidden or
			// placement is saved.
			if(sentToFS == true) {
				ContentZoomOut();
				return;
			}

			centerEllipse.Visibility = Visibility.Collapsed;
			posEllipse.Visibility = Visibility.Collapsed;

			Matrix m = (this.RenderTransform as MatrixTransform).Matrix;
			// WPF rotation by θ puts -sinθ in M21, so Atan2 gives -θ and the sign is flipped. For
			// example, 30 degrees gives M21 = -0.5s and M11 = 0.866s, so angle is -30 and Rotation
			// is 30.
			double angle = Math.Atan2(m.M21, m.M11) * 180 / Math.PI;
			Rotation = -angle;

			PositionX = m.OffsetX;
			PositionY = m.OffsetY;

			Rect margin = Fennedor.Helpers.Util.BoundsRelativeTo(this, scatterView);
			bool IsOu= false;

            // On Desktop, an item past the left or top edge sets bounceOffEdge. While it is set,
            // this method returns before snapping or saving placement, and it is not cleared here.
            if (AppInfo.Instance.CurrentApp == AppID.Desktop)
            {

				if(bounceOffEdge) {
					IsOu = true;
                }
                else if (margin.Left < 0 || margin.Top < 0)
                {
                    IsOu = true;
					bounceOffEdge = true;
                }

                if (IsOu)
                {
                    NumTouches = 0;
                    return;
                }
            }

            // Snap rotate.
            if (!MIVM.DisableSnapRotation)
            {
                // The await completes only after any snap animation has finished, so the placement
                // saved below reflects the snapped matrix.
                await SnapRotationAsync();
            }

            if (ScribbleSheet != null)
            {
                // On a ScribbleSheet, the position becomes the top-left of the item box in sheet
                // coordinates: the centre is translated into the sheet and then half the size is
                // subtracted. This replaces the matrix offsets.
                Point boundsCenter = new Point(ActualWidth / 2, ActualHeight / 2);
                Point newBoundsCenter = this.TranslatePoint(boundsCenter, ScribbleSheet);
                newBoundsCenter.X -= this.ActualWidth / 2;
                newBoundsCenter.Y -= this.ActualHeight / 2;

                PositionX = newBoundsCenter.X;
                PositionY = newBoundsCenter.Y;
            }

            SetPlacementPropsOnViewModel();

			SetRotatedAdornerCursors();
			ReCalcBitmapCaching();
		}

		void ScatterViewItem_MouseEnter(object sender, MouseEventArgs e) {

		}

		void ScatterViewItem_MouseLeave(object sender, MouseEventArgs e) {
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e) {
			base.OnPreviewKeyDown(e);
		}

		private async Task SnapRotationAsync() {

			// Snaps rotation to the nearest multiple of CONTENT_SNAP_ANGLE if within
			// CONTENT_SNAP_ANGLE_THRESHOLD, animating over 600 ms. The TaskCompletionSource
			// completes in the animation callback, or immediately when no snap applies.
			MatrixTransform renderTransform = this.RenderTransform as MatrixTransform;
			Matrix m = renderTransform.Matrix;

			Matrix newMatrix = renderTransform.Matrix;
			Matrix oldMatrix = renderTransform.Matrix;

			TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

			double angle = Math.Atan2(m.M21, m.M11) * 180 / Math.PI;

			// closestSnapAngle is a count of snap steps, not degrees. With a step of 90 and an
			// angle of -85, it rounds to -1, giving -90. The magnitudes are compared, and the
			// correction of 5 is prepended about the centre.
			double closestSnapAngle = (Math.Round(angle / CONTENT_SNAP_ANGLE));
			if(Math.Abs(angle) > Math.Abs(closestSnapAngle * CONTENT_SNAP_ANGLE) - CONTENT_SNAP_ANGLE_THRESHOLD
				&& Math.Abs(angle) < Math.Abs(closestSnapAngle * CONTENT_SNAP_ANGLE) + CONTENT_SNAP_ANGLE_THRESHOLD) {

					// The stored rotation is shifted by the same correction as the matrix.
					rotation += angle - closestSnapAngle * CONTENT_SNAP_ANGLE;  // ViewModel Rotation
					newMatrix.RotateAtPrepend(angle - closestSnapAngle * CONTENT_SNAP_ANGLE, ActualWidth / 2, ActualHeight / 2);

				Animate(oldMatrix, newMatrix, new PowerEase(), 600, () => {
					// Position is read in the callback so that it is the final animated offset.
					PositionX = (this.RenderTransform as MatrixTransform).Matrix.OffsetX;
					PositionY = (this.RenderTransform as MatrixTransform).Matrix.OffsetY;
					SetPlacementPropsOnViewModel();
					tcs.SetResult(true);
				}, true);
			}
			else {
				tcs.SetResult(true);
			}

			// Similar to ContentScaleToFit.
			Matrix m2= this.RenderTransform.Value;
			// This runs before the animation finishes, so the scale comes from the unsnapped
			// matrix. Rotation leaves the scale unchanged. Transform keeps only that uniform
			// scale.
			double scale = GetMatrixScale(m2).Item1;
			Matrix matrix = Matrix.Identity;
			matrix.Scale(scale, scale);
			Transform = new MatrixTransform(matrix);

			await tcs.Task;
		}

		private static Matrix SnapRotateMatrix(Matrix renderMatrix, double centerX, double centerY) {

			// This is the same snap rule as SnapRotationAsync, but without animation. Matrix is a
			// struct, so the caller's matrix is left unchanged.
			Matrix fixedMatrix = renderMatrix;
			
			double angle = Math.Atan2(renderMatrix.M21, renderMatrix.M11) * 180 / Math.PI;

			double closestSnapAngle = (Math.Round(angle / CONTENT_SNAP_ANGLE));
			if(Math.Abs(angle) > Math.Abs(closestSnapAngle * CONTENT_SNAP_ANGLE) - CONTENT_SNAP_ANGLE_THRESHOLD
				&& Math.Abs(angle) < Math.Abs(closestSnapAngle * CONTENT_SNAP_ANGLE) + CONTENT_SNAP_ANGLE_THRESHOLD) {

				fixedMatrix.RotateAtPrepend(angle - closestSnapAngle * CONTENT_SNAP_ANGLE, centerX, centerY);
			}

			return fixedMatrix;
		}

		/// <summary>
		/// Sets bitmap caching according to the current scale.
		/// For document controls, also renders the zoomed page.
		/// </summary>
		public void ReCalcBitmapCaching() {
			// Polls every 500 ms on the UI thread until no touches remain and the right button is
			// released, then applies the cache once and disposes the poll.
			try {

				if(SKIP_BITMAPCACHE
					|| (MIVM != null && MIVM is WebcamConnectionViewModel)) {

					if(PART_Content != null) {
						PART_Content.CacheMode = null;
					}
					return;
				}

				// Each call disposes any poll still pending, so only the latest request applies.
				waitDisp?.Dispose();
				waitDisp = null;
				waitDisp = Observable
					.Interval(TimeSpan.FromMilliseconds(500))
					.ObserveOn(RxApp.MainThreadScheduler)
					.Subscribe(x => {
						try {

							if(waitDisp != null
								&& NumTouches == 0
								&& Mouse.RightButton == MouseButtonState.Released
								) {
								waitDisp.Dispose();
								waitDisp = null;

								if(WorkArea == null) {
									return;
								}

								Size renderSize = RenderSize;

								// Both axes use WorkArea's X scale. The result is converted to
								// device pixels.
								Size newRenderSize = new Size(RenderSize.Width * ScaleX * WorkArea.Scale.ScaleX, RenderSize.Height * ScaleY * WorkArea.Scale.ScaleX);
								TransformToPixels(this, newRenderSize.Width, newRenderSize.Height, out int pixelX, out int pixelY);  // Pixels required.

								// Render image not zoomed into.
								if(PART_Content != null) {
									DocumentControl doc = PART_Content.Content as DocumentControl;
									if(doc != null) {
										if(Rotation % 90 == 0) {  // Not supported for non-orthogonal angles.
											doc.RenderZoomedPage();
										}
									}
								}

								// scale2 is device pixels per layout unit. For example, width 400
								// and 200 pixels give 0.5, so the cache renders at 0.5 times
								// CurrentScale. At 1 or more, the cache is removed. Spreadsheet
								// files never get a cache, and a null MIVM leaves CacheMode
								// unchanged.
								double scale2 = pixelX / renderSize.Width;

								if(scale2 < 1) {
									if(MIVM != null) {
										if(ReactivSuite.IsXlsFile(MIVM.Source)
										|| ReactivSuite.IsXlsxFile(MIVM.Source)) {
											PART_Content.CacheMode = null;
										}
										else {
											bmpCache.RenderAtScale = scale2 * CurrentScale;
											PART_Content.CacheMode = bmpCache;
										}
									}
								}
								else {
									PART_Content.CacheMode = null;
								}
							}
						}
						catch(Exception e) {
							// The error is logged inside the callback, so the exception does not
							// reach the subscription.
							LogHost.Default.Error(e.Message, nameof(ReCalcBitmapCaching));
						}
					});
			}
			catch(Exception e) {
				LogHost.Default.Error(e.Message, nameof(ReCalcBitmapCaching));
			}
		}

		/// <summary>
		/// Converts unit (=1/96 inch) to pixel
		/// </summary>
		/// <param name="visual">Visual object which is the basis of calculation</param>
		/// <param name="unitX">In unit</param>
		/// <param name="unitY">In unit</param>
		/// <param name="pixelX">In pixel</param>
		/// <param name="pixelY">In pixel</param>
		private static void TransformToPixels(System.Windows.Media.Visual visual, double unitX, double unitY, out int pixelX, out int pixelY) {
			
			// Uses the visual's device transform, or one from a temporary HwndSource if the visual
			// has no presentation source. The results are truncated, so 150.9 becomes 150. For
			// example, an M11 of 1.5 turns 100 units into 150 pixels.
			PresentationSource source = PresentationSource.FromVisual(visual);
			
			System.Windows.Media.Matrix matrix;
			if(source != null) {
				matrix = source.CompositionTarget.TransformToDevice;
			}
			else {
				// Create a temporary hidden window to generate a PresentationSource
				using(HwndSource hwndSource = new HwndSource(new HwndSourceParameters())) {
					matrix = hwndSource.CompositionTarget.TransformToDevice;
				}
			}

			pixelX = (int)(matrix.M11 * unitX);
			pixelY = (int)(matrix.M22 * unitY);
		}
	}
}
