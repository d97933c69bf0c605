using System;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
namespace Fennedor.Core
{
    /// <summary>
    /// A generic TouchDevice class to allow mouse (or stylus) events to trigger in a touch-only control.
    /// 
    /// To use this class, add a single mouse handler anywhere from the top level down, like this:
    /// 
    ///     MouseTouchDevice.RegisterEvents(this);
    /// 
    /// This will watch all mouse events (like a MouseDown) and turn them into equivalent touch events,
    /// allowing you to respond to touch events in the most generic way and still have the correct behavior
    /// for a Touch Device.
    /// 
    /// This class was made because a touch device is normally not emulated by a mouse device. If you have
    /// a physical touch device, then you should have handlers already.
    /// 
    /// RegisterEvents only sets up example mouse methods. Add your own support for MouseEnter,
    /// or whatever else if you need it.
    /// 
    /// Known limitations:
    /// * This may bork on devices that support multitouch. You may wish to only connect one touchscreen
    ///   per computer.
    /// * Position tracking is a bit cheesy. For example, if you exceed the device element boundaries,
    ///   your mouse will not technically be able to UNDO that same touch action.
    /// </summary>
    public class MouseTouchDevice : TouchDevice
    {
        /// <summary>
        /// Position is in root coordinates of the active source, because it comes from
        /// GetPosition(null); GetTouchPoint maps it to other elements.
        /// </summary>
        public Point Position { get; set; }
        public StylusDevice StylusDevice { get; }
        public bool IsStylus => StylusDevice != null && StylusDevice.TabletDevice?.Type == TabletDeviceType.Stylus;
        public bool IsTouch => StylusDevice != null && StylusDevice.TabletDevice?.Type == TabletDeviceType.Touch;
        public bool IsMouse => StylusDevice == null;

        /// <summary>
        /// Only one emulated touch exists at a time. A new press ends the previous touch before
        /// starting the next one.
        /// </summary>
        private static MouseTouchDevice device;
 
        /// <summary>
        /// Helper method to add event handlers to an element and route to MouseTouchDevice.
        /// </summary>
        public static void RegisterEvents(FrameworkElement root)
        {
            // Preview events tunnel from the root, so the emulated touch starts before child
            // controls see the mouse press.
            root.PreviewMouseDown += MouseDown;
            root.PreviewMouseMove += MouseMove;
            root.PreviewMouseUp += MouseUp;
            root.LostMouseCapture += LostMouseCapture;
            root.MouseLeave += MouseLeave;
        }

 

        private static void MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from real touch or stylus input are skipped, so a single
            // finger is not reported as a second touch.
            if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch || e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus) return; // getting mouse events from touchscreen too.
            // The field is cleared before ReportUp. Any handler that re-enters during ReportUp
            // then finds no active device, so the same touch is never ended twice.
            MouseTouchDevice oldDevice = device;
            device = null;
            if (oldDevice != null && oldDevice.IsActive)
            {
                oldDevice.Position = e.GetPosition(null);
                oldDevice.ReportUp();
                oldDevice.Deactivate();
            }
            // The device id is the mouse device's hash code. SetActiveSource must run before
            // Activate, which needs a source.
            device = new MouseTouchDevice(e.MouseDevice.GetHashCode(), e.StylusDevice);
            device.SetActiveSource(e.MouseDevice.ActiveSource);
            device.Position = e.GetPosition(null);
            device.Activate();
            device.ReportDown();
        }
        private static void MouseMove(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch || e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus) return; // getting mouse events from touchscreen too.
            // A move with no press reports nothing; only an active device moves.
            if (device != null && device.IsActive)
            {
                device.Position = e.GetPosition(null);
                device.ReportMove();
            }
        }
        private static void MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch || e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus) return; // getting mouse events from touchscreen too.
            // Releasing the button ends the touch the same way as losing capture.
            LostMouseCapture(sender, e);
        }
        private static void LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch || e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus) return; // getting mouse events from touchscreen too.
            MouseTouchDevice oldDevice = device;
            device = null;
            if (oldDevice != null && oldDevice.IsActive)
            {
                oldDevice.Position = e.GetPosition(null);
                oldDevice.ReportUp();
                oldDevice.Deactivate();
            }
        }
        private static void MouseLeave(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch || e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Stylus) return; // getting mouse events from touchscreen too.
            // Leaving the root also ends the touch, so a drag out of the window does not leave a
            // touch stuck down.
            LostMouseCapture(sender, e);
        }

 

        // Implement abstract methods of TouchDevice.
        public MouseTouchDevice(int deviceId, StylusDevice device) : base(deviceId)
        {
            this.Position = new Point();
            this.StylusDevice = device;
        }
        public override TouchPointCollection GetIntermediateTouchPoints(IInputElement relativeTo)
        {
            // Not implementing gesture support.
            return new TouchPointCollection();
        }
        /// <summary>
        /// Always reports a 1x1 point with action Move, whatever the real state. If the transform
        /// fails, the position stays in root coordinates.
        /// </summary>
        public override TouchPoint GetTouchPoint(IInputElement relativeTo)
        {
            // Translate position to the relativeTo element, if relevant.
            Point relativePosition = Position;
            if (relativeTo != null)
            {
                try
                {
                    Visual toRel = relativeTo as Visual;
                    if (toRel != null)
                    {
                        // Position is relative to the root visual, so it is mapped down to the
                        // requested element.
                        GeneralTransform translate = this.ActiveSource.RootVisual.TransformToDescendant(toRel);
                        if (translate != null) relativePosition = translate.Transform(Position);
                    }
                }
                catch (Exception) { }
            }
            Rect size = new Rect(relativePosition, new Size(1, 1));
            return new TouchPoint(this, relativePosition, size, System.Windows.Input.TouchAction.Move);
        }
    }
 
}
