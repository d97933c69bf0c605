/*
 * Handles direct manipulation of a scatter item by mouse, touch and pen: it moves, rotates and
 * scales the item, pans a zoomed item's inner content, and detects swipes on pinned items.
 * ManipulationStarting resets per-gesture flags and brings the item to the top of the z-order.
 * Each ManipulationDelta then checks thresholds, starts or stops edge auto-panning, smooths
 * rotation and scale across events, and transforms either the item or its content. It then tests
 * the removal zone and the screen edges. AutoPanning runs once per rendered frame while the edge
 * flags set in the delta handler stay raised, and the completion and unpin-timer handlers end the
 * gesture or unpin the item.
 */
using FrameworkElementExtensions = Fennedor.Helpers.Util;
 
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

using CefSharp.Wpf;

using Microsoft.Web.WebView2.Wpf;
using MaterialDesignThemes.Wpf;

using ReactiveUI;
using Newtonsoft.Json;

using Splat;

using Fennedor.Helpers;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.DirectX;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;
using Fennedor.Input;
using Fennedor.Services;
using System.Reactive.Subjects;

namespace Fennedor.Reactiv.Controls
{
	public partial class ScatterViewItem : ContentControl
	{
		/// <summary>
		/// Records where and when a pointer gesture began, relative to the scatter view (the origin
		/// when there is none), and derives the item centre, the start angle and the start distance
		/// from that centre, and the current ScaleX. These are the baselines that later pointer
		/// moves are measured against.
		/// </summary>
		private void ResetPointerVariables(ReactivPointerArgs e)
		{
			Point pointerPosition = new Point();

			if (scatterView != null)
			{
				pointerPosition = e.GetPosition(scatterView);
			}

			mState.MouseDownStartPos = pointerPosition;
			previousMMPos = pointerPosition;
			mState.MouseDownStartTime = e.Timestamp;

			FrameworkElement rootElement = e.Source as FrameworkElement;

			// The centre comes from the event source's size, but it is translated into
			// scatter-view coordinates through this item.
			_itemCenter = new Point(rootElement.ActualWidth / 2, rootElement.ActualHeight / 2);
			itemCenter = TranslatePoint(_itemCenter, scatterView);
			// Atan only covers -90..90 degrees, so points left of the centre get 180 added. For
			// example, a start at (90,100) around a centre at (100,100) gives atan(0/-10)=0, then
			// 180. A start straight below the centre divides by zero, giving +Infinity and 90
			// degrees.
			double angle = Math.Atan((mState.MouseDownStartPos.Y - itemCenter.Y) / (mState.MouseDownStartPos.X - itemCenter.X)) * 180d / Math.PI;
			if ((mState.MouseDownStartPos.X - itemCenter.X) < 0)
			{
				angle += 180d;
			}

			RightMouseDownRotation = angle;

			double xDist = mState.MouseDownStartPos.X - itemCenter.X;
			double yDist = mState.MouseDownStartPos.Y - itemCenter.Y;
			// Euclidean distance from the centre; an offset of (3,4) gives 5.
			startDist = Math.Sqrt(xDist * xDist + yDist * yDist);

			originalScale = ScaleX;
		}

		/// <summary>
		/// Returns true if any of the four linear entries is NaN or infinite; OffsetX and OffsetY
		/// are not checked.
		/// </summary>
		private bool IsMatrixNaNOrInfinite(Matrix matrix)
		{
			if (Double.IsInfinity(matrix.M11) || Double.IsNaN(matrix.M11))
			{
				return true;
			}

			if (Double.IsInfinity(matrix.M12) || Double.IsNaN(matrix.M12))
			{
				return true;
			}

			if (Double.IsInfinity(matrix.M21) || Double.IsNaN(matrix.M21))
			{
				return true;
			}

			if (Double.IsInfinity(matrix.M22) || Double.IsNaN(matrix.M22))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Reports whether the pointer is over the item's own chrome (rotation icon, corner
		/// viewboxes, zoom slider) or over an overlay that should receive input instead of moving
		/// the item. Which overlay counts depends on the content and the current app.
		/// </summary>
		private bool IsMouseOverControls()
		{
			if (rotationIcon.IsMouseOver || topLeftViewbox.IsMouseOver ||
				 topRightViewbox.IsMouseOver || bottomRightViewbox.IsMouseOver || bottomLeftViewbox.IsMouseOver || zoomSlider.IsMouseOver)
			{
				return true;
			}

			if (PART_Content == null)
				return false;

			var parentGrid = PART_Content.Parent as Grid;

			// Webcam content takes precedence over the app checks below: for webcams both the
			// scribble overlay and the annotation form count.
			Func<bool> IsWebcam = (() =>
			{
				if (PART_Content != null
				 && PART_Content.Content != null
				 && PART_Content.Content is Fennedor.Reactiv.Views.WebcamConnectionView)
				{
					return true;
				}

				return false;
			});

			// The scribble overlay is expected as a ContentControl at child index 4 of the
			// content's parent grid.
			Func<bool> ScribbleTool = (() =>
			{
				if ((parentGrid.Children[4] is ContentControl) == false) { return false; }

				var tmpContent = parentGrid.Children[4] as ContentControl;
				if (tmpContent.Content is MediaItemScibbleOverlayControls
				 && tmpContent.IsMouseOver)
				{
					return true;
				}

				return false;
			});

			// The annotation form is expected as a ContentControl at child index 2; touches over
			// it count as well as the mouse.
			Func<bool> DataEntryForm = (() =>
			{
				if ((parentGrid.Children[2] is ContentControl) == false) { return false; }

				var tmpContent = parentGrid.Children[2] as ContentControl;
				if (tmpContent.Content is AnnotationViewModel)
				{
					if (tmpContent.IsMouseOver || tmpContent.AreAnyTouchesOver)
					{
						return true;
					}
				}

				return false;
			});

			if (IsWebcam())
			{
				if (ScribbleTool() || DataEntryForm())
				{
					return true;
				}
			}
			else if (AppInfo.Instance.CurrentApp == AppID.Publisher
				|| AppInfo.Instance.CurrentApp == AppID.Training)
			{
				if (DataEntryForm())
				{
					return true;
				}
			}
			else if (AppInfo.Instance.CurrentApp == AppID.Player)
			{
				if (ScribbleTool())
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Checks the control area that belongs to each content type, chosen by the view model's
		/// runtime type. Only the first matching type branch runs, and any other type returns
		/// false.
		/// </summary>
		private bool IsMouseOverAdditionalControls(ReactivPointerArgs e = null)
		{
			if (mivm is WebViewModel)
			{
				if (PART_Content != null && PART_Content.Content != null)
				{
					SimpleWebControl contentControl = PART_Content.Content as SimpleWebControl;

					Grid childGrid = contentControl.PART_ControlsViewBox;

					System.Windows.Controls.Border borderSWB = contentControl.PART_SimpleWebTouchableBorder;

					if (childGrid != null)
					{
						// For web content the bottom bar also counts, and when pointer args are
						// supplied so does the touchable border zone.
						if (childGrid.IsMouseOver || contentControl.IsOverBottomBar)
						{
							return true;
						}
						else if (e != null && contentControl.IsPointerInBorderZone(e))
						{
							return true;
						}
					}
				}
			}
			else if (mivm is VideoItemViewModel)
			{
				if (PART_Content != null && PART_Content.Content != null)
				{
					VideoItemControl contentControl = PART_Content.Content as VideoItemControl;
					Grid childGrid = contentControl.Template.FindName("PART_ControlsViewBox", contentControl) as Grid;

					if (childGrid != null)
					{
						// Pen input over the video control panel is ignored unless a touch is also
						// over it, so the pen can still drag the item. For example, pen over the
						// controls with no touches makes shouldBypass true and the method returns
						// false.
						var shouldBypass = (e != null && e.PointerType == ReactivPointerArgs.EventType.Pen) && !childGrid.AreAnyTouchesOver;

						if (childGrid.IsMouseOver && !shouldBypass)
						{
							return true;
						}
					}
				}
			}
			else if (mivm is WebcamConnectionViewModel)
			{
				if (PART_Content != null && PART_Content.Content != null)
				{
					WebcamConnectionView contentControl = PART_Content.Content as Fennedor.Reactiv.Views.WebcamConnectionView;
					Grid childGrid = contentControl.PART_ControlsViewBox;

					if (childGrid != null && childGrid.IsMouseOver)
					{
						return true;
					}
				}
			}
			else if (mivm is ScreenMirrorConnectionViewModel)
			{
				if ((PART_Content.Content != null))
				{
					if (PART_Content != null && PART_Content.Content != null)
					{
						ScreenMirrorConnectionView contentControl = PART_Content.Content as Fennedor.Reactiv.Views.ScreenMirrorConnectionView;
						ContentControl childGrid = contentControl.PART_ControlsViewBox;

						if (childGrid != null && childGrid.IsMouseOver)
						{
							return true;
						}
					}
				}
			}
			else if (mivm is DocumentViewModel)
			{
				if (PART_Content.Content != null)
				{
					if (PART_Content != null && PART_Content.Content != null)
					{
						DocumentControl contentControl = PART_Content.Content as DocumentControl;
						Grid seekBar = contentControl.SliderViewBox;

						if (seekBar != null && seekBar.IsMouseOver)
						{
							return true;
						}
					}
				}
			}
			
			return false;
		}
		/// <summary>
		/// True once any swipe direction has been latched, which lets the delta handler set at most
		/// one direction per gesture.
		/// </summary>
		private bool CheckSwipeStatus()
		{
			if (SwipeLeft == true || SwipeRight == true || SwipeUp == true || SwipeDown == true)
				return true;

			return false;
		}

		/// <summary>
		/// Raises the item above every other item by bumping the scatter view's shared maximum
		/// z-index.
		/// </summary>
		public void BringToTop()
		{
			//By doing this, it allows us to bring to top only fit for touches. Pens plugged in are shown only when ethir they
			//or one of their touches are down
			if (MIVM != null && MIVM.IsTuioManaged && numTouches <= 0 && !rotationIconMouseDown)
			{
				return;
			}

			LibraryViewModel libVM = Locator.Current.GetService<LibraryViewModel>();
			//don't bring to top when item is in pbl and z-order mode locked
			if (libVM != null && libVM.LockZOrder)
			{
				return;
			}

			if (isPenDown)
			{
				return;
			}

			ScatterView sv = scatterView;

			if (sv == null)
				return;

			//Item wasn't last one, bring it up now
			if (sv.CurrentMaximumZIndex != Canvas.GetZIndex(this))
			{
				//Send our current max zIndex to the next level and bump up
				//so that we are now the max
				sv.CurrentMaximumZIndex += 1;

				Canvas.SetZIndex(this, sv.CurrentMaximumZIndex);

				MIVM.ZIndex = sv.CurrentMaximumZIndex;
			}
		}

		/// <summary>
		/// Sets the z-index directly without touching CurrentMaximumZIndex, so equal indices can
		/// result.
		/// </summary>
		public void SetZIndex(int zIndex)
		{
			Canvas.SetZIndex(this, zIndex);
		}

		/// <summary>
		/// True when the item's z-index equals the scatter view's maximum; false when there is no
		/// scatter view.
		/// </summary>
		public bool IsOnTop()
		{
			var sv = scatterView;

			if (sv == null)
				return false;

			return sv.CurrentMaximumZIndex == Canvas.GetZIndex(this);
		}

		/// <summary>
		/// Moves focus into the content only if keyboard focus is not already inside the item, but
		/// always records the last position.
		/// </summary>
		public void SetScatterItemFocus()
		{
			if (!IsKeyboardFocusWithin)
			{
				FocusContent();
			}

			SetLastPos();
		}

		/// <summary>
		/// Tunes inertia once the fingers lift. While resizing nothing is changed. Pinned items
		/// cancel the pin-hold and set BypassManip on the scribble sheet; FinishManipComplete
		/// clears it again.
		/// </summary>
		private void OnManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
		{
			//stops item from flying off screen while resizing
			if (this.AdornerScalerState == AdornerScalerState.IsResizing)
			{
				return;
			}

			if (IsPinned)
			{
				mivm.IsBeingPinned = false;

				if ((ScribbleSheet == null) == false)
				{
					ScribbleSheet.BypassManip = true;
				}
				return;
			}
			else
			{
				if (lastInputWasTouch)
				{
					// Touch flicks get double the initial velocity and a deceleration of 0.002 per
					// ms squared. Other input decelerates at 2/2200, about 0.00091, so it glides
					// further.
					e.TranslationBehavior.InitialVelocity *= 2;
					e.TranslationBehavior.DesiredDeceleration = (2.0 / 1000);
				}
				else
				{
					e.TranslationBehavior.DesiredDeceleration = (2.0 / (2.2 * 1000));
				}
				// WPF reads rotation deceleration in degrees per ms squared and expansion
				// deceleration in units per ms squared; 48/50 is 0.96.
				e.RotationBehavior.DesiredDeceleration = 0.18;
				e.ExpansionBehavior.DesiredDeceleration = (48.0 / 50);
			}
		}

		private void OnRootManipulationStarting(object sender, ManipulationStartingEventArgs e)
		{
			//stops item from flying off screen while resizing
			if (this.AdornerScalerState == AdornerScalerState.IsResizing)
			{
				return;
			}


			InitManipStart(e);
		}

		private void InitManipStart(ManipulationStartingEventArgs e)
		{
			// With Miracast touchback enabled, input goes to the mirrored device, so no
			// manipulation setup happens here or in the delta and completed handlers.
			if (MIVM is ScreenMirrorConnectionViewModel vm && vm.IsMiracast && vm.IsMiracastTouchbackEnabled)
			{
				return;
			}
			// Per-gesture state is reset here so that nothing carries over from the previous
			// gesture.
			bypassManipulationScaling = false;
			bypassManipulationsRotation = false;
			// Manipulation deltas are reported in WorkArea coordinates, which is why the delta
			// handler converts points out of WorkArea.
			e.ManipulationContainer = WorkArea as UserControl;
			e.Mode = ManipulationModes.All;
			manipThresholdExceeded = false;
			maxtouchcount = 0;
			scatterView.SetPanelSize(false);
			BringToTop();
			startManipTime = e.Timestamp;
		}

		/// <summary>
		/// Runs on every manipulation update, including inertia. It either moves the whole item or,
		/// when pinned, detects swipes and pans zoomed content, and then checks the removal and
		/// edge bounds.
		/// </summary>
		private void OnRootManipulationDelta(object sender, ManipulationDeltaEventArgs e)
		{
			if (MIVM is ScreenMirrorConnectionViewModel vm && vm.IsMiracast && vm.IsMiracastTouchbackEnabled)
			{
				return;
			}

			//stops item from flying off screen while resizing
			if (this.AdornerScalerState == AdornerScalerState.IsResizing)
			{
				return;
			}

			// Deltas are ignored while the right mouse button drives the item or when the view
			// model disallows IO.
			if (mState.RightMouseIsDown == true || !mivm.CanExecuteIO)
			{
				return;
			}


			//A large list of touches over a toolbar will move it when you touch more than once
			//This bit of code is intended to stop that from happening
			//  (It may lead to some weirdness where you get stuck on the edge and have to drag back.
			//	     (But only for people who wants to move the toolbar by dragging it from a toolbar button))
			if (mivm.AnnotationViewModel.IsToolBarMoving)
			{
				mivm.IsBeingPinned = false;
				pinTime = e.Timestamp;
				unpinTimer.Stop();
				return;
			}


			Vector delta = e.DeltaManipulation.Scale;
			// The rotation delta is read here but discarded; currentRotation is taken from
			// deltaManipulation further down.
			_ = e.DeltaManipulation.Rotation;
			ManipulationDelta cumulativeDelta = e.CumulativeManipulation;

			if (manipThresholdExceeded == false)
			{
				// Latches once the cumulative rotation passes 3 degrees or the translation passes
				// ZOOMIN_MAX_Scale_Value, and stays set until the next ManipulationStarting.
				if (Math.Abs(cumulativeDelta.Rotation) > 3 || cumulativeDelta.Translation.Length > ZOOMIN_MAX_Scale_Value)
				{
					manipThresholdExceeded = true;
				}
			}

			// tmpShapeBounds is in WorkArea coordinates, while Bounds and scaleBounds are the
			// render-transformed rectangle in the item's parent space.
			Rect tmpShapeBounds = this.BoundsRelativeTo(WorkArea as Visual);

			MatrixTransform transform = this.RenderTransform as MatrixTransform;

			Matrix matrix = transform != null ? transform.Matrix : Matrix.Identity;

			Rect Bounds = transform.TransformBounds(new Rect(RenderSize));

			Rect scaleBounds = transform.TransformBounds(new Rect(RenderSize));

			FrameworkElement fwContainer = WorkArea as FrameworkElement;
			double fwWidth = fwContainer.ActualWidth;
			double fwHeight = fwContainer.ActualHeight;

			//Item is bigger than screen, leave it alone for now
			if (((tmpShapeBounds.Right - tmpShapeBounds.Left) > (fwWidth / 1)) || ((tmpShapeBounds.Bottom - tmpShapeBounds.Top) > (fwHeight / 1)))
			{
				tooBig = true;
			}
			else
			{
				tooBig = false;
			}

			if (!IsPinned && ScribbleSheet != null && tooBig == false)
			{
				// Each edge test ignores 5% of the item's size. Example: an item 200 wide with its
				// right edge at 1100 on a 1000-wide area tests 1090 > 1000 + PanningThreshold, so
				// it is past the right edge when PanningThreshold is below 90.
				pastRight = ((tmpShapeBounds.Right - (tmpShapeBounds.Width * 0.05)) > fwWidth + PanningThreshold) ? true : false;
				pastBottom = ((tmpShapeBounds.Bottom - (tmpShapeBounds.Height * 0.05)) > fwHeight + PanningThreshold) ? true : false;
				// IF the item spans from top of the screen to the bottom, scroll up, if favorable offset...
				if (Bounds.Y < 0)
				{
					pastTop = true;
				}
				else
				{
					pastTop = ((tmpShapeBounds.Top + (tmpShapeBounds.Height * 0.05)) < -(PanningThreshold)) ? true : false;
				}
				pastLeft = ((tmpShapeBounds.Left + (tmpShapeBounds.Width * 0.05)) < -(PanningThreshold)) ? true : false;

				// isAutoPanning keeps AutoPanning from being attached to Rendering more than once
				// while an edge stays crossed.
				if (!pastRight && !pastBottom && !pastTop && !pastLeft)
				{
					CompositionTarget.Rendering -= AutoPanning;
					isAutoPanning = false;
				}
				else if ((pastBottom || pastRight || pastTop || pastLeft) && !isAutoPanning)
				{
					isAutoPanning = true;
					CompositionTarget.Rendering += AutoPanning;
				}
			}
			else
			{
				// Pinned, oversized or sheet-less items never pan, so AutoPanning is detached from
				// Rendering and the flag is cleared.
				StopAutoPanning();
			}


			var dbs = Locator.Current.GetService<DebugVisualsService>();

			// Running maximum of simultaneous manipulators for this gesture; it is reset to 0 in
			// InitManipStart.
			maxtouchcount = maxtouchcount < e.Manipulators.Count() ? e.Manipulators.Count() : maxtouchcount;

			// Swipes are detected only on pinned, unzoomed items outside annotation edit mode.
			// Otherwise every swipe flag is cleared on both the control and the view model.
			if (IsPinned && !mivm.AnnotationViewModel.EditMode)
			{
				if (!mivm.Zoomed)
				{
					double swipeTranslationDistanceValue = 130.0;

					// Every delta event past 130 units of cumulative X travel increments numSwipes
					// and cancels the pin-hold. The direction comes from the dominant axis and
					// sign of the current delta: a delta of (5,-2) sets SwipeRight.
					if (Math.Abs(e.CumulativeManipulation.Translation.X) > swipeTranslationDistanceValue)
					{
						numSwipes++;

						mivm.IsBeingPinned = false;
						pinTime = e.Timestamp;
						unpinTimer.Stop();

						if (CheckSwipeStatus() == false)
						{
							var isHorizontalSwipe = Math.Abs(e.DeltaManipulation.Translation.X) > Math.Abs(e.DeltaManipulation.Translation.Y);

							if (isHorizontalSwipe && e.DeltaManipulation.Translation.X > 0)
							{
								if (SwipeRight == false)
								{
									SwipeRight = mivm.SwipeRight = true;
								}
							}
							else if (isHorizontalSwipe && e.DeltaManipulation.Translation.X < 0)
							{
								if (SwipeLeft == false)
								{
									SwipeLeft = mivm.SwipeLeft = true;
								}
							}
						}
					}

					// Same test on the vertical axis. Because CheckSwipeStatus blocks a second
					// latch, only the first direction found in a gesture is set.
					if (Math.Abs(e.CumulativeManipulation.Translation.Y) > swipeTranslationDistanceValue)
					{
						numSwipes++;

						mivm.IsBeingPinned = false;
						pinTime = e.Timestamp;
						unpinTimer.Stop();

						if (CheckSwipeStatus() == false)
						{
							var isVerticalSwipe = Math.Abs(e.DeltaManipulation.Translation.Y) > Math.Abs(e.DeltaManipulation.Translation.X);

							if (isVerticalSwipe && e.DeltaManipulation.Translation.Y > 0)
							{
								if (SwipeDown == false)
								{
									SwipeDown = mivm.SwipeDown = true;
								}
							}
							else if (isVerticalSwipe && e.DeltaManipulation.Translation.Y < 0)
							{
								if (SwipeUp == false)
								{
									SwipeUp = mivm.SwipeUp = true;
								}
							}
						}
					}
				} //End of !mivm.Zoomed
			}
			else
			{
				SwipeLeft = mivm.SwipeLeft = false;
				SwipeRight = mivm.SwipeRight = false;
				SwipeUp = mivm.SwipeUp = false;
				SwipeDown = mivm.SwipeDown = false;
			}

			MatrixTransform rt = (RenderTransform as MatrixTransform);
			Matrix totalM = rt == null ? Matrix.Identity : rt.Matrix;
			Rect previousBounds = rt.TransformBounds(new Rect(RenderSize));

			ManipulationDelta deltaManipulation = e.DeltaManipulation;
			// Rotation is smoothed with a weight of twice the manipulator count. With three
			// manipulators the weight is 6, so an old value of 2 and a new delta of 9 give
			// (12+9)/7 = 3 degrees. With exactly two manipulators, or a zero running value, the
			// raw delta is used.
			int numTouchesWeight = e.Manipulators.Count() * 2;
			// The manipulation origin is converted from WorkArea coordinates into the scatter
			// view's space, so it can serve as the scale origin.
			Point scaleOrigin = ((UserControl)WorkArea).TranslatePoint(e.ManipulationOrigin, scatterView);

			if (!bypassManipulationsRotation)
			{
				if (e.Manipulators.Count() == 2 || currentRotation == 0)
				{
					currentRotation = deltaManipulation.Rotation;
				}
				else
				{
					currentRotation = (currentRotation * numTouchesWeight + deltaManipulation.Rotation) / (numTouchesWeight + 1);
				}
			}

			if (!bypassManipulationScaling)
			{
				// Scale delta and scale origin use the same weighted average. For example, an old
				// scale of (1.1,1.1), a delta of (1,1) and a weight of 6 give about (1.086,1.086).
				if (e.Manipulators.Count() == 2 || (currentDeltaScale.X == 0 && currentDeltaScale.Y == 0))
				{
					currentDeltaScale = delta;
					currentScaleOrigin = scaleOrigin;
				}
				else
				{
					currentDeltaScale = (currentDeltaScale * numTouchesWeight + delta) / (numTouchesWeight + 1);
					currentScaleOrigin.X = (currentScaleOrigin.X * numTouchesWeight + scaleOrigin.X) / (numTouchesWeight + 1);
					currentScaleOrigin.Y = (currentScaleOrigin.Y * numTouchesWeight + scaleOrigin.Y) / (numTouchesWeight + 1);
				}
			}

			//D2D Fix // New RotationCenter for Zoom
			var touchingElement = e.Source as FrameworkElement;
			// The rotation centre is the touched element's centre mapped through the item matrix
			// read before this delta is applied.
			Point newItemCenter = new Point(touchingElement.ActualWidth / 2, touchingElement.ActualHeight / 2);
			newItemCenter = matrix.Transform(newItemCenter);
			double x = 0, y = 0;

			if (!IsPinned)
			{
				// Screen deltas are divided by the work-area scale; at scale 2, a 10-unit finger
				// move moves the item 5 units.
				x = e.DeltaManipulation.Translation.X / WorkArea.Scale.ScaleX;
				y = e.DeltaManipulation.Translation.Y / WorkArea.Scale.ScaleY;
				RotCenter = newItemCenter;
				SetPlacementPropsOnViewModel();
			}
			else
			{ //Is pinned, moving inside data
				// Inner content cannot be panned in annotation edit mode or while the pen-down
				// stage is active.
				bool isUnpinnable = false;

				if (mivm.AnnotationViewModel != null)
				{
					isUnpinnable = mivm.AnnotationViewModel.EditMode;
				}

				if (this.penIsDownStage)
				{
					isUnpinnable = true;
				}

				//we still must locate the service, since this get initialized asynchronously
				settings = settings ?? Locator.Current.GetService<PlayerSettings>();
				double unpinDeadBand = settings.UnpinDeadBand;

				// Moving beyond the configured dead band cancels the pending pin-hold, so the
				// unpin timer never fires.
				if (e.CumulativeManipulation.Translation.Length > unpinDeadBand)
				{
					mivm.IsBeingPinned = false;
					pinTime = e.Timestamp;
					unpinTimer.Stop();
				}

				// A zoomed, pinned item pans its content instead of moving. This applies only
				// without the zoom slider, for non-web content, and when not blocked above.
				if (mivm.Zoomed && !isUnpinnable && !mivm.IsUsingZoomSlider && !(mivm is WebViewModel) && PART_Content != null)
				{
					Matrix newM = (PART_Content.RenderTransform as MatrixTransform).Matrix;

					var cumulaDelta = e.DeltaManipulation.Translation;

					// Right off the bat we gotta check if this is a portrait video (because it and it only basically, has x/y inverted)
					// if so, we need to invert this calculation.
					if (MIVM is VideoItemViewModel viVM && viVM.IsPortraitAndRotated)
					{
						// A rotated portrait video swaps its axes, so (dx,dy) becomes (-dy,dx): a
						// move of (10,0) is applied as (0,10).
						cumulaDelta = new System.Windows.Vector(-cumulaDelta.Y, cumulaDelta.X);
					}

					FrameworkElement fe = WorkArea as FrameworkElement;

					var manipOriginIn = e.ManipulationOrigin;
					var manipOriginOut = e.ManipulationOrigin + cumulaDelta;
					// Both ends of the finger's move are mapped into the content's own space, and
					// the difference is multiplied by innerscale. For example, if the content
					// matrix scales by 2 and innerscale is 2, a 10-unit move maps to 5 local units
					// and back to a 10-unit translation, so the content tracks the finger.
					var translationPointFrom = fe.TranslatePoint(new Point(manipOriginIn.X, manipOriginIn.Y), PART_Content);
					var translationPointTo = fe.TranslatePoint(new Point(manipOriginOut.X, manipOriginOut.Y), PART_Content);
					var translationPointDelta = (translationPointTo - translationPointFrom) * innerscale;

					newM.Translate(translationPointDelta.X, translationPointDelta.Y);

					var newTransform = new MatrixTransform(newM);
					PART_Content.RenderTransform = newTransform;
					// Subscribers of contentTransformChanged receive the new content transform,
					// and the item's UI is then counter-scaled to match the zoom.
					contentTransformChanged.OnNext(newTransform);

					CounterScaleMediaItemUI();
				}
			}

			if (!IsPinned)
			{
				//Do the actual transformation
				DeltaTransformScatterItem(
					bypassManipulationScaling,
					bypassManipulationsRotation,
					x, y, e, currentDeltaScale, currentRotation, currentScaleOrigin, false
				);
			}//end !IsPinned

			// The removal test uses the pre-delta Bounds. Training ends the gesture at once. Other
			// apps fade the item to half opacity and end it only when the top drops below the
			// library strip.
			if (CheckItemInRemoveBounds(Bounds))
			{
				if (AppInfo.Instance.CurrentApp == AppID.Training)
				{
					e.Complete();
				}
				else
				{
					this.Opacity = 0.5;

					if (Bounds.Y > scatterView.ActualHeight - LibraryViewModel.LIBRARY_HEIGHT)
					{
						e.Complete();
					}
				}
			}
			else
			{
				this.Opacity = 1;
				var shapeBounds = this.BoundsRelativeTo(WorkArea as Visual);
				//If the item has left the bounds of the available "inwards" screen area
				if (AppInfo.Instance.CurrentApp == AppID.Player)
				{
					// In the Player, with no touches counted, an item that has left the screen
					// past any edge ends the gesture and sets bounceOffEdge.
					if (numTouches == 0)
					{
						if (shapeBounds.Right < 0 || Bounds.Y < 0 || shapeBounds.Bottom < 0 || shapeBounds.Left > WorkArea.ScreenSpaceDimensions.Width)
						{
							bounceOffEdge = true;
							e.Complete();
						}
					}
				}
				else if (Bounds.X + Bounds.Width < ScatterViewItem.CONTENT_ACTION_MARGIN || Bounds.X > scatterView.ActualWidth - ScatterViewItem.CONTENT_ACTION_MARGIN || Bounds.Y + Bounds.Height < ScatterViewItem.CONTENT_ACTION_MARGIN)
				{
					e.Complete();
					return;
				}
			}
		} // End OnRootManipDelta



		private void OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
		{
			if (MIVM is ScreenMirrorConnectionViewModel vm && vm.IsMiracast && vm.IsMiracastTouchbackEnabled)
			{
				return;
			}

			//stops item from flying off screen while resizing
			if (this.AdornerScalerState == AdornerScalerState.WasResizing)
			{
				// A gesture that ended a resize only returns the scaler to Idle and skips
				// completion handling.
				this.AdornerScalerState = AdornerScalerState.Idle;
				return;
			}

			// The completion callback receives the total translation length and runs before
			// SetLastPos; the scribble sheet's BypassManip is cleared last.
			FinishManipComplete(delegate
			{
				CompleteManip(e.TotalManipulation.Translation.Length, false, null, true);
			});

			ReCalcBitmapCaching();
		}


		private void FinishManipComplete(Action insertedCallback)
		{
			insertedCallback();
			SetLastPos();

			if (ScribbleSheet != null)
			{
				ScribbleSheet.BypassManip = false;
			}
		}

		/// <summary>
		/// Detaches AutoPanning from Rendering and clears the auto-pan flag and the edge flags.
		/// </summary>
		private void StopAutoPanning()
		{
			CompositionTarget.Rendering -= AutoPanning;
			isAutoPanning = false;
			pastRight = false;
			pastBottom = false;
			pastTop = false;
			pastLeft = false;
		}

		/// <summary>
		/// Frame callback that scrolls the scribble sheet toward each crossed edge and moves the
		/// item along with it. Scrolling only happens while touches remain down.
		/// </summary>
		private void AutoPanning(object sender, EventArgs e)
		{
			if (!isAutoPanning)
			{
				return;
			}

			// These early returns leave the handler attached; StopAutoPanning, called from the
			// delta handler, is what detaches it.
			if (WorkArea == null || ScribbleSheet == null)
			{
				return;
			}

			Visual myWA = WorkArea as Visual;
			if (myWA == null)
			{
				return;
			}

			Rect shapeBounds = this.BoundsRelativeTo(myWA);

			var sv = ScribbleSheet.ScalingContainer;

			//World coordinates, or physical pixel coords
			FrameworkElement fe = WorkArea as FrameworkElement;
			double screenWidth = fe.ActualWidth;
			double screenHeight = fe.ActualHeight;
			int speedBase = 20;

			// The scroll offset moves by 20 times the multiplier, while the item moves by that
			// amount divided by the work-area scale. At scale 2, the item moves 10 units per frame
			// for each unit of the multiplier.
			double scaledSpeedBase = speedBase * (1 / WorkArea.Scale.ScaleX);

			double speedMultRight;
			double speedMultBottom = 4.0;
			double exponent = 0.6;
			if (numTouches != 0)
			{
				double offset = 0;
				if (pastRight)
				{
					// The speed multiplier is the overshoot ratio raised to the power 0.6. For
					// example, an overshoot of 225 over a reference of 900 gives 0.25^0.6, about
					// 0.435, which scrolls about 8.7 per frame. A negative overshoot makes Pow
					// return NaN, and 4.0 is then used.
					speedMultRight = Math.Pow((shapeBounds.Right - (shapeBounds.Width * 0.05) - (screenWidth - PanningThreshold)) / (screenWidth - PanningThreshold), exponent);
					if (double.IsNaN(speedMultRight))
					{
						speedMultRight = 4.0;
					}

					// Near the end of the scrollable range, the background grows by 1000, so the
					// sheet keeps extending while the item is dragged right or down.
					if (ScribbleSheet.ScrollViewer.HorizontalOffset > (ScribbleSheet.ScrollViewer.ScrollableWidth - 200) * ScaleX)
					{
						ScribbleSheet.BackgroundBorder.Width = ScribbleSheet.BackgroundBorder.Width + 1000;
					}

					offset = ScribbleSheet.ScrollViewer.HorizontalOffset + (speedBase * speedMultRight);
					ScribbleSheet.ScrollViewer.ScrollToHorizontalOffset(offset);
					TranslateScatterItem(scaledSpeedBase * speedMultRight, 0);
				}

				if (pastBottom)
				{
					speedMultBottom = Math.Pow(((shapeBounds.Bottom - (shapeBounds.Height * 0.05)) - (screenHeight - PanningThreshold)) / (screenHeight - PanningThreshold), exponent);
					if (double.IsNaN(speedMultBottom))
					{
						speedMultBottom = 4.0;
					}

					if (ScribbleSheet.ScrollViewer.VerticalOffset > (ScribbleSheet.ScrollViewer.ScrollableHeight - 200) * ScaleY)
					{
						ScribbleSheet.BackgroundBorder.Height = ScribbleSheet.BackgroundBorder.Height + 1000;
					}

					offset = ScribbleSheet.ScrollViewer.VerticalOffset + (speedBase * speedMultBottom);
					ScribbleSheet.ScrollViewer.ScrollToVerticalOffset(offset);
					TranslateScatterItem(0, scaledSpeedBase * speedMultBottom);
				}

				if (pastLeft)
				{
					// The numerator reduces to PanningThreshold minus (Left + 5% of the width),
					// which is how far past the left edge the item has gone.
					speedMultRight = Math.Pow((0 - (shapeBounds.Left + (shapeBounds.Width * 0.05)) + screenWidth - (screenWidth - PanningThreshold)) / (screenWidth - PanningThreshold), exponent);
					if (double.IsNaN(speedMultRight))
					{
						speedMultRight = 4.0;
					}

					offset = ScribbleSheet.ScrollViewer.HorizontalOffset - (speedBase * speedMultRight);
					ScribbleSheet.ScrollViewer.ScrollToHorizontalOffset(offset);

					// The item is moved back only while the sheet still has offset left to scroll,
					// so it does not keep drifting once the sheet reaches its start.
					if (ScribbleSheet.ScrollViewer.HorizontalOffset >= PanningThreshold * ScaleX)
					{
						TranslateScatterItem(-scaledSpeedBase * speedMultRight, 0);
					}
				}

				if (pastTop)
				{
					speedMultBottom = Math.Pow(((0 - (shapeBounds.Top + (shapeBounds.Height * 0.05))) + screenHeight - (screenHeight - PanningThreshold)) / (screenHeight - PanningThreshold), exponent);
					if (double.IsNaN(speedMultBottom))
					{
						speedMultBottom = 4.0;
					}

					offset = ScribbleSheet.ScrollViewer.VerticalOffset - (speedBase * speedMultBottom);
					ScribbleSheet.ScrollViewer.ScrollToVerticalOffset(offset);

					if (ScribbleSheet.ScrollViewer.VerticalOffset >= PanningThreshold * ScaleY)
					{
						TranslateScatterItem(0, -scaledSpeedBase * speedMultBottom);
					}
				}
			}
		}


		#region Content_Actions

		/// <summary>
		/// Returns the content to an unzoomed state: it resets a spreadsheet view first, then sets
		/// the inner scale back to 1, restores the content with 250 passed to RestoreContent,
		/// clears the zoom flag and pushes the new props around RotCenter.
		/// </summary>
		public void ContentZoomOut()
		{
			//make sure the spreadsheet is displaying the first element
			var spreadSheet = MIVM as SpreadsheetViewModel;

			if (spreadSheet != null)
			{
				spreadSheet.ZoomReset();
			}

			SetInnerScale(1.0);
			innerscale = 1.0;
			RestoreContent(250);
			SetZoomState(false);
			SetZoomProps(innerscale, RotCenter.X, RotCenter.Y);
		}
		#endregion

		//We could call this regardless of manipulation, but only need it when we stop to ensure we are in bounds.
		private bool CheckItemInRemoveBounds(Rect shapeBounds)
		{
			// Items flagged sentToFS never count as being in the removal zone.
			if (sentToFS)
			{
				return false;
			}
			// Example: a top edge at 600 is tested as 650.
			double Y = shapeBounds.Y + 50; 	// I don't know why this needs 50px of extra room on the top edge...

			ScatterView sv = this.scatterView;
			if (sv == null)
			{
				return false;
			}

			System.Windows.Controls.Canvas AraChildMainCanvas = sv.MainCanvas;
			if (AraChildMainCanvas == null)
			{
				return false;
			}

			if (ScribbleSheet != null)
			{
				var point = new Point(0, Y);

				// With a scribble sheet, the test point is converted into scroll-viewer
				// coordinates, so sheet scrolling is taken into account, and it is compared with
				// the sheet's height minus the library strip.
				Point CurrentYPixel = AraChildMainCanvas.TranslatePoint(point, ScribbleSheet.ScrollViewer);
				if (CurrentYPixel.Y > ScribbleSheet.ActualHeight - LibraryViewModel.LIBRARY_HEIGHT)
				{
					return true;
				}
			}
			else if (Y > sv.ActualHeight - LibraryViewModel.LIBRARY_HEIGHT)
			{
				return true;
			}

			return false;
		}

		private void UnpinTimerHandler(Object sender, EventArgs e)
		{
			if (MIVM != null && !MIVM.IsBrowser)
			if (MIVM is ScreenMirrorConnectionViewModel vm && vm.IsMiracast && vm.IsMiracastTouchbackEnabled)
			{
				return;
			}
			// When the pin-hold timer fires with touches still down, the item is unpinned and
			// marked as being pinned. The rotate overlay is enabled for two or more touches, the
			// controls are shown and the pinned event is broadcast.
			if (IsPinned && numTouches > 0)
			{
				mivm.IsPinned = false;

				if (numTouches >= 2)
				{
					SetScatterItemTransformOverlay();
				}

				mivm.IsBeingPinned = true;
				ShowControls(false, true, false, false, false);
				MessageBus.Current.SendMessage(new ScatterItemPinnedEvent(this));
			}

			// Stopping the timer here makes each start fire at most one tick.
			unpinTimer.Stop();
		}

		private void SetScatterItemTransformOverlay()
		{
			// The rotate overlay is turned on only when neither scaling nor rotation is bypassed.
			if (!bypassManipulationScaling && !bypassManipulationsRotation)
			{
				mivm.IsRotate = true;
			}
		}
	} // End of Class
} // End of Namespace
