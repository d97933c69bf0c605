/*
 * Handles what a scatter item does around fullscreen, rotation snapping and focus, and shows short
 * help-overlay hints centred on the item. OnFullScreenChanged moves the item into or out of
 * fullscreen. It sets sentToFS on entry and clears it on exit, and SwipeRotateDebounceFresh reads
 * that flag to re-apply the fullscreen transform after a snap. Focus and fullscreen-toggle
 * handlers attach or detach the window's key handlers for touchback, always removing before adding
 * so a handler is never attached twice. AnimateBackToStart plays the return animation, and
 * OnAnimatedBackToStart then rebuilds Rotation and scale from the saved start matrix.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Splat;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem : ContentControl
    {
        /// <summary>
        /// When stale is false and no touch is down, snaps the rotation and shows RotationSnapped.
        /// When stale is true, only RotationReleased is shown. When stale is false but touches
        /// remain, nothing happens.
        /// </summary>
        private async void SwipeRotateDebounceFresh(bool stale)
        {
            HelpOverlayViewModel help = Locator.Current.GetService<HelpOverlayViewModel>();
            // The item's centre is mapped into window coordinates and then divided by the global
            // scale factor, so a centre at (800, 400) with a factor of 2 places the hint at (400,
            // 200).
            var positionOnScreen = this.TranslatePoint(new Point(this.ActualWidth / 2, this.ActualHeight / 2), this.window);
            positionOnScreen.X /= AppInfo.Instance.GlobalScaleFactor;
            positionOnScreen.Y /= AppInfo.Instance.GlobalScaleFactor;

            if (!stale && this.NumTouches == 0)
            {
                await SnapRotationAsync();
                // While the item is in fullscreen, the fullscreen transform is applied again once
                // the snap has finished.
                if (this.sentToFS)
                {
                    FullScreenTransform();
                }

                // The hint waits 250 ms after the snap before it appears.
                await Task.Delay(250);
                help.ShowMessage(
                    HelpOverlayVisEnum.RotationSnapped,
                    withCloseButton: false,
                    x: positionOnScreen.X,
                    y: positionOnScreen.Y,
                    duration: SNAP_ROTATION_TOGGLE_DELAY,
                    fadeTime: SWIPE_SPEED,
                    scale: 1);
            }
            else if (stale)
            {
                await Task.Delay(250);
                help.ShowMessage(
                    HelpOverlayVisEnum.RotationReleased,
                    withCloseButton: false,
                    x: positionOnScreen.X,
                    y: positionOnScreen.Y,
                    duration: SNAP_ROTATION_TOGGLE_DELAY,
                    fadeTime: SWIPE_SPEED,
                    scale: 1);
            }
        }

        /// <summary>
        /// Uses the same centre calculation as SwipeRotateDebounceFresh. After 250 ms it shows
        /// FullScreenEntered when stale is false and FullScreenExited when stale is true.
        /// </summary>
        private async void ToggleFSDebounceFresh(bool stale)
        {
            HelpOverlayViewModel help = Locator.Current.GetService<HelpOverlayViewModel>();
            var positionOnScreen = this.TranslatePoint(new Point(this.ActualWidth / 2, this.ActualHeight / 2), this.window);
            positionOnScreen.X /= AppInfo.Instance.GlobalScaleFactor;
            positionOnScreen.Y /= AppInfo.Instance.GlobalScaleFactor;

            if (!stale)
            {
                await Task.Delay(250);
                help.ShowMessage(HelpOverlayVisEnum.FullScreenEntered, false, positionOnScreen.X, positionOnScreen.Y, SNAP_ROTATION_TOGGLE_DELAY, SWIPE_SPEED, 1);
            }
            else
            {
                await Task.Delay(250);
                help.ShowMessage(HelpOverlayVisEnum.FullScreenExited, false, positionOnScreen.X, positionOnScreen.Y, SNAP_ROTATION_TOGGLE_DELAY, SWIPE_SPEED, 1);
            }
        }

        private async void OnFullScreenChanged(FullScreenService.FullScreenData fullScreenData)
        {
            Locator.Current.GetService<FullScreenService>();

            // Returns without touching sentToFS when there is no view model or annotation, so the
            // item's fullscreen state is left as it was.
            if (this.mivm == null)
                return;

            var annotation = this.mivm.AnnotationViewModel;
            if (annotation == null)
                return;

            // The controls are refreshed from the current edit mode before either branch runs.
            this.ShowControls(annotation.EditMode, true, true, false, false);

            // Entry needs the service to report fullscreen and the annotation to allow it. In
            // every other case the item only leaves fullscreen if it had been sent there.
            if (fullScreenData.IsFullScreen && annotation.FullScreenEnabled)
            {
                this.sentToFS = true;

                // Screen-mirror items take their own entry path, run on the dispatcher after a 20
                // ms delay.
                if (this.mivm is ScreenMirrorConnectionViewModel)
                {
                    await Task.Delay(20);
                    this.Dispatcher.Invoke(EnterScreenMirrorFullScreen);
                }
                else
                {
                    // Before a webcam item enters fullscreen, it swaps z-index with the current
                    // topmost item.
                    if (this.MIVM is WebcamConnectionViewModel)
                    {
                        var items = Locator.Current.GetService<IShellContentViewModel>().Items;
                        if (items != null && items.Count > 0)
                        {
                            // The topmost index is the largest ZIndex among the shell's items. If
                            // this item has 2 and the top is 5, the other item ends at 2 and this
                            // one at 5.
                            int topZIndex = items.Max(item => item.ZIndex);
                            // The swap happens only when this item is not already on top and at
                            // least one item satisfies ShouldSwapZIndexWith.
                            if (this.MIVM.ZIndex != topZIndex && items.Any(ShouldSwapZIndexWith))
                            {
                                int ownZIndex = this.MIVM.ZIndex;
                                // Only the first canvas child holding the top index is given this
                                // item's old index, and the break stops any further swap.
                                foreach (var child in this.scatterView.MainCanvas.Children)
                                {
                                    var other = child as ScatterViewItem;
                                    if (other.MIVM.ZIndex == topZIndex)
                                    {
                                        Panel.SetZIndex(other, ownZIndex);
                                        other.MIVM.ZIndex = ownZIndex;
                                        break;
                                    }
                                }

                                // Both the panel's attached ZIndex and the view model's ZIndex are
                                // set, so layout and model agree.
                                Panel.SetZIndex(this, topZIndex);
                                this.MIVM.ZIndex = topZIndex;
                            }
                        }
                    }

                    await Task.Delay(20);
                    this.FullScreenTransform();
                }
            }
            else if (this.sentToFS)
            {
                // The flag is cleared before returning, so a second exit notification does not
                // call ReturnFromFullScreen again.
                this.sentToFS = false;
                this.ReturnFromFullScreen(fullScreenData.SkipAnimation);
                // FullScreenEnabled is reset, so the annotation has to enable fullscreen again
                // before the next entry.
                annotation.FullScreenEnabled = false;
            }
        }

        private void OnIsContentFocusedChanged(bool focused)
        {
            if (focused)
            {
                this.MIVM.IsFocused = true;
   
                this.BringToTop();
                // Check if we should show the controls.
                
                if (this.numTouches <= 0 && !this.isPenDown)
                { 
                    // Controls are shown only when no touch or pen is down, and never for a
                    // Miracast mirror with touchback enabled.
                    if (!(this.MIVM is ScreenMirrorConnectionViewModel miracastVm && miracastVm.IsMiracast && miracastVm.IsMiracastTouchbackEnabled))
                    {
                        ShowControls(true, false, false, false, false);
                    }
                }
                CounterscaleFocusBar();

                // A focused Miracast touchback mirror routes the window's key events to touchback.
                // Removing each handler before adding it keeps repeated focus events from
                // subscribing it twice.
                if (this.MIVM is ScreenMirrorConnectionViewModel touchbackVm && touchbackVm.IsMiracast && touchbackVm.IsMiracastTouchbackEnabled)
                {
                    try
                    {
                        var w = Window.GetWindow(this);
                        if (w is not null)
                        {
                            w.PreviewKeyDown -= Window_PreviewKeyDown_RouteToTouchback;
                            w.PreviewKeyDown += Window_PreviewKeyDown_RouteToTouchback;
                            w.PreviewKeyUp -= Window_PreviewKeyUp_RouteToTouchback;
                            w.PreviewKeyUp += Window_PreviewKeyUp_RouteToTouchback;
                        }
                    }
                    catch { }
                }
            }
            else
            {
                // With no view model, the method returns here and hadFocus is not updated.
                if (this.MIVM is null)
                    return;

                this.MIVM.IsFocused = false;
                this.MIVM.AnnotationViewModel?.ResetEditMode();
                this.ShowControls(false, false, true, false, false);

                try
                {
                    // Key routing is detached on every focus loss, whatever the item type.
                    var w = Window.GetWindow(this);
                    if (w is not null)
                    {
                        w.PreviewKeyDown -= Window_PreviewKeyDown_RouteToTouchback;
                        w.PreviewKeyUp -= Window_PreviewKeyUp_RouteToTouchback;
                    }
                }
                catch { }

                try
                {
                    (VisualUtility.FindChild(this, "MediaItemScribbleOverlayCtrl") as MediaItemScibbleOverlayControls)?.SetCloseButtonVisible(true);
                }
                catch { }
            }

            // Records the most recent focus state this handler processed.
            hadFocus = focused;
        }

        private bool hadFocus = false;

        /// <summary>
        /// Read by scatterView_OnFullScreenToggle to decide whether the touchback keyboard hint is
        /// shown.
        /// </summary>
        private ScreenMirrorConnectionViewModel smvmToggle;

        /// <summary>
        /// Descriptor and handler pair, used together by DeregisterforDPchange to remove the
        /// value-changed subscription on this element.
        /// </summary>
        private DependencyPropertyDescriptor dpd;
        private EventHandler focusTransUpdateHandler;

        /// <summary>
        /// Does nothing while no descriptor is stored.
        /// </summary>
        private void DeregisterforDPchange()
        {
            if (dpd is not null)
            {
                dpd.RemoveValueChanged(this, focusTransUpdateHandler);
            }
        }

        /// <summary>
        /// When enabled, key routing is attached only if this item holds keyboard focus or its view
        /// model is focused. When disabled, routing is always detached. The hint follows only for
        /// an enabled Miracast mirror.
        /// </summary>
        private async void scatterView_OnFullScreenToggle(bool enabled)
        {
            try
            {
                var w = Window.GetWindow(this);
                if (w is null)
                    return;

                if (enabled)
                {
                    if (this.IsKeyboardFocusWithin || this.MIVM.IsFocused)
                    {
                        w.PreviewKeyDown -= Window_PreviewKeyDown_RouteToTouchback;
                        w.PreviewKeyDown += Window_PreviewKeyDown_RouteToTouchback;
                        w.PreviewKeyUp -= Window_PreviewKeyUp_RouteToTouchback;
                        w.PreviewKeyUp += Window_PreviewKeyUp_RouteToTouchback;
                    }
                }
                if (!enabled)
                {
                    w.PreviewKeyDown -= Window_PreviewKeyDown_RouteToTouchback;
                    w.PreviewKeyUp -= Window_PreviewKeyUp_RouteToTouchback;
                }
            }
            catch { }

            if (!enabled || !smvmToggle.IsMiracast)
                return;

            HelpOverlayViewModel help;
            try
            {
                help = Locator.Current.GetService<HelpOverlayViewModel>();
                if (help is null) return;

                // The window is looked up lazily and cached in the field for later use.
                if (this.window is null)
                {
                    this.window = Window.GetWindow(this);
                }
                if (this.window is null) return;

                var positionOnScreen = this.TranslatePoint(new Point(this.ActualWidth / 2, this.ActualHeight / 2), this.window);
                positionOnScreen.X /= AppInfo.Instance.GlobalScaleFactor;
                positionOnScreen.Y /= AppInfo.Instance.GlobalScaleFactor;
                await Task.Delay(250);
                // The touchback keyboard hint stays for 2000 and is drawn at scale 2, unlike the
                // other hints, which use SNAP_ROTATION_TOGGLE_DELAY and scale 1.
                help.ShowMessage(HelpOverlayVisEnum.TouchbackKeyboard, withCloseButton: false, positionOnScreen.X, positionOnScreen.Y, 2000, SWIPE_SPEED, 2);

                help = null;
                positionOnScreen = new();
            }
            catch { }
        }

        /// <summary>
        /// Pins the item and clears IsBeingPinned when the pointer is over the main or additional
        /// controls, then returns true. Otherwise it returns false and leaves the pin state
        /// unchanged.
        /// </summary>
        private bool PinIfOverControls(ReactivPointerArgs e)
        {
            if (this.IsMouseOverControls() || this.IsMouseOverAdditionalControls(e))
            {
                this.IsPinned = true;
                this.IsBeingPinned = false;
                return true;
            }

            return false;
        }

        private void AnimateBackToStart(Matrix fromMatrix, Action onCompletedCallback, bool skipCounterScalingOnAnimateBack)
        {
            // Without a start transform nothing is animated and the callback is never invoked.
            if (this.startTransform != null)
            {
                this.ShowControls(false, true, false, false, false);
                // Controls are hidden, then a 500 ms animation runs from fromMatrix to the start
                // matrix, and OnAnimatedBackToStart runs on completion.
                this.Animate(fromMatrix, this.startTransform.Matrix, null, 500, () => OnAnimatedBackToStart(onCompletedCallback), skipCounterScalingOnAnimateBack);
            }
        }

        private void OnAnimatedBackToStart(Action onCompletedCallback)
        {
            // For rotation θ and uniform scale s, M11 = s·cosθ and M21 = −s·sinθ, so Atan2 returns
            // −θ and Rotation becomes θ. For example, with 30° and scale 2, M11 ≈ 1.732 and M21 =
            // −1, giving Rotation 30.
            double angle = Math.Atan2(this.startTransform.Matrix.M21, this.startTransform.Matrix.M11);
            double degrees = angle * 180 / Math.PI;
            this.Rotation = -degrees;

            double scale;
            // Near ±90° the cosine is about zero, so the scale is taken from M21 and the sine
            // instead. At 90° and scale 1.5, M21 = −1.5 and sin(−90°) = −1, which gives 1.5.
            if (Math.Abs(Math.Round(degrees)) != 90)
            {
                scale = this.startTransform.Matrix.M11 / Math.Cos(angle);
            }
            else
            {
                scale = this.startTransform.Matrix.M21 / Math.Sin(angle);
            }
            this.ScaleX = this.ScaleY = scale;

            this.SetPlacementPropsOnViewModel();

            // The scale matrix is rebuilt from the current transform, or the identity when there
            // is none, and the pending delta scale is then applied around the current scale
            // origin.
            this.scaleMatrix = this.Transform != null ? this.Transform.Value : Matrix.Identity;
            this.scaleMatrix.ScaleAt(this.currentDeltaScale.X, this.currentDeltaScale.Y, this.currentScaleOrigin.X, this.currentScaleOrigin.Y);

            onCompletedCallback?.Invoke();

            this.TranslateScatterItem(0, 0, null, null);
        }
    }
}
