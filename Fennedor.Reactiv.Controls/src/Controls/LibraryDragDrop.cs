/*
 * Turns presses on library list controls into a drag preview that follows the pointer and, on
 * release, adds the dragged media item to a ScatterView. Setting the IsDragSource attached
 * property hooks press and leave handlers on the source element, plus release and touch-move
 * handlers on the main window. All of these go to one lazily created instance whose fields hold
 * the state of the current press. A mouse press records its item and data context, and leaving the
 * source upward shows the preview; a touch press is kept as a per-finger candidate that the
 * window's touch-move handler promotes the same way once the finger leaves the source. While
 * dragging, handlers on the drag-drop container move the preview, and the container's release
 * handler performs the drop before FinalizePreviewControlMouseUp returns everything to idle; a
 * release on the pressed item itself instead cancels and brings that item's canvas copy to the
 * front.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Splat;
using System.Windows.Input;
using Fennedor.Core;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services.WindowsServices;
using Fennedor.Input;
using Fennedor.Input.Utility;

namespace Fennedor.Reactiv.Controls
{
    public class LibraryDragDrop : IEnableLogger
    {
        #region Fields
        /// <summary>
        /// Shared gate checked before a drag preview is shown: while true, neither the mouse-leave
        /// path nor the touch-move path starts a drag. A mouse press that passes the touch guards,
        /// and each touch-down that becomes a new candidate, resets it to false, so a true value
        /// only blocks the press already in progress.
        /// </summary>
        public static bool LibraryLockDelta = false;
        /// <summary>
        /// Backs the private Instance property, so every handler hooked by IsDragSourceChanged
        /// belongs to this one object. All drag sources therefore share the fields below, which
        /// describe one press or drag at a time apart from the per-finger touch dictionaries.
        /// </summary>
        private static readonly Lazy<LibraryDragDrop> instance = new Lazy<LibraryDragDrop>(() => new LibraryDragDrop());
        /// <summary>
        /// Element that received the press, i.e. the press handler's sender; the preview control is
        /// read from its DragDropPreviewControl attached property when the drag starts. When it is
        /// an ItemsControl, the press handlers use it to find the pressed item's container.
        /// </summary>
        public DependencyObject DRAG_OBJECT { get; private set; }//Sender - ListView/ListBox
        private static LibraryDragDrop Instance
        {
            get
            {
                return instance.Value;
            }
        }
        /// <summary>
        /// Static and overwritten by each IsDragSource change, so with several sources it holds the
        /// last one set. The touch path tests its bounds to decide when a finger has left the
        /// source, and RemoveEventHandlers unhooks this element.
        /// </summary>
        public static UIElement DRAG_SOURCE { get; private set; }
        /// <summary>
        /// Length in device-independent pixels computed by the constructor from a centimetre
        /// setting; it is static but assigned by the instance constructor, so it gets its value on
        /// the first read of Instance.
        /// </summary>
        public static double DRAG_DIST_THRESHOLD { get; private set; }

        /// <summary>
        /// Item container under the press, found with ContainerFromElement;
        /// initialThumbMousePosition is measured against it. It is null when the sender is not an
        /// ItemsControl or the press hit no container, and the leave test then falls back to
        /// DRAG_SOURCE.
        /// </summary>
        public FrameworkElement CurrentDragItem { get; private set; }

        /// <summary>
        /// Window containing the pressed element, found by FindAncestor on each press. It is the
        /// coordinate space of initialMousePosition and of the move handlers, and the root searched
        /// by name for ShellLayoutRoot and the ScatterViews.
        /// </summary>
        private Window topWindow;
        /// <summary>
        /// Canvas hosting the preview for the current press: the source's DragDropContainer when
        /// that is a Canvas, otherwise createdDragDropContainer. Its move and release handlers are
        /// hooked when the preview appears and removed by FinalizePreviewControlMouseUp, which also
        /// nulls this field.
        /// </summary>
        private Canvas dragDropContainer;
        /// <summary>
        /// Canvas built by GetOrCreateDragDropContainer inside ShellLayoutRoot and kept, so
        /// repeated presses reuse it instead of adding a new canvas each time.
        /// </summary>
        private Canvas createdDragDropContainer;
        /// <summary>
        /// Element that receives the drop; the release handlers use it only when it is a
        /// ScatterView.
        /// </summary>
        private UIElement dropTarget;
        /// <summary>
        /// Assigned when a drag is about to start and cleared by FinalizePreviewControlMouseUp;
        /// together with mouseCaptured it marks a drag in progress.
        /// </summary>
        private DragDropPreviewBase dragDropPreviewControl;
        /// <summary>
        /// Object bound to the preview, dropped as the new item, and compared with the released
        /// element's DataContext to detect a tap. It comes from the source's attached property or,
        /// when that is null, from the pressed item's MediaItemViewModel if it has a thumbnail.
        /// </summary>
        private object dragDropPreviewControlDataContext;
        /// <summary>
        /// Press point in topWindow coordinates; the preview is first centred on it.
        /// </summary>
        private Point initialMousePosition;
        /// <summary>
        /// Press point relative to CurrentDragItem, the start of the direction test done with
        /// GET_ANGLE.
        /// </summary>
        private Point initialThumbMousePosition;
        /// <summary>
        /// Real touch devices currently down on a drag source, keyed by device Id. Used to ignore
        /// mouse presses while a finger is down and to hand an ongoing drag to another finger when
        /// the dragging one lifts.
        /// </summary>
        private readonly Dictionary<int, TouchDevice> activeTouchDevices = new Dictionary<int, TouchDevice>();
        /// <summary>
        /// One pending candidate per finger, filled at touch-down and promoted to a drag by
        /// DragSource_PreviewTouchMove; cleared when a drag starts so other fingers cannot start a
        /// second one.
        /// </summary>
        private readonly Dictionary<int, TouchDragCandidate> touchDragCandidates = new Dictionary<int, TouchDragCandidate>();
        private TouchDevice activeDragTouchDevice;
        /// <summary>
        /// Id of the finger that owns the drag, or -1 when no touch drag is active; move and
        /// release events from any other finger are checked against it and ignored.
        /// </summary>
        private int activeDragTouchId = -1;
        /// <summary>
        /// True while a drag preview is active, for mouse and touch alike: the mouse path stores
        /// the result of CaptureMouse, the touch path sets it directly. IsDragging reports it.
        /// </summary>
        private bool mouseCaptured;
        /// <summary>
        /// Set by a press and cleared on release, when the leave test rejects the direction, or
        /// when the preview appears; a mouse leave starts a drag only while it is true.
        /// </summary>
        public bool isItemHeld;
        /// <summary>
        /// Scratch flag for HandleDragSourcePointerUp: set when the tapped item is found in the
        /// main ScatterView, so the webcam ScatterView is searched only when it was not.
        /// </summary>
        private bool isDefaultScatterView;
        #endregion

        #region Ctor
        /// <summary>
        /// Initializes a new instance of the <see cref="LibraryDragDrop"/> class.
        /// </summary>
        public LibraryDragDrop()
        {
            // PlayerSettings comes from the Splat service locator; the constructor runs on the
            // first access to Instance, so the service must be registered by then.
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            // LengthConverter parses a value with a unit suffix into device-independent pixels at
            // 96 per inch. A setting of 2 gives "2cm", which becomes 2 × 96 / 2.54 ≈ 75.6.
            DRAG_DIST_THRESHOLD = (double)new LengthConverter().ConvertFrom(null, 
                CultureInfo.GetCultureInfo("en"),
                String.Format("{0}cm", playerSettings.LibraryDragOut_HorizontalDistThreshold_Centimeters));
        }
        #endregion

        #region IsDragSource
        /// <summary>
        /// Attached bool, default false; any change of its value on a UIElement runs
        /// IsDragSourceChanged, which hooks the press handlers.
        /// </summary>
        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(LibraryDragDrop), new PropertyMetadata(false, IsDragSourceChanged));
        public static bool GetIsDragSource(DependencyObject element)
        {
            return (bool)element.GetValue(IsDragSourceProperty);
        }

        public static void SetIsDragSource(DependencyObject element, bool value)
        {
            element.SetValue(IsDragSourceProperty, value);
        }

        private static void IsDragSourceChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            UIElement uiElement = element as UIElement;

            if (uiElement == null)
            {
                return;
            }

            // Press and leave are hooked on the element itself, but release and touch-move go on
            // the main window so they still arrive once the pointer is outside the source.
            DRAG_SOURCE = uiElement;
            uiElement.MouseLeave += Instance.DragSource_OnMouseLeave;
            uiElement.PreviewMouseLeftButtonDown += Instance.DragSource_PreviewMouseLeftButtonDown;
            uiElement.PreviewTouchDown += Instance.DragSource_PreviewTouchDown;

            // Application.Current.MainWindow must already be set when the property changes.
            Application.Current.MainWindow.PreviewMouseLeftButtonUp += Instance.DragSource_PreviewMouseLeftButtonUp;
            Application.Current.MainWindow.PreviewTouchMove += Instance.DragSource_PreviewTouchMove;
            Application.Current.MainWindow.PreviewTouchUp += Instance.DragSource_PreviewTouchUp;
        }

        /// <summary>
        /// Unhooks the handlers attached by IsDragSourceChanged from DRAG_SOURCE and from the main
        /// window, skipping whichever of the two is null.
        /// </summary>
        public static void RemoveEventHandlers()
        {
            if (DRAG_SOURCE != null)
            {
                DRAG_SOURCE.PreviewMouseLeftButtonDown -= Instance.DragSource_PreviewMouseLeftButtonDown;
                DRAG_SOURCE.MouseLeave -= Instance.DragSource_OnMouseLeave;
                DRAG_SOURCE.PreviewTouchDown -= Instance.DragSource_PreviewTouchDown;
            }

            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.PreviewMouseLeftButtonUp -= Instance.DragSource_PreviewMouseLeftButtonUp;
                Application.Current.MainWindow.PreviewTouchMove -= Instance.DragSource_PreviewTouchMove;
                Application.Current.MainWindow.PreviewTouchUp -= Instance.DragSource_PreviewTouchUp;
            }
        }
        #endregion IsDragSource

        #region public void CancelDragDrop()

        /// <summary>
        /// Returns whether a drag/drop operation is in progress.
        /// </summary>
        public static bool IsDragging()
        {
            // mouseCaptured is also set for touch drags, so this is true for either input while a
            // preview is active.
            return Instance.mouseCaptured;
        }

        /// <summary>
        /// Checks if the mediaitemviewmodel instance has been docked
        /// </summary>
        /// <returns></returns>
        bool IsDocked(Object sender, Object dataContext)
        {
            // Returns false only for a MediaItemViewModel whose IsDocked is false; a null context,
            // any other type and docked items all give true. sender is not read.
            MediaItemViewModel vm = dataContext as MediaItemViewModel;
            if (vm != null)
            {
                if (vm.IsDocked == false)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Direction from fromPoint to toPoint in degrees, measured clockwise on screen from 3
        /// o'clock: straight down gives 90, left 180, straight up 270 and right 360. The result
        /// lies in (0, 360], since an Atan2 result of 0 goes to the else branch and becomes 2π.
        /// </summary>
        public static double GET_ANGLE(Point fromPoint, Point toPoint)
        {
            double dx = toPoint.X - fromPoint.X;
            // Screen Y grows downward, so negating it gives Atan2 a Y-up frame: moving up 10 px
            // yields dy = +10 and π/2, which the else branch turns into 3π/2, i.e. 270°.
            double dy = -(toPoint.Y - fromPoint.Y);
            double inRads = Math.Atan2(dy, dx);

            // We need to map to coord system when 0 degree is at 3 O'clock, 270 at 12 O'clock
            if (inRads < 0)
            {
                //adj by -360 degree to get proper rotation direction down and to the randian left
                inRads = Math.Abs(inRads);
            }
            else
            {
                //adj by 360 degree to get proper rotation direction down but to the left
                inRads = 2 * Math.PI - inRads;
            }
            //convert to angle and return val
            return inRads * (180 / Math.PI);
        }

        /// <summary>
        /// Captures the item being pressed
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        void DragSource_OnMouseLeave(Object sender, MouseEventArgs e)
        {
            // Mouse events promoted from touch are skipped; touch drags are started by
            // DragSource_PreviewTouchMove instead.
            if (e.StylusDevice != null && InputHelpers.IsTouch(e.StylusDevice))
            {
                return;
            }

            // Leaving starts a drag only while the press is still held; after a release or a
            // rejected direction this handler does nothing.
            if (isItemHeld)
            {
                Point thumbPixelPos;
                if (CurrentDragItem != null)
                {
                    thumbPixelPos = e.GetPosition(CurrentDragItem);
                    // Subtracting 270 makes straight up 0, so the ±70 window accepts exits within
                    // 70° of vertical upward. Example: press at (20,40) in the item, pointer at
                    // (30,30): dx 10, dy 10, Atan2 45°, mapped to 315°, minus 270 gives 45,
                    // accepted; a pure rightward exit gives 90 and is rejected.
                    double angle = GET_ANGLE(initialThumbMousePosition, thumbPixelPos) - 270;
                    int angleThresh = 70;
                    // Y above 50 means the pointer is more than 50 units below the item's top;
                    // that or a sideways or downward direction ends the hold, so this press can no
                    // longer start a drag.
                    if (thumbPixelPos.Y > 50 || ((angle < -angleThresh || angle > angleThresh)))
                    {
                        isItemHeld = false;
                        CurrentDragItem = null;
                        return;
                    }
                }
                else
                {
                    // Without an item container only the vertical test is applied, measured
                    // against DRAG_SOURCE.
                    thumbPixelPos = e.GetPosition(DRAG_SOURCE);
                    if (thumbPixelPos.Y > 50)//50 tolerance for top
                    {
                        isItemHeld = false;
                        CurrentDragItem = null;
                        return;
                    }

                }
                // An active drag, missing preview data or LibraryLockDelta stops here with
                // isItemHeld still true, so a later leave can try again, now using the DRAG_SOURCE
                // test since CurrentDragItem is cleared.
                if (mouseCaptured || dragDropPreviewControlDataContext == null || LibraryLockDelta)//^ Not Dragging or no Context Data!
                {
                    CurrentDragItem = null;
                    return;
                }
                // The preview comes from DRAG_OBJECT's attached property, so the same control is
                // reused across drags while that value is unchanged; its data context is set
                // before it is added.
                dragDropPreviewControl = LibraryDragDrop.GetDragDropPreviewControl(DRAG_OBJECT);
                dragDropPreviewControl.DataContext = dragDropPreviewControlDataContext;
                dragDropPreviewControl.Opacity = 0.7;//Simulate Transparent Drag-Drop Preview
                // A preview that still has a parent is not added again; WPF throws when adding an
                // element that already has a parent.
                if (VisualTreeHelper.GetParent(dragDropPreviewControl) != null)
                {
                    CurrentDragItem = null;
                    return;// dragDropPreviewControl has already been added to the container.
                }
                if (dragDropContainer == null)
                {
                    CurrentDragItem = null;
                    return;
                }
                dragDropContainer.Children.Add(dragDropPreviewControl);

                // Capturing the mouse on the preview routes later move and release events through
                // the container's preview handlers wherever the pointer goes.
                mouseCaptured = dragDropPreviewControl.CaptureMouse();
                Mouse.OverrideCursor = AppInfo.Instance.HandCursor;
                //Resize to the Canvas
                double previewControlHalfWidth = dragDropPreviewControl.ActualWidth / 2;
                double previewControlHalfHeight = dragDropPreviewControl.ActualHeight / 2;
                // Centres the preview on the press point; for example, a 120×80 preview pressed at
                // (400,300) gets Left 340 and Top 260.
                Canvas.SetLeft(dragDropPreviewControl, initialMousePosition.X - previewControlHalfWidth);
                Canvas.SetTop(dragDropPreviewControl, initialMousePosition.Y - previewControlHalfHeight);
                // From here on move and release are handled on the container;
                // FinalizePreviewControlMouseUp removes these handlers.
                dragDropContainer.PreviewMouseMove += DragDropContainer_PreviewMouseMove;
                dragDropContainer.PreviewMouseUp += DragDropContainer_PreviewMouseUp;
                // The hold is consumed once the preview is shown, so the next leave does not start
                // another drag.
                isItemHeld = false;
                CurrentDragItem = null;
            }
        }

        void DragSource_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            // A MouseTouchDevice with IsMouse set stands for the mouse; its moves are left to the
            // mouse handlers.
            if ((e.TouchDevice as MouseTouchDevice)?.IsMouse == true)
            {
                return;
            }

            // During a touch drag this window handler also moves the preview for the owning
            // finger, alongside DragDropContainer_PreviewTouchMove.
            if (dragDropPreviewControl != null && mouseCaptured)
            {
                // Only the finger that owns the drag moves the preview; other fingers, and the
                // no-drag value -1, stop here.
                if (activeDragTouchId == -1 || activeDragTouchId != e.TouchDevice.Id)
                {
                    return;
                }

                if (!activeTouchDevices.ContainsKey(e.TouchDevice.Id))
                {
                    return;
                }

                // If the device reference was lost while the id is still set, the current device
                // is captured to the preview again.
                if (activeDragTouchDevice == null)
                {
                    activeDragTouchDevice = e.TouchDevice;
                    activeDragTouchDevice.Capture(dragDropPreviewControl);
                }

                if (topWindow == null)
                {
                    return;
                }

                Point touchPoint = e.GetTouchPoint(topWindow).Position;
                Mouse.OverrideCursor = AppInfo.Instance.HandCursor;

                double touchHalfWidth = dragDropPreviewControl.ActualWidth / 2;
                double touchHalfHeight = dragDropPreviewControl.ActualHeight / 2;
                // The touch point is converted from window coordinates into the preview's parent
                // canvas before centring, so a container offset inside the window still places the
                // preview under the finger.
                Point dragDropPreviewTranslatedPoint = topWindow.TranslatePoint(touchPoint, dragDropPreviewControl.Parent as UIElement);
                Point newDragDropPreviewPosition = new Point(dragDropPreviewTranslatedPoint.X - touchHalfWidth,
                                                             dragDropPreviewTranslatedPoint.Y - touchHalfHeight);

                Canvas.SetLeft(dragDropPreviewControl, newDragDropPreviewPosition.X);
                Canvas.SetTop(dragDropPreviewControl, newDragDropPreviewPosition.Y);
                return;
            }

            // No candidate means this finger did not press a drag source, lifted earlier, or lost
            // its candidate when a drag started.
            if (!touchDragCandidates.TryGetValue(e.TouchDevice.Id, out TouchDragCandidate candidate))
            {
                return;
            }

            // Only start the drag once the touch has left the drag source.
            if (!(DRAG_SOURCE is FrameworkElement dragSourceElement))
            {
                return;
            }

            // A point inside the 0..ActualWidth by 0..ActualHeight box is still on the source: for
            // an 800×120 source, (300,60) returns here, while (300,-4) is outside and goes on to
            // the direction test.
            Point sourceTouchPoint = e.GetTouchPoint(dragSourceElement).Position;
            if (sourceTouchPoint.X >= 0 &&
                sourceTouchPoint.X <= dragSourceElement.ActualWidth &&
                sourceTouchPoint.Y >= 0 &&
                sourceTouchPoint.Y <= dragSourceElement.ActualHeight)
            {
                return;
            }

            Point thumbPixelPos;
            // Same direction test as the mouse path, measured from the candidate's start position;
            // unlike the mouse path a rejection keeps the candidate, so later moves of the same
            // finger are tested again.
            if (candidate.DragItem != null)
            {
                thumbPixelPos = e.GetTouchPoint(candidate.DragItem).Position;
                double angle = GET_ANGLE(candidate.StartThumbPosition, thumbPixelPos) - 270;
                int angleThresh = 70;
                if (thumbPixelPos.Y > 50 || ((angle < -angleThresh || angle > angleThresh)))
                {
                    return;
                }
            }
            else
            {
                IInputElement thumbPixelSource = DRAG_SOURCE;
                if (thumbPixelSource == null)
                {
                    return;
                }

                thumbPixelPos = e.GetTouchPoint(thumbPixelSource).Position;
                if (thumbPixelPos.Y > 50)
                {
                    return;
                }
            }

            // These conditions also leave the candidate in place, so the finger can still start a
            // drag on a later move once they change.
            if (LibraryLockDelta ||
                candidate.PreviewDataContext == null ||
                candidate.DragObject == null ||
                topWindow == null)
            {
                return;
            }

            // The candidate's values are copied into the shared fields that the mouse path fills
            // at press time, so the drop and teardown code serves both inputs.
            dragDropPreviewControlDataContext = candidate.PreviewDataContext;
            DRAG_OBJECT = candidate.DragObject;
            CurrentDragItem = candidate.DragItem;
            initialMousePosition = candidate.StartWindowPosition;
            initialThumbMousePosition = candidate.StartThumbPosition;

            // The touch path picks the target by name only and does not read the DropTarget
            // attached property: the webcam ScatterView for a WebcamThumbnailViewModel that is not
            // a capture device, otherwise the Scribble or default ScatterView depending on the
            // current app.
            if (dragDropPreviewControlDataContext is WebcamThumbnailViewModel camera && !camera.IsCaptureDevice)
            {
                dropTarget = VisualUtility.FindChild(topWindow, ScatterView.WebCamScatterViewName) as ScatterView;
            }
            else
            {
                if (AppInfo.Instance.CurrentApp == AppID.SCRIBBLE)
                {
                    dropTarget = VisualUtility.FindChild(topWindow, "Scribble_ScatterView") as ScatterView;
                }
                else
                {
                    dropTarget = VisualUtility.FindChild(topWindow, "PART_ScatterView") as ScatterView;
                }
            }

            dragDropPreviewControl = LibraryDragDrop.GetDragDropPreviewControl(DRAG_OBJECT);
            dragDropPreviewControl.DataContext = dragDropPreviewControlDataContext;
            dragDropPreviewControl.Opacity = 0.7;

            // Same guards as the mouse path: a preview that already has a parent, or a missing
            // container, ends this attempt.
            if (VisualTreeHelper.GetParent(dragDropPreviewControl) != null)
            {
                CurrentDragItem = null;
                return;
            }

            if (dragDropContainer == null)
            {
                CurrentDragItem = null;
                return;
            }

            dragDropContainer.Children.Add(dragDropPreviewControl);

            // The finger that left the source becomes the drag owner, and capturing its touch to
            // the preview delivers its moves and release through the container.
            activeDragTouchId = e.TouchDevice.Id;
            activeDragTouchDevice = e.TouchDevice;
            activeDragTouchDevice.Capture(dragDropPreviewControl);
            // Set directly rather than from a capture result, so IsDragging and the other handlers
            // treat the touch drag like a mouse drag.
            mouseCaptured = true;

            Mouse.OverrideCursor = AppInfo.Instance.HandCursor;
            double previewControlHalfWidth = dragDropPreviewControl.ActualWidth / 2;
            double previewControlHalfHeight = dragDropPreviewControl.ActualHeight / 2;
            Canvas.SetLeft(dragDropPreviewControl, initialMousePosition.X - previewControlHalfWidth);
            Canvas.SetTop(dragDropPreviewControl, initialMousePosition.Y - previewControlHalfHeight);
            dragDropContainer.PreviewTouchMove += DragDropContainer_PreviewTouchMove;
            dragDropContainer.PreviewTouchUp += DragDropContainer_PreviewTouchUp;

            // Clearing every candidate stops other fingers from starting a second drag; their
            // devices stay in activeTouchDevices for a later hand-off.
            touchDragCandidates.Clear();
            isItemHeld = false;
            CurrentDragItem = null;
        }

        /// <summary>
        /// Handles mouse left button presses
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
        void DragSource_PreviewMouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null && InputHelpers.IsTouch(e.StylusDevice))
            {
                return;
            }

            // A mouse press while any finger is down is ignored, so the two inputs do not
            // overwrite each other's press state.
            if (activeTouchDevices.Count > 0)
            {
                return;
            }

            // A press that passes the guards re-arms the hold and clears LibraryLockDelta first;
            // an early return below leaves isItemHeld true.
            isItemHeld = true;
            LibraryLockDelta = false;
            // Any exception in this block is caught and discarded, so fields assigned before it
            // keep their new values while later ones keep those of the previous press.
            try
            {
                Visual originalVisual = e.OriginalSource as Visual;
                topWindow = (Window)FindAncestor(typeof(Window), originalVisual);
                if (topWindow == null)
                {
                    return;
                }

                // Window coordinates of the press; DragSource_OnMouseLeave first centres the
                // preview here.
                initialMousePosition = e.GetPosition(topWindow);
                dragDropPreviewControlDataContext = LibraryDragDrop.GetDragDropPreviewControlDataContext(sender as DependencyObject);
                DRAG_OBJECT = sender as DependencyObject;

                ItemsControl cn = DRAG_OBJECT as ItemsControl;
                if (cn != null)
                {
                    // ContainerFromElement maps the clicked visual to its item container, and the
                    // position relative to that container is the origin of the direction test.
                    this.CurrentDragItem = cn.ContainerFromElement(originalVisual as DependencyObject) as FrameworkElement;
                    this.initialThumbMousePosition = e.GetPosition(CurrentDragItem);
                }

                bool isCamera = false;
                // Without an explicit preview data context, the pressed item's MediaItemViewModel
                // is used if it has a thumbnail; otherwise the context stays null and no drag can
                // start.
                if (dragDropPreviewControlDataContext == null)
                {
                    MediaItemViewModel mivm = ((sender as ItemsControl).ContainerFromElement(originalVisual as DependencyObject) as FrameworkElement)?.DataContext as MediaItemViewModel;

                    if (mivm != null && mivm.HasThumbnail)
                    {
                        dragDropPreviewControlDataContext = mivm;
                        // isCamera marks a webcam item that is not a capture device; it matters
                        // only when no DropTarget is attached, sending the drop to the webcam
                        // ScatterView.
                        if(mivm is WebcamThumbnailViewModel camera)
                        {
                            if (!camera.IsCaptureDevice)
                            {
                                isCamera = true;
                            }
                        }
                    }
                }

                // If no container is attached and ShellLayoutRoot is missing, the container stays
                // null and no drag can start.
                dragDropContainer = GetOrCreateDragDropContainer(sender as DependencyObject);

                // An attached DropTarget on the source takes precedence; the name lookup runs only
                // when it is unset.
                dropTarget = LibraryDragDrop.GetDropTarget(sender as DependencyObject);
                if (dropTarget == null)
                {
                    if(isCamera)
                    {
                        dropTarget = VisualUtility.FindChild(topWindow, ScatterView.WebCamScatterViewName) as ScatterView;
                    }
                    else
                    {
                        if (AppInfo.Instance.CurrentApp == AppID.SCRIBBLE)
                        {
                            dropTarget = VisualUtility.FindChild(topWindow, "Scribble_ScatterView") as ScatterView;
                        }
                        else
                        {
                            dropTarget = VisualUtility.FindChild(topWindow, "PART_ScatterView") as ScatterView;
                        }
                    }
                    
                }
            }
            catch (Exception) { }
        }

        void DragSource_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if ((e.TouchDevice as MouseTouchDevice)?.IsMouse == true)
            {
                return;
            }

            // Each real touch on the source is recorded, even during a drag, so another finger can
            // take the drag over at touch-up.
            if (!activeTouchDevices.ContainsKey(e.TouchDevice.Id))
            {
                activeTouchDevices[e.TouchDevice.Id] = e.TouchDevice;
            }

            // Extra fingers during a drag are tracked but never become candidates.
            if (dragDropPreviewControl != null && mouseCaptured)
            {
                return;
            }

            // A repeated touch-down with the same Id keeps the existing candidate.
            if (touchDragCandidates.ContainsKey(e.TouchDevice.Id))
            {
                return;
            }

            isItemHeld = true;
            LibraryLockDelta = false;
            // Touch positions go into a per-finger candidate rather than the shared fields, so
            // several fingers can be down without overwriting each other.
            var touchDragCandidate = new TouchDragCandidate();
            try
            {
                Visual originalVisual = e.OriginalSource as Visual;
                topWindow = (Window)FindAncestor(typeof(Window), originalVisual);
                if (topWindow == null)
                {
                    return;
                }

                touchDragCandidate.StartWindowPosition = e.GetTouchPoint(topWindow).Position;
                touchDragCandidate.DragObject = sender as DependencyObject;

                // The thumb position is taken relative to the pressed item container, to the items
                // control when the press hit none, or to DRAG_SOURCE for another sender; it stays
                // (0,0) when DRAG_SOURCE is null.
                if (touchDragCandidate.DragObject is ItemsControl itemsControl)
                {
                    touchDragCandidate.DragItem = itemsControl.ContainerFromElement(originalVisual as DependencyObject) as FrameworkElement;
                    if (touchDragCandidate.DragItem != null)
                    {
                        touchDragCandidate.StartThumbPosition = e.GetTouchPoint(touchDragCandidate.DragItem).Position;
                    }
                    else
                    {
                        touchDragCandidate.StartThumbPosition = e.GetTouchPoint(itemsControl).Position;
                    }
                }
                else
                {
                    IInputElement dragSource = DRAG_SOURCE;
                    if (dragSource != null)
                    {
                        touchDragCandidate.StartThumbPosition = e.GetTouchPoint(dragSource).Position;
                    }
                }

                // Same data-context fallback as the mouse press, without the camera flag; the
                // camera case is decided again when the drag starts.
                touchDragCandidate.PreviewDataContext = LibraryDragDrop.GetDragDropPreviewControlDataContext(sender as DependencyObject);
                if (touchDragCandidate.PreviewDataContext == null)
                {
                    MediaItemViewModel mivm = ((sender as ItemsControl).ContainerFromElement(originalVisual as DependencyObject) as FrameworkElement)?.DataContext as MediaItemViewModel;
                    if (mivm != null && mivm.HasThumbnail)
                    {
                        touchDragCandidate.PreviewDataContext = mivm;
                    }
                }

                // The container is resolved into the shared field at touch-down, so a later press
                // from another source replaces it.
                dragDropContainer = GetOrCreateDragDropContainer(sender as DependencyObject);

                // A candidate is stored only with a drag object; a failed window lookup or an
                // exception leaves none, so this finger cannot start a drag.
                if (touchDragCandidate.DragObject != null)
                {
                    touchDragCandidates[e.TouchDevice.Id] = touchDragCandidate;
                    isItemHeld = true;
                }
            }
            catch (Exception) { }
        }

        void DragSource_PreviewMouseLeftButtonUp(Object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null && InputHelpers.IsTouch(e.StylusDevice))
            {
                return;
            }

            // Runs for left-button releases anywhere in the main window, dragging or not; the
            // element under the mouse decides whether the release counts as a tap on the pressed
            // item.
            HandleDragSourcePointerUp(e.MouseDevice.DirectlyOver as FrameworkElement);
        }

        void DragSource_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if ((e.TouchDevice as MouseTouchDevice)?.IsMouse == true)
            {
                return;
            }

            // The finger is forgotten first, and isItemHeld stays true only while other fingers
            // still hold candidates.
            activeTouchDevices.Remove(e.TouchDevice.Id);
            touchDragCandidates.Remove(e.TouchDevice.Id);
            isItemHeld = touchDragCandidates.Count > 0;

            // With a preview present the drop is left to DragDropContainer_PreviewTouchUp. Preview
            // events tunnel from the window down, so when the container is inside this window this
            // handler runs first and can hand the drag over before the container handler checks
            // activeDragTouchId.
            if (dragDropPreviewControl != null)
            {
                if (activeDragTouchId == e.TouchDevice.Id && activeTouchDevices.Count > 0)
                {
                    // The replacement is the first entry the dictionary enumerates, and its touch
                    // is captured so it keeps moving the preview; the lifted finger then no longer
                    // matches activeDragTouchId in the container handler, so the drag continues
                    // instead of dropping.
                    KeyValuePair<int, TouchDevice> replacement = activeTouchDevices.First();
                    activeDragTouchId = replacement.Key;
                    activeDragTouchDevice = replacement.Value;
                    activeDragTouchDevice.Capture(dragDropPreviewControl);
                }

                return;
            }

            // The tap logic runs only when the last finger lifts.
            if (activeTouchDevices.Count > 0)
            {
                return;
            }

            activeDragTouchId = -1;
            activeDragTouchDevice = null;
            HandleDragSourcePointerUp(e.TouchDevice.DirectlyOver as FrameworkElement);
        }

        /// <summary>
        /// The drag-drop container attached to source or, with none attached, a Canvas created
        /// once inside ShellLayoutRoot to host the preview and reused by later presses. Null when
        /// neither exists.
        /// </summary>
        private Canvas GetOrCreateDragDropContainer(DependencyObject source)
        {
            // Cast with as: an attached Panel that is not a Canvas gives null and falls through to
            // the created canvas.
            var container = LibraryDragDrop.GetDragDropContainer(source) as Canvas;
            if (container != null)
            {
                return container;
            }

            //Create the Drag-Drop Container programmatically:
            Grid shellLayoutRoot = VisualUtility.FindChild(topWindow, "ShellLayoutRoot") as Grid;
            if (shellLayoutRoot == null)
            {
                return null;
            }

            // A new canvas is built when none exists yet or the saved one is not a child of this
            // ShellLayoutRoot; topWindow must be set before this is called, since the lookup
            // searches it.
            if (createdDragDropContainer == null || createdDragDropContainer.Parent != shellLayoutRoot)
            {
                createdDragDropContainer = new Canvas();
                shellLayoutRoot.Children.Add(createdDragDropContainer);
            }
            return createdDragDropContainer;
        }

        /// <summary>
        /// Release path shared by the mouse and the last lifted finger: clears the hold and the
        /// view model's IsBeingHeld, and treats a release over an element other than a DragPreview
        /// whose DataContext is the pressed item's as a tap that cancels the drag and raises that
        /// item on the canvas.
        /// </summary>
        void HandleDragSourcePointerUp(FrameworkElement pointerOverElement)
        {
            CurrentDragItem = null;
            isItemHeld = false;

            MediaItemViewModel pointerMIVM = dragDropPreviewControlDataContext as MediaItemViewModel;
            if (pointerMIVM != null)
            {
                pointerMIVM.IsBeingHeld = false;
            }

            if (pointerOverElement != null && !(pointerOverElement is DragPreview) && pointerOverElement.DataContext == dragDropPreviewControlDataContext)
            {
                // CancelDragDrop clears dragDropPreviewControlDataContext, which is why the code
                // below reads the view model from pointerOverElement.
                CancelDragDrop();
                MediaItemViewModel mivm = pointerOverElement.DataContext as MediaItemViewModel;
                if (mivm != null)
                {
                    // Only items already placed on the canvas are raised; otherwise the tap just
                    // cancels.
                    if (mivm.InstanceActiveOnCanvas)
                    {
                        ScatterView currentScatterVieove = null;

                        if (AppInfo.Instance.CurrentApp == AppID.SCRIBBLE)
                        {
                            currentScatterVieove = VisualUtility.FindChild(topWindow, "Scribble_ScatterView") as ScatterView;
                        }
                        else
                        {
                            currentScatterVieove = VisualUtility.FindChild(topWindow, "PART_ScatterView") as ScatterView;
                        }

                        if (currentScatterVieove != null)
                        {
                            // Exceptions while scanning, such as a child that is not a
                            // ScatterViewItem or lacks a MediaItemViewModel, are swallowed and end
                            // the scan.
                            try
                            {
                                bool isFocused = false;
                                // Items are matched by AbsolutePath, so each canvas copy of the
                                // same file is raised; only the first match gets IsFocused, and
                                // non-matching items visited lose it.
                                foreach (var item in currentScatterVieove.MainCanvas.Children)
                                {
                                    ScatterViewItem currentScatterItem = item as ScatterViewItem;
                                    if ((currentScatterItem.DataContext as MediaItemViewModel).AbsolutePath ==
                                                    (pointerOverElement.DataContext as MediaItemViewModel).AbsolutePath)
                                    {
                                        isDefaultScatterView = true;
                                        currentScatterVieove.SetPanelSize(false);
                                        // A match already at CurrentMaximumZIndex ends the method
                                        // at once; items after it in the loop are not visited.
                                        if (currentScatterVieove.CurrentMaximumZIndex == Panel.GetZIndex(currentScatterItem))
                                        {
                                            return;
                                        }
                                        // Example: with CurrentMaximumZIndex 12 and the item at 5,
                                        // the maximum becomes 13 and the item is given 13, above
                                        // the previous top.
                                        currentScatterVieove.CurrentMaximumZIndex++;
                                        if (!isFocused)
                                        {
                                            currentScatterItem.MIVM.IsFocused = true;
                                            isFocused = true;
                                        }

                                        // Ticks over TicksPerMillisecond gives milliseconds since
                                        // year 1 as a long; the int cast keeps its low 32 bits and
                                        // the mask clears the sign bit, so the stamp lies in
                                        // 0..int.MaxValue and wraps about every 24.8 days.
                                        currentScatterItem.LastTimeTouched = (int)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) & int.MaxValue;
                                        Panel.SetZIndex(currentScatterItem, currentScatterVieove.CurrentMaximumZIndex);
                                    }
                                    else
                                    {
                                        currentScatterItem.MIVM.IsFocused = false;
                                    }
                                }
                                // When the main ScatterView had no match, the webcam ScatterView
                                // is searched the same way, raising matches without changing
                                // focus.
                                if(!isDefaultScatterView)
                                {
                                    currentScatterVieove = VisualUtility.FindChild(topWindow, ScatterView.WebCamScatterViewName) as ScatterView;
                                    foreach (var item in currentScatterVieove.MainCanvas.Children)
                                    {
                                        ScatterViewItem currentScatterItem = item as ScatterViewItem;
                                        if ((currentScatterItem.DataContext as MediaItemViewModel).AbsolutePath ==
                                                    (pointerOverElement.DataContext as MediaItemViewModel).AbsolutePath)
                                        {
                                            currentScatterVieove.SetPanelSize(false);
                                            if (currentScatterVieove.CurrentMaximumZIndex == Panel.GetZIndex(currentScatterItem))
                                            {
                                                return;
                                            }
                                            currentScatterVieove.CurrentMaximumZIndex++;
                                            Panel.SetZIndex(currentScatterItem, currentScatterVieove.CurrentMaximumZIndex);
                                        }
                                    }
                                }
                                isDefaultScatterView = false;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }
        #endregion public void CancelDragDrop()

        /// <summary>
        /// Static entry point: tears down the current preview on the singleton without dropping
        /// anything.
        /// </summary>
        public static void CancelDragDrop()
        {
            Instance.FinalizePreviewControlMouseUp();
        }

        void DragDropContainer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null && InputHelpers.IsTouch(e.StylusDevice))
            {
                return;
            }

            //Ensure that the drag preview hasn't been cancelled
            if (!mouseCaptured) return;
            // After teardown both fields are reset, so stray moves after a drop change nothing.
            if (dragDropPreviewControl == null) return;

            //Get Present Position of Mouse in the Window
            Point mousePosition = e.GetPosition(topWindow);
            Mouse.OverrideCursor = AppInfo.Instance.HandCursor; //BugFix: cursor icon flickers when window does not have focus on scrollbar

            //Resize to the Canvas
            double previewControlHalfWidth = dragDropPreviewControl.ActualWidth / 2;
            double previewControlHalfHeight = dragDropPreviewControl.ActualHeight / 2;
            // Example: the mouse at (400,300) in the window with the container offset by (0,50)
            // translates to (400,250); a 120×80 preview then gets Left 340 and Top 210, centred
            // under the pointer.
            Point dragDropPreviewTranslatedPoint = topWindow.TranslatePoint(mousePosition, dragDropPreviewControl.Parent as UIElement);
            Point newDragDropPreviewPosition = new Point(dragDropPreviewTranslatedPoint.X - previewControlHalfWidth,
                                                         dragDropPreviewTranslatedPoint.Y - previewControlHalfHeight);
            Canvas.SetLeft(dragDropPreviewControl, newDragDropPreviewPosition.X);
            Canvas.SetTop(dragDropPreviewControl, newDragDropPreviewPosition.Y);
        }

        void DragDropContainer_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if ((e.TouchDevice as MouseTouchDevice)?.IsMouse == true)
            {
                return;
            }

            //Ensure that the drag preview hasn't been cancelled
            if (!mouseCaptured) return;
            if (dragDropPreviewControl == null) return;
            // Only the owning finger moves the preview, and only while it is still tracked.
            if (activeDragTouchId == -1 || e.TouchDevice.Id != activeDragTouchId) return;
            if (!activeTouchDevices.ContainsKey(e.TouchDevice.Id)) return;

            if (activeDragTouchDevice == null)
            {
                activeDragTouchDevice = e.TouchDevice;
                activeDragTouchDevice.Capture(dragDropPreviewControl);
            }

            Point touchPoint = e.GetTouchPoint(topWindow).Position;
            Mouse.OverrideCursor = AppInfo.Instance.HandCursor;

            double previewControlHalfWidth = dragDropPreviewControl.ActualWidth / 2;
            double previewControlHalfHeight = dragDropPreviewControl.ActualHeight / 2;
            Point dragDropPreviewTranslatedPoint = topWindow.TranslatePoint(touchPoint, dragDropPreviewControl.Parent as UIElement);
            Point newDragDropPreviewPosition = new Point(dragDropPreviewTranslatedPoint.X - previewControlHalfWidth,
                                                         dragDropPreviewTranslatedPoint.Y - previewControlHalfHeight);

            Canvas.SetLeft(dragDropPreviewControl, newDragDropPreviewPosition.X);
            Canvas.SetTop(dragDropPreviewControl, newDragDropPreviewPosition.Y);
        }

        /// <summary>
        /// Optional Panel hosting the preview; GetOrCreateDragDropContainer uses it only when it is
        /// a Canvas.
        /// </summary>
        public static readonly DependencyProperty DragDropContainerProperty = DependencyProperty.RegisterAttached("DragDropContainer", typeof(Panel), typeof(DragDrop), new PropertyMetadata(null));
        public static Panel GetDragDropContainer(DependencyObject element)
        {
            return (Panel)element.GetValue(DragDropContainerProperty);
        }

        public static void SetDragDropContainer(DependencyObject element, Panel value)
        {
            element.SetValue(DragDropContainerProperty, value);
        }

        /// <summary>
        /// Preview control shown while dragging from this element; the same instance is reused, so
        /// it must have no parent when a drag starts or the drag is skipped.
        /// </summary>
        public static readonly DependencyProperty DragDropPreviewControlProperty = DependencyProperty.RegisterAttached("DragDropPreviewControl", typeof(DragDropPreviewBase), typeof(DragDrop), new PropertyMetadata(null));
        public static DragDropPreviewBase GetDragDropPreviewControl(DependencyObject element)
        {
            return (DragDropPreviewBase)element.GetValue(DragDropPreviewControlProperty);
        }

        public static void SetDragDropPreviewControl(DependencyObject element, DragDropPreviewBase value)
        {
            element.SetValue(DragDropPreviewControlProperty, value);
        }

        /// <summary>
        /// Data bound to the preview and dropped as the new item; when null, the pressed item's
        /// MediaItemViewModel with a thumbnail is used instead.
        /// </summary>
        public static readonly DependencyProperty DragDropPreviewControlDataContextProperty = DependencyProperty.RegisterAttached("DragDropPreviewControlDataContext", typeof(object), typeof(DragDrop), new PropertyMetadata(null));
        public static object GetDragDropPreviewControlDataContext(DependencyObject element)
        {
            return element.GetValue(DragDropPreviewControlDataContextProperty);
        }

        public static void SetDragDropPreviewControlDataContext(DependencyObject element, object value)
        {
            element.SetValue(DragDropPreviewControlDataContextProperty, value);
        }

        /// <summary>
        /// Explicit drop target read by the mouse press; when unset, a ScatterView is found by
        /// name.
        /// </summary>
        public static readonly DependencyProperty DropTargetProperty = DependencyProperty.RegisterAttached("DropTarget", typeof(UIElement), typeof(DragDrop), new PropertyMetadata(null));
        public static UIElement GetDropTarget(DependencyObject element)
        {
            return (UIElement)element.GetValue(DropTargetProperty);
        }

        public static void SetDropTarget(DependencyObject element, UIElement value)
        {
            element.SetValue(DropTargetProperty, value);
        }

        void DragDropContainer_PreviewMouseUp(Object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null && InputHelpers.IsTouch(e.StylusDevice))
            {
                return;
            }

            // The scroll mode is reset on each release that reaches this handler, before the drop
            // check.
            ScrollModeClass.Instance.CurrentMode = false; //BugFix: when drag item quickly, horizontal scroll is messed up. added this to reset it
            // The drop runs only when the preview's DropState is DropState.Invalid; any other
            // state goes straight to teardown.
            if (dragDropPreviewControl != null && dragDropPreviewControl.DropState == DropState.Invalid)
            {

                try
                {
                    ScatterView currentScatterVieove = dropTarget as ScatterView;
                    if (currentScatterVieove != null)
                    {
                        MediaItemViewModel mivm = dragDropPreviewControlDataContext as MediaItemViewModel;
                        if (mivm != null)
                        {
                            // An override flag is raised only when ScatterViewHelper holds both a
                            // last position and last bounds for that kind of item: webcam items in
                            // Stadium or Scribble, other items per app.
                            if (mivm is WebcamThumbnailViewModel camera && camera.IsCaptureDevice == false)
                            {
                                if ((AppInfo.Instance.CurrentApp == AppID.STADIUM || AppInfo.Instance.CurrentApp == AppID.SCRIBBLE) && (ScatterViewHelper.LAST_CAMERA_SCATTER_POS.HasValue && ScatterViewHelper.LAST_CAMERA_SCATTERITEM_BOUNDS.HasValue))
                                {
                                    ScatterViewHelper.OVERRIDE_CAMERA_SIZE_FLAG = true;
                                }
                            }
                            else
                            {
                                if (AppInfo.Instance.CurrentApp == AppID.STADIUM)
                                {
                                    if (ScatterViewHelper.LAST_STAGE_SCATTER_POS.HasValue && ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS.HasValue)
                                    {
                                        ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG = true;
                                    }
                                }
                                else if (AppInfo.Instance.CurrentApp == AppID.SCRIBBLE)
                                {
                                    if (ScatterViewHelper.LAST_SCRIBBLE_SCATTER_POS.HasValue && ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS.HasValue)
                                    {
                                        ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG = true;
                                    }
                                }
                            }
                            ScatterViewHelper.CLAMP_DRAG_TO_VIEWPORT = true;
                            // The drop point is taken relative to the ScatterView, and
                            // FinalizePreviewControlMouseUp and CreateDoubleAnimation are passed
                            // in as callbacks.
                            ScatterViewHelper.AddScatterItemToScatterView(e.GetPosition(currentScatterVieove), currentScatterVieove, mivm, dragDropPreviewControl, FinalizePreviewControlMouseUp, CreateDoubleAnimation);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex, "Error dropping content...");
                }
            }
            // Teardown follows each release handled here, including skipped or failed drops;
            // FinalizePreviewControlMouseUp null-checks each part, so a further call finds nothing
            // left to remove.
            FinalizePreviewControlMouseUp();
        }

        void DragDropContainer_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if ((e.TouchDevice as MouseTouchDevice)?.IsMouse == true)
            {
                return;
            }

            // Only the owning finger ends the drag; after a hand-off in DragSource_PreviewTouchUp
            // the lifted finger fails this check and returns.
            if (activeDragTouchId == -1)
            {
                return;
            }

            if (e.TouchDevice.Id != activeDragTouchId)
            {
                return;
            }

            ScrollModeClass.Instance.CurrentMode = false; //BugFix: when drag item quickly, horizontal scroll is messed up. added this to reset it
            // Same drop logic as DragDropContainer_PreviewMouseUp, with the drop point taken from
            // the touch point.
            if (dragDropPreviewControl != null && dragDropPreviewControl.DropState == DropState.Invalid)
            {
                try
                {
                    ScatterView currentScatterVieove = dropTarget as ScatterView;
                    if (currentScatterVieove != null)
                    {
                        MediaItemViewModel mivm = dragDropPreviewControlDataContext as MediaItemViewModel;
                        if (mivm != null)
                        {
                            if (mivm is WebcamThumbnailViewModel camera && camera.IsCaptureDevice == false)
                            {
                                if ((AppInfo.Instance.CurrentApp == AppID.STADIUM || AppInfo.Instance.CurrentApp == AppID.SCRIBBLE) && (ScatterViewHelper.LAST_CAMERA_SCATTER_POS.HasValue && ScatterViewHelper.LAST_CAMERA_SCATTERITEM_BOUNDS.HasValue))
                                {
                                    ScatterViewHelper.OVERRIDE_CAMERA_SIZE_FLAG = true;
                                }
                            }
                            else
                            {
                                if (AppInfo.Instance.CurrentApp == AppID.STADIUM)
                                {
                                    if (ScatterViewHelper.LAST_STAGE_SCATTER_POS.HasValue && ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS.HasValue)
                                    {
                                        ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG = true;
                                    }
                                }
                                else if (AppInfo.Instance.CurrentApp == AppID.SCRIBBLE)
                                {
                                    if (ScatterViewHelper.LAST_SCRIBBLE_SCATTER_POS.HasValue && ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS.HasValue)
                                    {
                                        ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG = true;
                                    }
                                }
                            }
                            ScatterViewHelper.CLAMP_DRAG_TO_VIEWPORT = true;
                            ScatterViewHelper.AddScatterItemToScatterView(e.GetTouchPoint(currentScatterVieove).Position, currentScatterVieove, mivm, dragDropPreviewControl, FinalizePreviewControlMouseUp, CreateDoubleAnimation);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex, "Error dropping content...");
                }
            }
            FinalizePreviewControlMouseUp();
        }

        /// <summary>
        /// Returns the shared state to idle: removes the preview, unhooks the container handlers,
        /// releases mouse and touch capture, forgets all fingers and candidates, and clears cursor,
        /// target, data context and mouseCaptured. isItemHeld and CurrentDragItem are left as they
        /// are.
        /// </summary>
        private void FinalizePreviewControlMouseUp()
        {
            if (dragDropContainer != null)
            {
                if (dragDropPreviewControl != null)
                {
                    dragDropContainer.Children.Remove(dragDropPreviewControl);
                }
                dragDropContainer.PreviewMouseMove -= DragDropContainer_PreviewMouseMove;
                dragDropContainer.PreviewMouseUp -= DragDropContainer_PreviewMouseUp;
                dragDropContainer.PreviewTouchMove -= DragDropContainer_PreviewTouchMove;
                dragDropContainer.PreviewTouchUp -= DragDropContainer_PreviewTouchUp;
                // The container reference is dropped, so the next press resolves it again through
                // GetOrCreateDragDropContainer.
                dragDropContainer = null;
            }

            if (dragDropPreviewControl != null)
            {
                dragDropPreviewControl.ReleaseMouseCapture();
                dragDropPreviewControl = null;
            }

            if (activeDragTouchDevice != null)
            {
                activeDragTouchDevice.Capture(null);
                activeDragTouchDevice = null;
                activeDragTouchId = -1;
            }

            // Fingers still down are forgotten too; when one lifts, DragSource_PreviewTouchUp
            // finds no preview and no tracked devices and runs the pointer-up path.
            activeTouchDevices.Clear();
            touchDragCandidates.Clear();

            Mouse.OverrideCursor = null;
            dropTarget = null;
            dragDropPreviewControlDataContext = null;
            mouseCaptured = false;
        }

        /// <summary>
        /// Walks visual parents from visual until one is an instance of ancestorType and returns it
        /// as a FrameworkElement; null when the chain ends or visual is null.
        /// </summary>
        public static FrameworkElement FindAncestor(Type ancestorType, Visual visual)
        {
            while (visual != null && !ancestorType.IsInstanceOfType(visual))
            {
                visual = (Visual)VisualTreeHelper.GetParent(visual);
            }
            return visual as FrameworkElement;
        }

        /// <summary>
        /// Animation factory handed to ScatterViewHelper: 250 ms toward the given value,
        /// accelerating over the first 25 ms and decelerating over the last 225 ms; with no From it
        /// starts at the current value.
        /// </summary>
        static DoubleAnimation CreateDoubleAnimation(double to)
        {
            return new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(250),
                AccelerationRatio = 0.1,
                DecelerationRatio = 0.9
            };
        }
        /// <summary>
        /// Per-finger state taken at touch-down: window start point, direction-test start point,
        /// pressed element, pressed item container and preview data. It stays in
        /// touchDragCandidates until the finger starts a drag or lifts, or
        /// FinalizePreviewControlMouseUp clears it.
        /// </summary>
        private sealed class TouchDragCandidate
        {
            public Point StartWindowPosition;
            public Point StartThumbPosition;
            public DependencyObject DragObject;
            public FrameworkElement DragItem;
            public object PreviewDataContext;
        }
    }
}
