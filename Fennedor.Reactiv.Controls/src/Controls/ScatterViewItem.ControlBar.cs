/*
 * Decides when a scatter item's toolbar, adorners and rotation icon appear or hide, and settles
 * the item after a manipulation ends. ShowControls sets DisableControls, IsAdornersVisible and
 * IsRotationIconVisible on the item view model. A successful show restarts ResetInactivityTimer,
 * whose 500 ms ticks call ShowControls(false) once idle time passes. Pointer helpers hit-test the
 * content's own control bar or the visible screen-mirror picture. While Miracast touchback is on,
 * the controls stay visible and window key presses are forwarded to the screen-mirror service.
 * CompleteManip clamps zoom, deletes or bounces the item, picks a cast target through
 * CheckHitContainerEdges and snaps rotation.
 */
using ReactiveUI;

using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Views;
using Splat;
using Fennedor.Reactiv;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem : ContentControl
    {
        #region PlaceHolderRegion

        #region PlaceHolderMethodsRegion

        #region Inactivity
        /// <summary>
        /// Restarts the auto-hide countdown. The previous subscription is disposed so only one
        /// interval runs, and timeOutCounter goes back to 0 while startCountdown keeps its value.
        /// Ticks arrive every 500 ms on the UI scheduler, so after k ticks timeOutCounter is 500·k.
        /// With a threshold of 2000 ms, the fourth tick is the first that can hide the controls.
        /// </summary>
        void ResetInactivityTimer()
        {
            this.timeOutCounter = 0;
            this.inactivityDisposable?.Dispose();
            var ms = 500;
            this.inactivityDisposable = System.Reactive.Linq.Observable.Interval(
                 TimeSpan.FromMilliseconds(ms)).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
            {
                timeOutCounter += ms;
                // startCountdown measures time since the item began, apart from the per-reset
                // counter. It stops growing once it passes INACTIVTY_OVER_ELAPSED, so it marks a
                // one-time start phase that later resets never restart.
                if (this.startCountdown <= INACTIVTY_OVER_ELAPSED)
                    this.startCountdown += ms;

                if (this.AreAnyTouchesOver || this.IsMouseOver)
                {
                    // Any pointer over the item ends the start phase at once, so the webcam
                    // auto-show below no longer applies afterwards.
                    this.startCountdown = INACTIVTY_OVER_ELAPSED;
                    if (this.timeOutCounter >= INACTIVTY_OVER_ELAPSED)
                    {
                        // ShowControls(false) still refuses to hide while the pointer is on the
                        // controls or the item is being edited, resized or moved; in that case it
                        // restarts this timer instead.
                        this.ShowControls(false);
                        this.inactivityDisposable?.Dispose();
                    }
                }
                
                else
                {
                    //auto show controls for webcam at beginning
                    if (this.MIVM != null && this.MIVM is WebcamConnectionViewModel &&
                        AppInfo.Instance.CurrentApp == AppID.WheelhouseApp &&
                        this.startCountdown < ScatterViewItem.INACTIVTY_OVER_ELAPSED)
                    {
                        // Returning here skips the hide check below for the whole webcam start
                        // phase, so those controls stay up until startCountdown reaches the
                        // threshold.
                        ShowControls(true);
                        return;
                    }

                    // Outside the start phase, hiding needs both the reset-relative counter and
                    // the start countdown to have reached the threshold.
                    if (this.timeOutCounter >= INACTIVTY_OVER_ELAPSED &&
                        this.startCountdown >= ScatterViewItem.INACTIVTY_OVER_ELAPSED)
                    {
                        this.ShowControls(false);
                        this.inactivityDisposable?.Dispose();
                    }
                }
            });
        }
        #endregion

        /// <summary>
        /// Decides whether a pointer press landed on the content's own control strip, which is
        /// looked up differently for each view-model type. Content types not listed here, or
        /// missing content, give false. A sticky note instead answers with its EditTextMode flag.
        /// </summary>
        bool IsTouchOrMouseDownOverHiddenControlBar(ReactivPointerArgs e)
        {
            // Maps the pointer from this item's coordinates into the bar's own and hit-tests
            // there. A hit counts only when the topmost visual is an IInputElement, so a null bar
            // or a miss returns false.
            bool checkHit(UIElement btmControlBar)
            {
                if (btmControlBar != null)
                {
                    var p = this.TranslatePoint(e.GetPosition(this), btmControlBar);
                    var vis = VisualTreeHelper.HitTest(btmControlBar, p)?.VisualHit;
                    if (vis is IInputElement)
                        return true;
                }
                return false;
            }

            if (this.mivm is WebViewModel)
            {
                if (this.PART_Content != null && this.PART_Content.Content != null)
                {
                    var swc = (this.PART_Content.Content as SimpleWebControl);
                    var btmControlBar = swc.PART_ControlsViewBox;

                    //hit detect the borders
                    if (swc.IsPointerInBorderZone(e))
                        return true;

                    return checkHit(btmControlBar);
                }
            }
            else if (this.mivm is VideoItemViewModel)
            {
                if (this.PART_Content != null && this.PART_Content.Content != null)
                {
                    // Video content exposes its bar only as the named template part
                    // PART_ControlsViewBox, which must be a Grid to be hit-tested.
                    var btmControlBar = (this.PART_Content.Content as VideoItemControl).Template.FindName("PART_ControlsViewBox", this.PART_Content.Content as VideoItemControl) as Grid;
                    return checkHit(btmControlBar);
                }
            }
            else if (this.mivm is WebcamConnectionViewModel)
            {
                if (this.PART_Content != null && this.PART_Content.Content != null)
                {
                    var btmControlBar = (this.PART_Content.Content as WebcamConnectionView).PART_ControlsViewBox;
                    return checkHit(btmControlBar);
                }
            }
            else if (this.mivm is ScreenMirrorConnectionViewModel && this.PART_Content.Content != null)
            {
                if (this.PART_Content != null && this.PART_Content.Content != null)
                {
                    var btmControlBar = (this.PART_Content.Content as ScreenMirrorConnectionView).PART_ControlsViewBox;
                    return checkHit(btmControlBar);
                }
            }
            else if (this.mivm is DocumentViewModel && this.PART_Content.Content != null)
            {
                if (this.PART_Content != null)
                {
                    var ctrlContent = (this.PART_Content.Content as DocumentControl);
                    var btmControlBar = ctrlContent.SliderViewBox;
                    return checkHit(btmControlBar);
                }
            }
            else if (this.mivm is StickyNoteViewModel)
            {
                // Sticky notes answer by mode rather than position: while text editing is on, any
                // press counts as being on the controls.
                return (this.mivm as StickyNoteViewModel).EditTextMode;
            }

            return false;
        }

        /// <summary>
        /// Answers whether a pointer is on a screen mirror's control area: either a hit on its
        /// PART_ControlsViewBox or, failing that, anywhere in the bottom 100 units of this item.
        /// With ActualHeight 600, any Y of 500 or more counts. Content that is missing or not a
        /// ScreenMirrorConnectionView, or any exception, gives false.
        /// </summary>
        bool IsInScreenMirrorBottomZone(ReactivPointerArgs e)
        {
            try
            {
                if (this.PART_Content == null || this.PART_Content.Content == null)
                    return false;

                if (!(this.PART_Content.Content is ScreenMirrorConnectionView smcv))
                    return false;

                var btmControlBar = smcv.PART_ControlsViewBox;
                if (btmControlBar != null)
                {
                    // Unlike checkHit, any visual hit counts here, not only input elements.
                    var p = e.GetPosition(btmControlBar);
                    if (VisualTreeHelper.HitTest(btmControlBar, p) != null)
                        return true;
                }

                // Treat the bottom strip of the host as the control area.
                var cursor = e.GetPosition(this);
                return cursor.Y >= this.ActualHeight - 100;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true if pointer event is within the inner mirrored content bounds
        /// (the part rendering the mirrored screen, excluding borders/toolbar).
        /// </summary>
        bool IsWithinScreenMirrorInnerBounds(ReactivPointerArgs e)
        {
            try
            {
                // Returning true when the view cannot be measured keeps callers from rejecting
                // pointer input just because layout or the stream size is not known yet.
                if (this.PART_Content == null || this.PART_Content.Content == null)
                    return true; // permissive default

                if (!(this.PART_Content.Content is ScreenMirrorConnectionView smcv) || smcv.TheGrid == null)
                    return true; // permissive default

                // Pointer position relative to the mirrored content host
                Point pointerInGrid = e.GetPosition(smcv);

                Grid gridMirror = smcv.TheGrid;
                double gridActualWidth = gridMirror.ActualWidth;
                double gridActualHeight = gridMirror.ActualHeight;

                var vm = smcv.ViewModel;
                // PixelWidth and PixelHeight give the stream's aspect ratio. When they are unknown
                // (0 or no view model), the grid size stands in, so the picture fills the grid and
                // the test becomes the grid bounds.
                double libPixelWidth = (vm != null && vm.PixelWidth > 0) ? vm.PixelWidth : gridActualWidth;
                double libPixelHeight = (vm != null && vm.PixelHeight > 0) ? vm.PixelHeight : gridActualHeight;

                if (libPixelWidth <= 0 || libPixelHeight <= 0 || gridActualWidth <= 0 || gridActualHeight <= 0)
                    return true;

                // Uniform scale fit (stretch=Uniform)
                var transformFactor = Math.Min(gridActualWidth / libPixelWidth,
                                               gridActualHeight / libPixelHeight);
                // Example: a grid of 800×600 showing a 1920×1080 stream gives factors 0.4167 and
                // 0.5556. The smaller wins, so the picture is 800×450 with offsetY = 75, and a
                // pointer at grid Y = 50 gives localY = −25 and lies outside.
                var rendW = libPixelWidth * transformFactor;
                var rendH = libPixelHeight * transformFactor;

                // The inner mirror bitmap is centered inside the Grid due to uniform fit
                double offsetX = (gridActualWidth - rendW) / 2.0;
                double offsetY = (gridActualHeight - rendH) / 2.0;

                // Convert pointer to TheGrid-local coordinates.
                // Pointer was measured relative to ScreenMirrorConnectionView host, which can
                // include host-level offsets (template padding/margins), so explicitly map through tree.
                Point pointerInMirrorGrid = smcv.TranslatePoint(pointerInGrid, gridMirror);
                double localX = pointerInMirrorGrid.X - offsetX;
                double localY = pointerInMirrorGrid.Y - offsetY;

                // The edges are inclusive, so a pointer exactly on the picture border counts as
                // inside.
                return localX >= 0 && localY >= 0 && localX <= rendW && localY <= rendH;
            }
            catch
            {
                return true; // permissive default
            }
        }

        /// <summary>
        /// Toggles an item's toolbar, adorners and rotation icon. show=true reveals them, subject
        /// to pointer, gesture and keyboard state; show=false hides them unless the pointer is on
        /// the controls or the item is being edited, resized or moved. forceUpdate skips those
        /// refusals and applies the requested state directly. A touchback connection returns early
        /// on a hide and is forced visible on any applied update. Does nothing when the item view
        /// model or its annotation view model is null.
        /// </summary>
        public void ShowControls(bool show, bool repositionToolbar=true, bool forceUpdate = false, bool fromAltKey=false, bool fromCornerAdorners=false)
        {
            var mivm = this.mivm;
            var aivm = this.mivm?.AnnotationViewModel;

            if (mivm == null || aivm == null)
                return;

            bool conditionMet = false;

            if (show)
            {
                // When touchback is active, only allow Alt-key (hover) to show adorners
                if (this.MIVM is ScreenMirrorConnectionViewModel smTouch &&
                    smTouch.IsMiracast && smTouch.IsMiracastTouchbackEnabled &&
                    !fromAltKey && !fromCornerAdorners && !forceUpdate)
                {
                    // While touchback is on, allow hover-driven controls only when the
                    // pointer is over the mirrored inner bounds.
                    if (!IsWithinScreenMirrorInnerBoundsAtCurrentPointer())
                        return;
                }

                // Showing is refused while the right button is down, more than one touch is on the
                // item, a swipe is in progress, or Ctrl, Shift or Alt is held; fromAltKey lifts
                // only the modifier-key refusal.
                bool isMenuDown = this.mState.RightMouseIsDown;
                bool fromTouch = (this.NumTouches > 1);
                bool isSwiping = CheckSwipeStatus();

                bool isCtrlKeyDown = System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightCtrl);
                bool isShiftKeyDown = System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift);
                bool isAltKeyDown = System.Windows.Input.Keyboard.IsKeyDown(Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightAlt);
                bool isCornerKeyDown = isCtrlKeyDown || isShiftKeyDown || isAltKeyDown;

                if (!isMenuDown && !fromTouch && !isSwiping && (!isCornerKeyDown || fromAltKey))
                {
                    conditionMet = true;
                    // RecalcToolbarPos receives the inverse of repositionToolbar. Restarting the
                    // inactivity timer here is what later hides the controls again after idle
                    // time.
                    this.MIVM.RecalcToolbarPos(!repositionToolbar);
                    this.ResetInactivityTimer();
                }
            }
            else
            {
                // When touchback is active, the toolbar must always stay visible regardless
                // of mouse-over state, annotation edit mode, toolbar move, etc.
                if (this.MIVM is ScreenMirrorConnectionViewModel smTouchbackCheck &&
                    smTouchbackCheck.IsMiracast && smTouchbackCheck.IsMiracastTouchbackEnabled)
                    return;

                // Any of these blocks hiding: the pointer over the main or additional controls,
                // annotation edit mode, an active resize, or a toolbar drag.
                bool overControls = IsMouseOverControls() || IsMouseOverAdditionalControls();
                bool isEditMode = this.MIVM.AnnotationViewModel.EditMode;
                bool isResizing = this.AdornerScalerState == AdornerScalerState.IsResizing;
                bool isMoving = aivm.IsToolBarMoving;

                // for corner adorners, we want the corner adorners bar to always show when mouse over corner adorners
                if (fromCornerAdorners)
                {
                    conditionMet = true;
                }
                else if (!overControls && !isResizing && !isEditMode && !isMoving)
                {
                    conditionMet = true;
                }
                else if (!forceUpdate)
                {
                    // Hiding was refused, so the countdown restarts; its next expiry calls
                    // ShowControls(false) again and retries.
                    this.ResetInactivityTimer();
                }
            }

            // With forceUpdate, the requested state is applied even when the checks above failed.
            // For example, ShowControls(false, forceUpdate: true) hides the controls while the
            // pointer is still on them.
            if (conditionMet || forceUpdate)
            {
                // Check if this is a touchback-enabled miracast connection
                if (this.MIVM is ScreenMirrorConnectionViewModel smTouchback && smTouchback.IsMiracast && smTouchback.IsMiracastTouchbackEnabled)
                {
                    // For touchback connections, always show adorners and keep controls
                    mivm.DisableControls = false;
                    show = true; // Force show for touchback connections
                }
                else
                {
                    // Standard behavior for other connection types
                    mivm.DisableControls = !show;
                }

                // Calls from the corner adorners leave IsAdornersVisible alone. Otherwise,
                // adorners show only when show is true and sentToFS is false.
                if (!fromCornerAdorners)
                    mivm.IsAdornersVisible = (show && !this.sentToFS);

                // The rotation icon stays visible while it is being pressed, even during a hide.
                mivm.IsRotationIconVisible = (this.rotationIconMouseDown || show);
            }
        }

        /// <summary>
        /// Disposes the referenced object and swallows any exception. The finally block always sets
        /// the reference to default, so the caller's field is cleared even if Dispose throws, and a
        /// second call does nothing.
        /// </summary>
        void SafeDispose<T>(ref T obj) where T : IDisposable
        {
            try
            {
                if (obj != null)
                    obj.Dispose();
            }
            catch (Exception)
            {
            }
            finally
            {
                obj = default(T);
            }
        }
        /// <summary>
        /// Runs the same uniform-fit test as IsWithinScreenMirrorInnerBounds, but reads the pointer
        /// from Mouse.GetPosition instead of an event, so ShowControls can use it without pointer
        /// event args. It answers true whenever it cannot measure the picture, so hover-driven
        /// showing is blocked only when the pointer is clearly outside the mirrored picture.
        /// </summary>
        private bool IsWithinScreenMirrorInnerBoundsAtCurrentPointer()
        {
            try
            {
                if (this.PART_Content == null || this.PART_Content.Content == null)
                    return true;

                if (!(this.PART_Content.Content is ScreenMirrorConnectionView smcv) || smcv.TheGrid == null)
                    return true;

                // Get pointer position relative to the ScreenMirrorConnectionView (smcv),
                // then map through tree to avoid stale/off-host-origin assumptions.
                Point pointerInHost = Mouse.GetPosition(smcv);

                var gridMirror = smcv.TheGrid;
                double gridActualWidth = gridMirror.ActualWidth;
                double gridActualHeight = gridMirror.ActualHeight;

                var vm = smcv.ViewModel;
                double libPixelWidth = (vm != null && vm.PixelWidth > 0) ? vm.PixelWidth : gridActualWidth;
                double libPixelHeight = (vm != null && vm.PixelHeight > 0) ? vm.PixelHeight : gridActualHeight;

                if (libPixelWidth <= 0 || libPixelHeight <= 0 || gridActualWidth <= 0 || gridActualHeight <= 0)
                    return true;

                // Uniform scale fit (stretch=Uniform)
                var transformFactor = Math.Min(gridActualWidth / libPixelWidth,
                                               gridActualHeight / libPixelHeight);
                var rendW = libPixelWidth * transformFactor;
                var rendH = libPixelHeight * transformFactor;
                // The picture is centred in the grid, so half the leftover width and height is the
                // empty margin on each side.
                var offsetX = (gridActualWidth - rendW) / 2.0;
                var offsetY = (gridActualHeight - rendH) / 2.0;

                Point pointerInMirrorGrid = smcv.TranslatePoint(pointerInHost, gridMirror);
                double localX = pointerInMirrorGrid.X - offsetX;
                double localY = pointerInMirrorGrid.Y - offsetY;

                return localX >= 0 && localY >= 0 && localX <= rendW && localY <= rendH;
            }
            catch
            {
                return true;
            }
        }

        // Mapping functions used when sending UIBC keyboard events
        static int MapKeyToHid(Key key)
        {
            // Covers letters, top-row digits, Enter, Escape, Backspace, Tab, Space, the listed OEM
            // keys, F1–F12, the navigation and arrow keys, and the numeric keypad. Every other
            // key, including a modifier key on its own, maps to 0, which the key-down handler
            // treats as nothing to send.
            switch (key)
            {
                case Key.A: return 0x04; case Key.B: return 0x05; case Key.C: return 0x06; case Key.D: return 0x07;
                case Key.E: return 0x08; case Key.F: return 0x09; case Key.G: return 0x0A; case Key.H: return 0x0B;
                case Key.I: return 0x0C; case Key.J: return 0x0D; case Key.K: return 0x0E; case Key.L: return 0x0F;
                case Key.M: return 0x10; case Key.N: return 0x11; case Key.O: return 0x12; case Key.P: return 0x13;
                case Key.Q: return 0x14; case Key.R: return 0x15; case Key.S: return 0x16; case Key.T: return 0x17;
                case Key.U: return 0x18; case Key.V: return 0x19; case Key.W: return 0x1A; case Key.X: return 0x1B;
                case Key.Y: return 0x1C; case Key.Z: return 0x1D;
                case Key.D1: return 0x1E; case Key.D2: return 0x1F; case Key.D3: return 0x20; case Key.D4: return 0x21;
                case Key.D5: return 0x22; case Key.D6: return 0x23; case Key.D7: return 0x24; case Key.D8: return 0x25;
                case Key.D9: return 0x26; case Key.D0: return 0x27;
                case Key.Return: return 0x28; case Key.Escape: return 0x29; case Key.Back: return 0x2A; case Key.Tab: return 0x2B;
                case Key.Space: return 0x2C; case Key.OemMinus: return 0x2D; case Key.OemPlus: return 0x2E; case Key.Oem4: return 0x2F;
                case Key.Oem6: return 0x30; case Key.Oem5: return 0x31; case Key.Oem1: return 0x33; case Key.Oem7: return 0x34;
                case Key.Oem3: return 0x35; case Key.OemComma: return 0x36; case Key.OemPeriod: return 0x37; case Key.Oem2: return 0x38;
                case Key.F1: return 0x3A; case Key.F2: return 0x3B; case Key.F3: return 0x3C; case Key.F4: return 0x3D; case Key.F5: return 0x3E;
                case Key.F6: return 0x3F; case Key.F7: return 0x40; case Key.F8: return 0x41; case Key.F9: return 0x42; case Key.F10: return 0x43;
                case Key.F11: return 0x44; case Key.F12: return 0x45;
                case Key.Insert: return 0x49; case Key.Home: return 0x4A; case Key.Prior: return 0x4B; case Key.Delete: return 0x4C;
                case Key.End: return 0x4D; case Key.Next: return 0x4E; case Key.Right: return 0x4F; case Key.Left: return 0x50;
                case Key.Down: return 0x51; case Key.Up: return 0x52;
                case Key.NumPad1: return 0x59; case Key.NumPad2: return 0x5A; case Key.NumPad3: return 0x5B; case Key.NumPad4: return 0x5C;
                case Key.NumPad5: return 0x5D; case Key.NumPad6: return 0x5E; case Key.NumPad7: return 0x5F; case Key.NumPad8: return 0x60;
                case Key.NumPad9: return 0x61; case Key.NumPad0: return 0x62; case Key.Decimal: return 0x63;
                case Key.Divide: return 0x54; case Key.Multiply: return 0x55; case Key.Subtract: return 0x56; case Key.Add: return 0x57;
                default: return 0;
            }
        }

        /// <summary>
        /// Forwards key presses to the mirrored device while a Miracast connection has touchback
        /// enabled. In any other state it returns without touching e, so normal WPF handling
        /// continues. A sent key is marked handled so local controls do not also receive it, and
        /// any exception is swallowed.
        /// </summary>
        void Window_PreviewKeyDown_RouteToTouchback(object sender, KeyEventArgs e)
        {
            try
            {
                if (MIVM is not ScreenMirrorConnectionViewModel smvm || !smvm.IsMiracast || !smvm.IsMiracastTouchbackEnabled) return;
                var svc = Locator.Current.GetService<IScreenMirrorService>();
                if (svc == null) return;
                // The modifier value comes from the current Keyboard.Modifiers; because the checks
                // are chained with else if, at most one flag is set.
                int mods = 0;
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) mods |= 0x01; 
                else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) mods |= 0x02;
                else if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) mods |= 0x04;
                // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt
                // combinations are mapped by their actual key.
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                var hid = MapKeyToHid(key);
                // Unmapped keys are neither sent nor marked handled, so they reach the local UI as
                // usual.
                if (hid == 0) return;
                svc.SendUibcKeyboardEvent(smvm.ConnectionId, smvm.ConnectionType, hid, mods);
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Sends a release report with key code and modifiers of 0 on every key-up while touchback
        /// is on. This happens whichever key was released, even if its key-down was not sent.
        /// </summary>
        void Window_PreviewKeyUp_RouteToTouchback(object sender, KeyEventArgs e)
        {
            try
            {
                var smvm = this.MIVM as ScreenMirrorConnectionViewModel;
                if (smvm == null || !smvm.IsMiracast || !smvm.IsMiracastTouchbackEnabled)
                    return;


                var svc = Splat.Locator.Current.GetService<Fennedor.Reactiv.Services.IScreenMirrorService>();
                if (svc == null)
                    return;

                // Release (no key code, no modifiers)
                svc.SendUibcKeyboardEvent(smvm.ConnectionId, smvm.ConnectionType, 0, 0);
                e.Handled = true;
            }
            catch { }
        }

        #endregion

        

        /// <summary>
        /// Settles the item once a manipulation ends. It resets per-gesture state and clamps and
        /// re-centres zoom. Then, in order, it deletes the item if it lies in the remove bounds,
        /// animates it back to startTransform if it was pushed off an edge, applies rectangle-mode
        /// boxing, or snaps its rotation. Early returns skip the later steps and any exception is
        /// swallowed; being async void, callers cannot await the snap.
        /// </summary>
        public async void CompleteManip(double totalTranslation = 0, bool calledScribbleSheet = false, Action onCompletedCallback = null, bool skipCounterScalingOnAnimateBack = true)
        {
            try
            {
                if (this.mivm == null) return;

                this.numTouches = 0;
                this.IsZoomable = true;
                this.currentRotation = 0;
                currentDeltaScale.X = 0;
                currentDeltaScale.Y = 0;
                this.mivm.IsPinned = true;

                if (this.mivm.Zoomed)
                {
                    // Zoom is held in PART_Content's RenderTransform, which is cast to
                    // MatrixTransform here.
                    Matrix currentMatrix = ((MatrixTransform)PART_Content.RenderTransform).Matrix;
                    Matrix matrix = currentMatrix;
                    VideoItemViewModel pivm = this.mivm as VideoItemViewModel;
                    bool isPortraitVideo = false;
                    if (pivm != null)
                    {
                        isPortraitVideo = pivm.IsPortrait;
                    }

                    // Portrait videos use their own pan limits; other zoomed content uses the
                    // general zoom bounds.
                    if (isPortraitVideo)
                    {
                        CheckPortraitVideoPanBoundaries(currentMatrix, matrix);
                    }
                    else
                    {
                        CheckZoomBoundaries(currentMatrix, matrix);
                    }
                    // The zoom centre is recovered from the offset: scaling by s about c gives
                    // offset c·(1 − s), so c = −offset/(s − 1). For s = 2 and OffsetX = −100, the
                    // centre X is 100. At s = 1 the division is avoided and the centre is 0,0.
                    if (innerscale != 1)
                        this.SetZoomProps(innerscale, -matrix.OffsetX / (innerscale - 1), -matrix.OffsetY / (innerscale - 1));
                    else
                        this.SetZoomProps(innerscale, 0, 0);

                }

                mivm.IsRotate = false;
                this.mivm.IsBeingPinned = false;
                this.numSwipes = 0;
                // Swipe flags are cleared on both the control and its view model, so neither keeps
                // reporting a finished gesture.
                SwipeLeft = mivm.SwipeLeft = false;
                SwipeRight = mivm.SwipeRight = false;
                SwipeUp = mivm.SwipeUp = false;
                SwipeDown = mivm.SwipeDown = false;
                StopAutoPanning();

                // Each early return below leaves the item where it is.
                unpinTimer?.Stop();
                if (scatterView == null) return;

                if (this.RenderTransform == null) return;

                MatrixTransform xform = this.RenderTransform as MatrixTransform;
                Rect? bounds = xform?.TransformBounds(new Rect(RenderSize));
                Rect shapebounds = bounds.Value;
                Matrix sm = xform.Matrix;

                // Dropping the item in the remove bounds deletes it, unless the call comes from
                // the scribble sheet. In the Wheelhouse app, non-hyperlink media go through
                // DeleteItemAndCheckDisplayName with the final matrix.
                if (this.CheckItemInRemoveBounds(shapebounds) && calledScribbleSheet == false)
                {
                    if (AppInfo.Instance.CurrentApp == AppID.WheelhouseApp && !this.MIVM.IsHyperLinkMedia)
                    {
                        DeleteItemAndCheckDisplayName(sm);
                    }
                    else
                    {
                        this.DeleteScatterItem();
                    }
                    return;
                }
                if (WorkArea is null || this.scatterView is null)
                    return;

                bool hitEdges = false;
                bool skipEdgeCheck = false;

                // In the Mirai app, every item except a webcam that is not a capture device uses
                // the edge rule below and bypasses CheckHitContainerEdges.
                if (AppInfo.Instance.CurrentApp == AppID.MiraiApp)
                {
                    if (!(this.MIVM is WebcamConnectionViewModel webcam) || webcam.IsCaptureDevice)
                    {
                        Rect webBounds = this.BoundsRelativeTo(scatterView);

                        if (bounceOffEdge == true)
                            hitEdges = true;
                        else
                        {
                            // An item counts as off an edge once the point 66% across (or down) it
                            // is less than 10 units from the left or top edge. Example: Width 300
                            // gives 198, so Left = −190 yields 8 < 10, a hit. A pending
                            // bounceOffEdge counts as a hit without measuring.
                            double widthHalf = webBounds.Width * .66;
                            double heightHalf = webBounds.Height * .66;

                            if (webBounds.Left + widthHalf < 10 || webBounds.Top + heightHalf < 10)
                            {
                                hitEdges = true;
                            }
                            else
                            {
                                hitEdges = false;
                            }
                        }

                        if (hitEdges == true && startTransform != null)
                        {
                            // Controls are hidden first, then the item animates from its current
                            // matrix back to startTransform over 500 ms, and the callback writes
                            // its flag to IsZoomable.
                            ShowControls(false);
                            this.Animate(sm, startTransform.Matrix, enablefalse =>
                            {
                                this.IsZoomable = enablefalse;
                            }, 500, skipCounterScalingOnAnimateBack: skipCounterScalingOnAnimateBack);
                        }

                        // bounceOffEdge is consumed here, and the general edge check below is
                        // skipped even when nothing was hit.
                        bounceOffEdge = false;
                        skipEdgeCheck = true;
                    }
                }

                if (!skipEdgeCheck)
                {
                    Rect? startShapeBounds = null;
                    if (startTransform != null)
                    {
                        startShapeBounds = startTransform.TransformBounds(new Rect(this.RenderSize));
                    }

                    // On a hit, the item animates back to its start position. The throw is then
                    // passed on using the cast target that CheckHitContainerEdges has just stored
                    // in lastScreenCastContract.
                    if (this.CheckHitContainerEdges(ref shapebounds, startShapeBounds))
                    {
                        this.Animate(sm, startTransform.Matrix, enablefalse =>
                        {
                            this.IsZoomable = enablefalse;
                        }, skipCounterScalingOnAnimateBack: skipCounterScalingOnAnimateBack);
                        this.ApplyThrowToCast(this.lastScreenCastContract);
                        return;
                    }
                }

                // Rectangle boxing and rotation snapping follow only gestures whose maxtouchcount
                // reached two or more.
                if (this.maxtouchcount < 2)
                    return;

                #region No soupy goodness
                //no soupy goodness
                if (scatterView.IsRectangleEnabled == true)
                {
                    // In rectangle mode, an item outside the remove bounds is boxed to the panel.
                    // When totalTranslation is below ZOOMIN_MAX_Scale_Value, the inner zoom resets
                    // to 1 with content restored over 250 ms. Rotation snapping is not reached in
                    // this mode.
                    if (this.CheckItemInRemoveBounds(shapebounds) == false)
                    {
                        this.scatterView?.SetCollapsed();
                        this.BoxTransform(scatterView.PanelSize, sm, true);
                    }
                    if (totalTranslation < ZOOMIN_MAX_Scale_Value)
                    {
                        this.SetInnerScale(1);
                        innerscale = 1;
                        this.RestoreContent(250);
                        this.SetZoomState(false);
                        this.SetZoomProps(innerscale, RotCenter.X, RotCenter.Y);
                    }
                    return;
                }
                #endregion

                //universalmanip
                if (hitEdges == false && this.MIVM.DisableSnapRotation == false)
                {
                    // Snapping is skipped when the item bounced off an edge or its view model sets
                    // DisableSnapRotation. SetRotatedAdornerCursors runs after the snap has
                    // finished.
                    await this.SnapRotationAsync();
                }

                this.SetRotatedAdornerCursors();

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reports whether the item's final bounds have crossed a container edge. As a side effect,
        /// it stores in lastScreenCastContract which neighbouring view the throw goes to. An edge
        /// counts as crossed once the point 66% in from that side passes it, and only the left, top
        /// and right edges are checked. Without UseMultiMon the target is always CastLeft.
        /// </summary>
        private bool CheckHitContainerEdges(ref Rect shapeBounds, Rect? startShapeBounds = default)
        {

            var hits = false;

            double ratio = .66;
            double widthHalf = shapeBounds.Width * ratio;
            double heightHalf = shapeBounds.Height * ratio;

            if (AppInfo.Instance.UseMultiMon)
            {
                var xLeft = shapeBounds.X + widthHalf;
                // xRight is positive when the point 66% in from the right lies beyond the
                // container width. For example, Right = 1100 and Width 300 (198) in an 800-wide
                // view give 102, a hit.
                var xRight = (shapeBounds.Right - widthHalf) - scatterView.ActualWidth;
                var yTop = shapeBounds.Y + heightHalf;

                var hitLeft = (xLeft < 0);
                var hitRight = (xRight > 0);
                var hitTop = (yTop < 0);

                hits = hitLeft || hitRight || hitTop;

                if (hits)
                {

                    // Only views whose IsActive is true can take a throw. The top-left and
                    // top-right views are considered only when IsWallSku is set.
                    var topActive = this.sTopView?.IsActive ?? false;
                    var leftActive = this.sView?.IsActive ?? false;
                    var rightActive = this.sRightView?.IsActive ?? false;
                    var topLeftActive = AppInfo.Instance.IsWallSku ? sTopLeftView?.IsActive ?? false : false;
                    var topRightActive = AppInfo.Instance.IsWallSku ? sTopRightView?.IsActive ?? false : false;

                    // These hold the same measures taken at the gesture's start bounds, or NaN
                    // when there are none. They let a corner hit be resolved by which edge was
                    // crossed first.
                    var xLeftStart = startShapeBounds != null ? (startShapeBounds.Value.X + (startShapeBounds.Value.Width * ratio)) : double.NaN;
                    var xRightStart = startShapeBounds != null ? ((startShapeBounds.Value.Right - (startShapeBounds.Value.Width * ratio)) - scatterView.ActualWidth) : double.NaN;
                    var yTopStart = startShapeBounds != null ? (startShapeBounds.Value.Y + (startShapeBounds.Value.Height * ratio)) : double.NaN;

                    // A corner hit prefers the matching corner view, then whichever adjacent side
                    // view is active; with neither active, it falls back to CastTop.
                    if (hitTop && hitLeft)
                    {
                        if (topLeftActive)
                            lastScreenCastContract = "CastTopLeft";
                        else if (topActive || leftActive)
                        {
                            if (topActive && leftActive)
                            {
                                // Each ratio is the fraction of the way from start to end at which
                                // that edge was crossed, start/(start − end). Example: yTopStart
                                // 100 and yTop −100 give 0.5; xLeftStart 50 and xLeft −150 give
                                // 0.25, so left was crossed first and the target is CastLeft. An
                                // edge already crossed at the start scores 0, ties go to top, and
                                // with no start bounds both scores are 0, giving CastTop.
                                var hitYTopRatio = 1.0;
                                var hitXLeftRatio = 1.0;
                                if (!startShapeBounds.HasValue)
                                {
                                    hitYTopRatio = 0;
                                    hitXLeftRatio = 0;
                                }
                                else
                                {
                                    if (yTopStart <= 0)
                                        hitYTopRatio = 0;
                                    else if (yTop < 0 && (yTopStart != yTop))
                                        hitYTopRatio = yTopStart / (yTopStart - yTop);

                                    if (xLeftStart <= 0)
                                        hitXLeftRatio = 0;
                                    else if (xLeft < 0 && (xLeftStart != xLeft))
                                        hitXLeftRatio = xLeftStart / (xLeftStart - xLeft);
                                }

                                lastScreenCastContract = (hitYTopRatio <= hitXLeftRatio) ? "CastTop" : "CastLeft";
                            }
                            else if (leftActive)
                                lastScreenCastContract = "CastLeft";
                            else
                                lastScreenCastContract = "CastTop";
                        }
                        else
                            lastScreenCastContract = "CastTop";
                    }
                    else if (hitTop && hitRight)
                    {
                        if (topRightActive)
                            lastScreenCastContract = "CastTopRight";
                        else if (topActive || rightActive)
                        {
                            if (topActive && rightActive)
                            {
                                var hitYTopRatio = 1.0;
                                var hitXRightRatio = 1.0;
                                if (!startShapeBounds.HasValue)
                                {
                                    hitYTopRatio = 0;
                                    hitXRightRatio = 0;
                                }
                                else
                                {
                                    if (yTopStart <= 0)
                                        hitYTopRatio = 0;
                                    else if (yTop < 0 && (yTopStart != yTop))
                                        hitYTopRatio = yTopStart / (yTopStart - yTop);

                                    // For the right edge the sign is reversed, since xRight grows
                                    // past 0 when crossed, so the fraction is −start/(end −
                                    // start). For example, xRightStart −30 and xRight 90 give
                                    // 0.25.
                                    if (xRightStart >= 0)
                                        hitXRightRatio = 0;
                                    else if (xRight > 0 && (xRightStart != xRight))
                                        hitXRightRatio = (-xRightStart) / (xRight - xRightStart);
                                }

                                lastScreenCastContract = (hitYTopRatio <= hitXRightRatio) ? "CastTop" : "CastRight";
                            }
                            else if (rightActive)
                                lastScreenCastContract = "CastRight";
                            else
                                lastScreenCastContract = "CastTop";
                        }
                        else
                            lastScreenCastContract = "CastTop";
                    }
                    else if (hitTop)
                        lastScreenCastContract = "CastTop";
                    else if (hitLeft)
                        lastScreenCastContract = "CastLeft";
                    else
                        lastScreenCastContract = "CastRight";
                }
            }
            else
            {
                // Without UseMultiMon, the target is always recorded as CastLeft. The hit test
                // covers the same three edges without consulting any side views.
                lastScreenCastContract = "CastLeft";

                hits = ((shapeBounds.X + widthHalf) < 0) || ((shapeBounds.Y + heightHalf) < 0) ||
                                   ((shapeBounds.Right - widthHalf) > scatterView.ActualWidth);

            }

            return hits;
        }

        #endregion
    }
}
