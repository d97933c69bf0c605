using System.Collections.Generic;
using ShadowSense.Models;

namespace ShadowSense
{
    // Settings blocks as the device keeps them. Each one travels in one feature report, in the
    // field order given here (see ShadowSenseApiRequests.Handlers.cs).

    /// <summary>Calibration group (report 0x03).</summary>
    public class CalibrationData
    {
        public byte SeparationThreshold;
        public byte UsbBootDelay;
        public byte CalibrationPeriod;
        public byte FilterDepth;
        public byte FilterSize;
        public byte IRFrequency;
        public byte MaximumShadow;
        public byte MinimumShadow;
        public byte NewTouchDelay;
        public byte RecoverySpeed;
    }

    /// <summary>Extended calibration group (report 0x04): power modes and touch rejection.</summary>
    public class CalibrationDataEx
    {
        public byte ActiveModeFrameTime;
        public byte ActiveModeLedBrightness;
        public ushort IdleModeFrameTime;
        public byte IdleModeLedBrightness;
        public ushort IdleModeTimeUntilIdle;
        public bool TouchRejectEnable;
        public ushort TouchRejectMinimumArea;
        public ushort TouchRejectMaximumArea;
    }

    /// <summary>Stylus and eraser recognition (report 0x09).</summary>
    public class StylusData
    {
        public bool StylusEnable;
        public ushort StylusMinimumArea;
        public ushort StylusMaximumArea;
        public bool EraserEnable;
        public ushort EraserMinimumArea;
        public ushort EraserMaximumArea;
        public byte StylusUpThreshold;
        public ushort StylusPalmRejectionRadius;
    }

    /// <summary>Shadow sizes of stylus and eraser (report 0x0C).</summary>
    public class StylusShadowsData
    {
        public ushort StylusShadowMinimumArea;
        public ushort StylusShadowMaximumArea;
        public ushort EraserShadowMinimumArea;
        public ushort EraserShadowMaximumArea;
    }

    /// <summary>Which touch and mouse pipes are on (report 0x07).</summary>
    public class TouchModesData
    {
        public MouseMode MouseMode;
        public bool WindowsTouchDataEnable;
        public bool WindowsTouchPipeEnable;
        public bool ShadowSenseTouchDataEnable;
        public bool ShadowSenseTouchPipeEnable;
        public bool MouseDataEnable;
        public bool MousePipeEnable;
        public bool MouseRightClickEnable;
        public byte MouseRightClickSensitivity;
        /// <summary>Travels in tenths, so 1.5 is sent as 15.</summary>
        public double MouseDeadband;
        public bool MouseMoveTrackModeEnable;
        public byte HoverThreshold;
    }

    /// <summary>Power mode (report 0x05).</summary>
    public class PowerModeData
    {
        public DevicePowerMode PowerMode;
    }

    /// <summary>Screen mask margins in percent and the touch confidence (report 0x06).</summary>
    public class ScreenMaskData
    {
        public double TopMask;
        public double BottomMask;
        public double LeftMask;
        public double RightMask;
        public byte TouchConfidence;
    }

    /// <summary>Four exclusion regions (report 0x0A).</summary>
    public class RegionsMaskData
    {
        public bool Region1Enable;
        public bool Region2Enable;
        public bool Region3Enable;
        public bool Region4Enable;
        public byte Region1TouchesAllowed;
        public byte Region2TouchesAllowed;
        public byte Region3TouchesAllowed;
        public byte Region4TouchesAllowed;
        public ScreenMask Region1Mask = new ScreenMask();
        public ScreenMask Region2Mask = new ScreenMask();
        public ScreenMask Region3Mask = new ScreenMask();
        public ScreenMask Region4Mask = new ScreenMask();
    }

    /// <summary>Serial number of the device (report 0xFE).</summary>
    public class SerialNumberData
    {
        public string SerialNumber;
    }

    /// <summary>Firmware revision and the options it was built with (report 0x02).</summary>
    public class RevisionNumberData
    {
        public byte MajorRevision;
        public byte MinorRevision;
        public CompilerState CompilerOptions;

        public override string ToString()
        {
            return new ShadowSenseVersion(MajorRevision, MinorRevision).ToString();
        }
    }

    /// <summary>One serial port at the back of the device.</summary>
    public class AuxiliaryPort
    {
        public bool Enable { get; set; }
        public AuxPortFunction Function { get; set; }
        public bool TouchFlag { get; set; }
        public bool ShapeFlag { get; set; }
        public bool KeepAliveFlag { get; set; }
        public bool CustomFlag { get; set; }
        public byte CustomField { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public DataBits DataBits { get; set; }
        public uint BaudRate { get; set; }

        public AuxiliaryPort Clone() => (AuxiliaryPort)MemberwiseClone();
    }

    /// <summary>One GPIO line of the auxiliary port.</summary>
    public class GpioPort
    {
        public GpioFunction UartFunction { get; set; }
        public GpioDirection Direction { get; set; }
        public GpioSignal Signal { get; set; }

        public GpioPort Clone() => (GpioPort)MemberwiseClone();
    }

    /// <summary>Auxiliary ports and GPIO lines (report 0x0D).</summary>
    public class AuxiliaryPortData
    {
        public AuxiliaryPort Port1 { get; set; } = new AuxiliaryPort();
        public AuxiliaryPort Port2 { get; set; } = new AuxiliaryPort();
        public bool GpioEnable { get; set; }
        public GpioPort GpioRx { get; set; } = new GpioPort();
        public GpioPort GpioTx { get; set; } = new GpioPort();
        public GpioPort GpioSel { get; set; } = new GpioPort();

        public AuxiliaryPortData Clone() => new AuxiliaryPortData { Port1 = Port1?.Clone(), Port2 = Port2?.Clone(), GpioEnable = GpioEnable, GpioRx = GpioRx?.Clone(), GpioTx = GpioTx?.Clone(), GpioSel = GpioSel?.Clone() };
    }

    /// <summary>A screen area that sends a button press instead of a touch (report 0x0E).</summary>
    public class VirtualButtonData
    {
        public byte Id { get; set; }
        public VirtualButtonType Type { get; set; }
        public ushort Left { get; set; }
        public ushort Top { get; set; }
        public ushort Width { get; set; }
        public ushort Height { get; set; }
        public ushort Value { get; set; }

        public VirtualButtonData Clone() => (VirtualButtonData)MemberwiseClone();
    }

    /// <summary>What the debug LED shows (report 0x77).</summary>
    public class DebugLedData
    {
        public DebugLedMode Mode;
        public byte LedId;
    }
}
