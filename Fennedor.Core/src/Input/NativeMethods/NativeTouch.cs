using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Fennedor.Input.NativeMethods
{
    public static class User32
    {
        /// <summary>Kind of a Windows pointer (WM_POINTER input).</summary>
        public enum POINTER_INPUT_TYPE
        {
            PT_POINTER = 1,
            PT_TOUCH = 2,
            PT_PEN = 3,
            PT_MOUSE = 4,
            PT_TOUCHPAD = 5,
        }

        [Flags]
        public enum PEN_FLAGS : uint
        {
            PEN_FLAG_NONE = 0,
            PEN_FLAG_BARREL = 1,
            PEN_FLAG_INVERTED = 2,
            PEN_FLAG_ERASER = 4,
        }
    }

    /// <summary>
    /// One native pointer report as a NativeTouchDevice received it: which pointer, of what kind,
    /// where on the screen (device pixels), with what pen state and pressure.
    /// </summary>
    public class InteropTouchEventArgs : EventArgs
    {
        public InteropTouchEventArgs(int id, User32.POINTER_INPUT_TYPE pointerType, Point screenLocation, User32.PEN_FLAGS penFlags = User32.PEN_FLAGS.PEN_FLAG_NONE, double pressure = 0.5)
        {
            Id = id;
            PointerType = pointerType;
            ScreenLocation = screenLocation;
            PenFlags = penFlags;
            Pressure = pressure;
        }

        public int Id { get; }

        public User32.POINTER_INPUT_TYPE PointerType { get; }

        public Point ScreenLocation { get; }

        public User32.PEN_FLAGS PenFlags { get; }

        /// <summary>0 to 1.</summary>
        public double Pressure { get; }
    }

    /// <summary>
    /// A WPF touch device fed with native pointer reports: Report moves it (and stores the report
    /// on the device, where TouchExtensions.GetEventArgs finds it), Down/Up press and lift it.
    /// SysTouchCount is the number of native contacts currently down.
    /// </summary>
    public class NativeTouchDevice : TouchDevice
    {
        private static int sysTouchCount;
        private InteropTouchEventArgs last;

        public NativeTouchDevice(int deviceId)
            : base(deviceId)
        {
        }

        public static int SysTouchCount => sysTouchCount;

        public void Report(PresentationSource source, InteropTouchEventArgs args)
        {
            last = args ?? throw new ArgumentNullException(nameof(args));
            this.SetExtendedDataValue(GetHashCode().ToString(), args);
            if (!IsActive)
            {
                SetActiveSource(source);
                Activate();
                System.Threading.Interlocked.Increment(ref sysTouchCount);
                ReportDown();
            }
            else
            {
                ReportMove();
            }
        }

        public void Lift()
        {
            if (!IsActive) return;
            ReportUp();
            Deactivate();
            System.Threading.Interlocked.Decrement(ref sysTouchCount);
        }

        /// <summary>The last reported point relative to the element, or null before any report.</summary>
        public TouchPoint GetRawTouchPoint(IInputElement relativeTo) => last == null ? null : GetTouchPoint(relativeTo);

        public override TouchPoint GetTouchPoint(IInputElement relativeTo)
        {
            var point = last?.ScreenLocation ?? new Point();
            if (relativeTo is Visual visual && PresentationSource.FromVisual(visual) != null)
            {
                point = visual.PointFromScreen(point);
            }
            else if (ActiveSource?.RootVisual is Visual root)
            {
                point = root.PointFromScreen(point);
            }
            var action = IsActive ? TouchAction.Move : TouchAction.Up;
            return new TouchPoint(this, point, new Rect(point, new Size(1, 1)), action);
        }

        public override TouchPointCollection GetIntermediateTouchPoints(IInputElement relativeTo)
        {
            return new TouchPointCollection();
        }
    }

    /// <summary>
    /// Switches of the native touch handling.
    /// </summary>
    public static class TouchHandler
    {
        /// <summary>Set when the touch frame is a ShadowSense device.</summary>
        public static bool IS_SHADOWSENSE_DEVICE { get; set; }
    }
}
