/*
 * Holds one named set of device settings and converts it to and from XML through XmlSerializer and
 * JSON through Newtonsoft.Json. Almost every setting is nullable, and null means the profile does
 * not set it: the attributes and the ShouldSerialize methods leave a null setting out of both
 * formats instead of writing a nil element or a JSON null. Nested objects hold a screen mask, four
 * region masks, a matrix transform and a gain/offset transform. They start as empty instances and
 * are written only when they report HasValue. Write-only flat properties such as TopMask or
 * TouchTransformM11 let XmlSerializer read single elements and route each value into the matching
 * nested object, and their ShouldSerialize methods keep them out of any output. Clone copies the
 * stored settings into a new profile and clones the nested objects through their own Clone
 * methods.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;
using System;

namespace ShadowSense.Models;

/// <summary>
/// Serializable marks the type for runtime serialization, while XmlSerializer and Newtonsoft.Json
/// go by the per-property attributes and the implicit public parameterless constructor, since the
/// class declares no constructor. ICloneable lets the profile be copied through the untyped
/// interface as well as through the typed Clone.
/// </summary>
[Serializable]
public class DeviceProfile : ICloneable
{
    /// <summary>
    /// Written as an XML attribute on the profile element rather than as a child element. It is the
    /// only serialized setting with no ShouldSerialize method and no NullValueHandling, so under
    /// default Newtonsoft settings a null name is still written to JSON as null.
    /// </summary>
    [XmlAttribute, JsonProperty]
    public string? Name { get; set; }

    /// <summary>
    /// The pattern shared by most settings: null means the profile leaves this value unset.
    /// XmlElement IsNullable would write an xsi:nil element for null, but
    /// ShouldSerializeUsbBootDelay returns false in that case, so the element is omitted, and JSON
    /// drops it through NullValueHandling.Ignore. A set value is limited to 0 through 255 by the
    /// byte type.
    /// </summary>
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? UsbBootDelay { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? NewTouchDelay { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? SeparationThreshold { get; set; }

    /// <summary>
    /// MaximumShadow and MinimumShadow are stored as two independent values, and nothing in this
    /// class checks that the minimum stays at or below the maximum.
    /// </summary>
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? MaximumShadow { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? MinimumShadow { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? FilterSize { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? CalibrationPeriod { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? RecoverySpeed { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? FilterDepth { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? IRFrequency { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? StylusUpThreshold { get; set; }

    /// <summary>
    /// A nullable bool has three states: true, false, or null when the profile leaves the flag
    /// untouched and the flag is then omitted from output.
    /// </summary>
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? TouchRejectEnable { get; set; }

    /// <summary>
    /// The XML element is named TouchRejectMaxArea, while the JSON key stays TouchRejectMaximumArea
    /// because JsonProperty gives no name. Renaming this property therefore changes the JSON key
    /// but not the XML element. ushort allows 0 through 65535.
    /// </summary>
    [XmlElement("TouchRejectMaxArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? TouchRejectMaximumArea { get; set; }

    [XmlElement("TouchRejectMinArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? TouchRejectMinimumArea { get; set; }

    /// <summary>
    /// The XML element is named ActiveModeBrightness, without the Led part of the property name.
    /// </summary>
    [XmlElement("ActiveModeBrightness", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? ActiveModeLedBrightness { get; set; }

    /// <summary>
    /// ActiveModeFrameTime is a byte, while IdleModeFrameTime below is a ushort, so only the idle
    /// value can go above 255.
    /// </summary>
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? ActiveModeFrameTime { get; set; }

    [XmlElement("IdleModeBrightness", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? IdleModeLedBrightness { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? IdleModeFrameTime { get; set; }

    /// <summary>
    /// The XML element is named IdleModeIdleTime, and JSON uses the property name
    /// IdleModeTimeUntilIdle.
    /// </summary>
    [XmlElement("IdleModeIdleTime", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? IdleModeTimeUntilIdle { get; set; }

    /// <summary>
    /// The XML elements for the enable flags use the past-tense names StylusEnabled and
    /// EraserEnabled.
    /// </summary>
    [XmlElement("StylusEnabled", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? StylusEnable { get; set; }

    [XmlElement("EraserEnabled", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? EraserEnable { get; set; }

    /// <summary>
    /// Each min/max area pair in this block is two separate ushort values. The class does not
    /// compare them, so a profile can hold a minimum larger than its maximum.
    /// </summary>
    [XmlElement("StylusMaxArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? StylusMaximumArea { get; set; }

    [XmlElement("StylusMinArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? StylusMinimumArea { get; set; }

    [XmlElement("EraserMaxArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? EraserMaximumArea { get; set; }

    [XmlElement("EraserMinArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? EraserMinimumArea { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public WaterRejectMode? WaterRejectMode { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? WaterRejectAmount { get; set; }

    [XmlElement("WaterShadowMaxArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? WaterShadowMaximumArea { get; set; }

    [XmlElement("WaterShadowMinArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? WaterShadowMinimumArea { get; set; }

    /// <summary>
    /// The stylus and eraser shadow areas follow the same renaming: Maximum and Minimum become Max
    /// and Min in the XML element names only.
    /// </summary>
    [XmlElement("StylusShadowMaxArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? StylusShadowMaximumArea { get; set; }

    [XmlElement("StylusShadowMinArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? StylusShadowMinimumArea { get; set; }

    [XmlElement("EraserShadowMaxArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? EraserShadowMaximumArea { get; set; }

    [XmlElement("EraserShadowMinArea", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? EraserShadowMinimumArea { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ushort? StylusPalmRejectionRadius { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? TouchConfidence { get; set; }

    /// <summary>
    /// Starts as an empty mask object rather than null, so that the flat TopMask, LeftMask,
    /// RightMask and BottomMask setters have an object to write into while XML is read.
    /// ShouldSerializeScreenMask writes the mask only when it reports HasValue, so an untouched
    /// mask is omitted.
    /// </summary>
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DeviceProfileScreenMask? ScreenMask { get; set; } = new DeviceProfileScreenMask();

    /// <summary>
    /// Written as one nested element when it has a value. The flat TouchTransformM11 to
    /// TouchTransformM33 elements can also fill its entries one by one.
    /// </summary>
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DeviceProfileMatrix3D? Transform { get; set; } = new DeviceProfileMatrix3D();

    /// <summary>
    /// Written as one nested element when it has a value, and also filled by the flat
    /// TouchPositionGainX/Y and TouchPositionOffsetX/Y elements.
    /// </summary>
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DeviceProfileAltTransform? AltTransform { get; set; } = new DeviceProfileAltTransform();

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? TransformMode { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ScreenOrientation? ScreenOrientation { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? MacTransformEnable { get; set; }

    /// <summary>
    /// The region flags carry the number at the end in XML (RegionEnabled1) and in the middle in
    /// the property name (Region1Enable). JSON uses the property name.
    /// </summary>
    [XmlElement("RegionEnabled1", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? Region1Enable { get; set; }
    [XmlElement("RegionEnabled2", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? Region2Enable { get; set; }
    [XmlElement("RegionEnabled3", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? Region3Enable { get; set; }
    [XmlElement("RegionEnabled4", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? Region4Enable { get; set; }

    /// <summary>
    /// Each region mask starts empty, like ScreenMask, and receives the RegionMaskTop,
    /// RegionMaskLeft, RegionMaskBottom and RegionMaskRight flat elements that end in the same
    /// digit.
    /// </summary>
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DeviceProfileScreenMask? Region1Mask { get; set; } = new DeviceProfileScreenMask();
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DeviceProfileScreenMask? Region2Mask { get; set; } = new DeviceProfileScreenMask();
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DeviceProfileScreenMask? Region3Mask { get; set; } = new DeviceProfileScreenMask();
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DeviceProfileScreenMask? Region4Mask { get; set; } = new DeviceProfileScreenMask();

    /// <summary>
    /// Typed view of the compiler options that neither serializer touches directly. Files store it
    /// only through CompilerOptionsInteger.
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public CompilerState? CompilerOptions { get; set; }

    /// <summary>
    /// Stores the enum as a plain integer under the name CompilerOptions in both XML and JSON.
    /// Casting back to the enum does no range check, so an element holding 4 sets CompilerOptions
    /// to (CompilerState)4 even if no member has that value. Null maps to null in both directions.
    /// </summary>
    [XmlElement("CompilerOptions", IsNullable = true), JsonProperty("CompilerOptions", NullValueHandling = NullValueHandling.Ignore)]
    public int? CompilerOptionsInteger { get => (int?)CompilerOptions; set => CompilerOptions = (CompilerState?)value; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public MouseMode? MouseMode { get; set; }

    /// <summary>
    /// The XML element names for the pipe and data flags keep the older Touch...Enable... form, so
    /// a file with TouchTelreroEnablePipe still loads into ShadowSenseTouchPipeEnable. JSON keys
    /// follow the property names.
    /// </summary>
    [XmlElement("TouchWindowsEnablePipe", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? WindowsTouchPipeEnable { get; set; }

    [XmlElement("TouchWindowsEnableData", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? WindowsTouchDataEnable { get; set; }

    [XmlElement("TouchTelreroEnablePipe", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? ShadowSenseTouchPipeEnable { get; set; }

    [XmlElement("TouchTelreroEnableData", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? ShadowSenseTouchDataEnable { get; set; }

    [XmlElement("MouseEnablePipe", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? MousePipeEnable { get; set; }

    [XmlElement("MouseEnableData", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? MouseDataEnable { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? MouseRightClickEnable { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? MouseMoveTrackModeEnable { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? MouseRightClickSensitivity { get; set; }

    /// <summary>
    /// Only the casing differs: XML uses MouseDeadBand and JSON uses MouseDeadband. XML element
    /// matching is case-sensitive, so a file spelled MouseDeadband would not fill this property
    /// through XmlSerializer.
    /// </summary>
    [XmlElement("MouseDeadBand", IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? MouseDeadband { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public byte? HoverThreshold { get; set; }

    #region Ignored serialization properties

    /// <summary>
    /// Write-only bridge for a flat TopMask element. XmlSerializer maps only properties with both
    /// accessors, so the getter exists but always returns null, and ShouldSerializeTopMask
    /// returning false keeps the property out of output. JsonIgnore leaves JSON to the nested
    /// ScreenMask. On read, &lt;TopMask&gt;12&lt;/TopMask&gt; ends up as ScreenMask.Top == 12.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public short? TopMask
    {
        get => (short?)null;
        set
        {
            // Writes the value, or null for an xsi:nil element, into the mask object held at this
            // moment. If ScreenMask is assigned a different object afterwards, the value written
            // here does not carry over to it.
            if (value != null)
                ScreenMask.Top = value.Value;
            else
                ScreenMask.Top = null;
        }
    }

    /// <summary>
    /// Same bridge for the left edge: the value goes to ScreenMask.Left, and an xsi:nil element
    /// clears it.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public short? LeftMask
    {
        get => (short?)null;
        set
        {
            if (value != null)
                ScreenMask.Left = value.Value;
            else
                ScreenMask.Left = null;
        }
    }

    /// <summary>
    /// Same bridge for the right edge, writing ScreenMask.Right.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RightMask
    {
        get => (short?)null;
        set
        {
            if (value != null)
                ScreenMask.Right = value.Value;
            else
                ScreenMask.Right = null;
        }
    }

    /// <summary>
    /// Same bridge for the bottom edge, writing ScreenMask.Bottom.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public short? BottomMask
    {
        get => (short?)null;
        set
        {
            if (value != null)
                ScreenMask.Bottom = value.Value;
            else
                ScreenMask.Bottom = null;
        }
    }

    /// <summary>
    /// Region 1 counterparts of the flat mask elements. RegionMaskTop1 and its three siblings write
    /// into Region1Mask the same way TopMask writes into ScreenMask, and the trailing digit of the
    /// element name selects the region.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskTop1
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region1Mask.Top= value.Value;
            else
                Region1Mask.Top = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskLeft1
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region1Mask.Left = value.Value;
            else
                Region1Mask.Left = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskBottom1
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region1Mask.Bottom = value.Value;
            else
                Region1Mask.Bottom = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskRight1
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region1Mask.Right = value.Value;
            else
                Region1Mask.Right = null;
        }
    }

    /// <summary>
    /// Region 2 bridges, writing into Region2Mask.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskTop2
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region2Mask.Top = value.Value;
            else
                Region2Mask.Top = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskLeft2
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region2Mask.Left = value.Value;
            else
                Region2Mask.Left = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskBottom2
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region2Mask.Bottom = value.Value;
            else
                Region2Mask.Bottom = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskRight2
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region2Mask.Right = value.Value;
            else
                Region2Mask.Right = null;
        }
    }

    /// <summary>
    /// Region 3 bridges, writing into Region3Mask.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskTop3
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region3Mask.Top = value.Value;
            else
                Region3Mask.Top = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskLeft3
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region3Mask.Left = value.Value;
            else
                Region3Mask.Left = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskBottom3
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region3Mask.Bottom = value.Value;
            else
                Region3Mask.Bottom = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskRight3
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region3Mask.Right = value.Value;
            else
                Region3Mask.Right = null;
        }
    }

    /// <summary>
    /// Region 4 bridges, writing into Region4Mask.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskTop4
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region4Mask.Top = value.Value;
            else
                Region4Mask.Top = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskLeft4
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region4Mask.Left = value.Value;
            else
                Region4Mask.Left = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskBottom4
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region4Mask.Bottom = value.Value;
            else
                Region4Mask.Bottom = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public short? RegionMaskRight4
    {
        get => (short?)null;
        set
        {
            if (value != null)
                Region4Mask.Right = value.Value;
            else
                Region4Mask.Right = null;
        }
    }

    /// <summary>
    /// Flat matrix entries are doubles and write into Transform, one entry per element from M11 to
    /// M33. For example, &lt;TouchTransformM11&gt;1.5&lt;/TouchTransformM11&gt; sets Transform.M11
    /// to 1.5, and an xsi:nil element sets it to null.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public double? TouchTransformM11
    {
        get => (double?)null;
        set
        {
            if (value != null)
                Transform.M11 = value.Value;
            else
                Transform.M11 = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public double? TouchTransformM12
    {
        get => (double?)null;
        set
        {
            if (value != null)
                Transform.M12 = value.Value;
            else
                Transform.M12 = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public double? TouchTransformM13
    {
        get => (double?)null;
        set
        {
            if (value != null)
                Transform.M13 = value.Value;
            else
                Transform.M13 = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public double? TouchTransformM21
    {
        get => (double?)null;
        set
        {
            if (value != null)
                Transform.M21 = value.Value;
            else
                Transform.M21 = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public double? TouchTransformM22
    {
        get => (double?)null;
        set
        {
            if (value != null)
                Transform.M22 = value.Value;
            else
                Transform.M22 = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public double? TouchTransformM23
    {
        get => (double?)null;
        set
        {
            if (value != null)
                Transform.M23 = value.Value;
            else
                Transform.M23 = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public double? TouchTransformM31
    {
        get => (double?)null;
        set
        {
            if (value != null)
                Transform.M31 = value.Value;
            else
                Transform.M31 = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public double? TouchTransformM32
    {
        get => (double?)null;
        set
        {
            if (value != null)
                Transform.M32 = value.Value;
            else
                Transform.M32 = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public double? TouchTransformM33
    {
        get => (double?)null;
        set
        {
            if (value != null)
                Transform.M33 = value.Value;
            else
                Transform.M33 = null;
        }
    }

    /// <summary>
    /// The gain and offset elements are floats, unlike the double matrix entries, and they write
    /// into AltTransform instead of Transform.
    /// </summary>
    [XmlElement(IsNullable = true), JsonIgnore]
    public float? TouchPositionGainX
    {
        get => (float?)null;
        set
        {
            if (value != null)
                AltTransform.GainX = value.Value;
            else
                AltTransform.GainX = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public float? TouchPositionGainY
    {
        get => (float?)null;
        set
        {
            if (value != null)
                AltTransform.GainY = value.Value;
            else
                AltTransform.GainY = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public float? TouchPositionOffsetX
    {
        get => (float?)null;
        set
        {
            if (value != null)
                AltTransform.OffsetX = value.Value;
            else
                AltTransform.OffsetX = null;
        }
    }

    [XmlElement(IsNullable = true), JsonIgnore]
    public float? TouchPositionOffsetY
    {
        get => (float?)null;
        set
        {
            if (value != null)
                AltTransform.OffsetY = value.Value;
            else
                AltTransform.OffsetY = null;
        }
    }
    #endregion

    /// <summary>
    /// Returns the same instance on every access. It is built once with only a name, empty nested
    /// objects and all other settings null, so a change made through it is seen by every later
    /// caller. Clone gives a separate profile object to modify.
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public static DeviceProfile Default { get; } = new DeviceProfile { Name = "Default" };

    /// <summary>
    /// The object initializer runs after the constructor, so the fresh nested objects it creates
    /// are replaced by clones of this profile's objects. When a source nested object is null, the
    /// copy also gets null rather than an empty object. The flat bridge properties are not copied,
    /// since their getters only ever return null. CompilerOptions is copied as the enum, which also
    /// carries the integer view.
    /// </summary>
    public DeviceProfile Clone() => new DeviceProfile
    {
        Name = Name,
        UsbBootDelay = UsbBootDelay,
        NewTouchDelay = NewTouchDelay,
        SeparationThreshold = SeparationThreshold,
        MaximumShadow = MaximumShadow,
        MinimumShadow = MinimumShadow,
        FilterSize = FilterSize,
        CalibrationPeriod = CalibrationPeriod,
        RecoverySpeed = RecoverySpeed,
        FilterDepth = FilterDepth,
        IRFrequency = IRFrequency,
        StylusUpThreshold = StylusUpThreshold,
        TouchRejectEnable = TouchRejectEnable,
        TouchRejectMaximumArea = TouchRejectMaximumArea,
        TouchRejectMinimumArea = TouchRejectMinimumArea,
        ActiveModeLedBrightness = ActiveModeLedBrightness,
        ActiveModeFrameTime = ActiveModeFrameTime,
        IdleModeLedBrightness = IdleModeLedBrightness,
        IdleModeFrameTime = IdleModeFrameTime,
        IdleModeTimeUntilIdle = IdleModeTimeUntilIdle,
        StylusEnable = StylusEnable,
        EraserEnable = EraserEnable,
        StylusMaximumArea = StylusMaximumArea,
        StylusMinimumArea = StylusMinimumArea,
        EraserMaximumArea = EraserMaximumArea,
        EraserMinimumArea = EraserMinimumArea,
        WaterRejectMode = WaterRejectMode,
        WaterRejectAmount = WaterRejectAmount,
        WaterShadowMaximumArea = WaterShadowMaximumArea,
        WaterShadowMinimumArea = WaterShadowMinimumArea,
        StylusShadowMaximumArea = StylusShadowMaximumArea,
        StylusShadowMinimumArea = StylusShadowMinimumArea,
        EraserShadowMaximumArea = EraserShadowMaximumArea,
        EraserShadowMinimumArea = EraserShadowMinimumArea,
        StylusPalmRejectionRadius = StylusPalmRejectionRadius,
        TouchConfidence = TouchConfidence,
        ScreenMask = ScreenMask?.Clone(),
        Transform = Transform?.Clone(),
        AltTransform = AltTransform?.Clone(),
        TransformMode = TransformMode,
        ScreenOrientation = ScreenOrientation,
        MacTransformEnable = MacTransformEnable,
        Region1Enable = Region1Enable,
        Region2Enable = Region2Enable,
        Region3Enable = Region3Enable,
        Region4Enable = Region4Enable,
        Region1Mask = Region1Mask?.Clone(),
        Region2Mask = Region2Mask?.Clone(),
        Region3Mask = Region3Mask?.Clone(),
        Region4Mask = Region4Mask?.Clone(),
        CompilerOptions = CompilerOptions,
        MouseMode = MouseMode,
        WindowsTouchPipeEnable = WindowsTouchPipeEnable,
        WindowsTouchDataEnable = WindowsTouchDataEnable,
        ShadowSenseTouchPipeEnable = ShadowSenseTouchPipeEnable,
        ShadowSenseTouchDataEnable = ShadowSenseTouchDataEnable,
        MousePipeEnable = MousePipeEnable,
        MouseDataEnable = MouseDataEnable,
        MouseRightClickEnable = MouseRightClickEnable,
        MouseMoveTrackModeEnable = MouseMoveTrackModeEnable,
        MouseRightClickSensitivity = MouseRightClickSensitivity,
        MouseDeadband = MouseDeadband,
        HoverThreshold = HoverThreshold,
    };

    /// <summary>
    /// Explicit interface implementation, so callers holding ICloneable get the same copy returned
    /// as object, while typed callers use the overload that returns DeviceProfile.
    /// </summary>
    object ICloneable.Clone() => Clone();

    #region Serialization helper methods

    /// <summary>
    /// XmlSerializer and Newtonsoft.Json both look for a public ShouldSerialize method named after
    /// the property and skip the property when it returns false. Here a null value returns false,
    /// so no nil element is written. The Reset method follows the System.ComponentModel naming
    /// convention, and setting null returns the setting to the unset state.
    /// </summary>
    public bool ShouldSerializeUsbBootDelay() => UsbBootDelay != null;
    public void ResetUsbBootDelay() => UsbBootDelay = null;

    public bool ShouldSerializeNewTouchDelay() => NewTouchDelay != null;
    public void ResetNewTouchDelay() => NewTouchDelay = null;

    public bool ShouldSerializeSeparationThreshold() => SeparationThreshold != null;
    public void ResetSeparationThreshold() => SeparationThreshold = null;

    public bool ShouldSerializeMaximumShadow() => MaximumShadow != null;
    public void ResetMaximumShadow() => MaximumShadow = null;

    public bool ShouldSerializeMinimumShadow() => MinimumShadow != null;
    public void ResetMinimumShadow() => MinimumShadow = null;

    public bool ShouldSerializeFilterSize() => FilterSize != null;
    public void ResetFilterSize() => FilterSize = null;

    public bool ShouldSerializeCalibrationPeriod() => CalibrationPeriod != null;
    public void ResetCalibrationPeriod() => CalibrationPeriod = null;

    public bool ShouldSerializeRecoverySpeed() => RecoverySpeed != null;
    public void ResetRecoverySpeed() => RecoverySpeed = null;

    public bool ShouldSerializeFilterDepth() => FilterDepth != null;
    public void ResetFilterDepth() => FilterDepth = null;

    public bool ShouldSerializeIRFrequency() => IRFrequency != null;
    public void ResetIRFrequency() => IRFrequency = null;

    public bool ShouldSerializeStylusUpThreshold() => StylusUpThreshold != null;
    public void ResetStylusUpThreshold() => StylusUpThreshold = null;

    public bool ShouldSerializeTouchRejectEnable() => TouchRejectEnable != null;
    public void ResetTouchRejectEnable() => TouchRejectEnable = null;

    public bool ShouldSerializeTouchRejectMaximumArea() => TouchRejectMaximumArea != null;
    public void ResetTouchRejectMaximumArea() => TouchRejectMaximumArea = null;

    public bool ShouldSerializeTouchRejectMinimumArea() => TouchRejectMinimumArea != null;
    public void ResetTouchRejectMinimumArea() => TouchRejectMinimumArea = null;

    public bool ShouldSerializeActiveModeLedBrightness() => ActiveModeLedBrightness != null;
    public void ResetActiveModeLedBrightness() => ActiveModeLedBrightness = null;

    public bool ShouldSerializeActiveModeFrameTime() => ActiveModeFrameTime != null;
    public void ResetActiveModeFrameTime() => ActiveModeFrameTime = null;

    public bool ShouldSerializeIdleModeLedBrightness() => IdleModeLedBrightness != null;
    public void ResetIdleModeLedBrightness() => IdleModeLedBrightness = null;

    public bool ShouldSerializeIdleModeFrameTime() => IdleModeFrameTime != null;
    public void ResetIdleModeFrameTime() => IdleModeFrameTime = null;

    public bool ShouldSerializeIdleModeTimeUntilIdle() => IdleModeTimeUntilIdle != null;
    public void ResetIdleModeTimeUntilIdle() => IdleModeTimeUntilIdle = null;

    public bool ShouldSerializeStylusEnable() => StylusEnable != null;
    public void ResetStylusEnable() => StylusEnable = null;

    public bool ShouldSerializeEraserEnable() => EraserEnable != null;
    public void ResetEraserEnable() => EraserEnable = null;

    public bool ShouldSerializeStylusMaximumArea() => StylusMaximumArea != null;
    public void ResetStylusMaximumArea() => StylusMaximumArea = null;

    public bool ShouldSerializeStylusMinimumArea() => StylusMinimumArea != null;
    public void ResetStylusMinimumArea() => StylusMinimumArea = null;

    public bool ShouldSerializeEraserMaximumArea() => EraserMaximumArea != null;
    public void ResetEraserMaximumArea() => EraserMaximumArea = null;

    public bool ShouldSerializeEraserMinimumArea() => EraserMinimumArea != null;
    public void ResetEraserMinimumArea() => EraserMinimumArea = null;

    public bool ShouldSerializeWaterRejectMode() => WaterRejectMode != null;
    public void ResetWaterRejectMode() => WaterRejectMode = null;

    public bool ShouldSerializeWaterRejectAmount() => WaterRejectAmount != null;
    public void ResetWaterRejectAmount() => WaterRejectAmount = null;

    public bool ShouldSerializeWaterShadowMaximumArea() => WaterShadowMaximumArea != null;
    public void ResetWaterShadowMaximumArea() => WaterShadowMaximumArea = null;

    public bool ShouldSerializeWaterShadowMinimumArea() => WaterShadowMinimumArea != null;
    public void ResetWaterShadowMinimumArea() => WaterShadowMinimumArea = null;

    public bool ShouldSerializeStylusShadowMaximumArea() => StylusShadowMaximumArea != null;
    public void ResetStylusShadowMaximumArea() => StylusShadowMaximumArea = null;

    public bool ShouldSerializeStylusShadowMinimumArea() => StylusShadowMinimumArea != null;
    public void ResetStylusShadowMinimumArea() => StylusShadowMinimumArea = null;

    public bool ShouldSerializeEraserShadowMaximumArea() => EraserShadowMaximumArea != null;
    public void ResetEraserShadowMaximumArea() => EraserShadowMaximumArea = null;

    public bool ShouldSerializeEraserShadowMinimumArea() => EraserShadowMinimumArea != null;
    public void ResetEraserShadowMinimumArea() => EraserShadowMinimumArea = null;

    public bool ShouldSerializeStylusPalmRejectionRadius() => StylusPalmRejectionRadius != null;
    public void ResetStylusPalmRejectionRadius() => StylusPalmRejectionRadius = null;

    public bool ShouldSerializeTouchConfidence() => TouchConfidence != null;
    public void ResetTouchConfidence() => TouchConfidence = null;

    /// <summary>
    /// Nested objects are written only when they are non-null and HasValue is true, and the ??
    /// false treats a null ScreenMask as not to be written. Reset puts in a fresh empty mask
    /// instead of null, matching the initializer, so the flat setters keep an object to write into.
    /// </summary>
    public bool ShouldSerializeScreenMask() => ScreenMask?.HasValue ?? false;
    public void ResetScreenMask() => ScreenMask = new DeviceProfileScreenMask();

    /// <summary>
    /// Same rule for the matrix: Reset creates an empty DeviceProfileMatrix3D, so the
    /// TouchTransform setters still have a target.
    /// </summary>
    public bool ShouldSerializeTransform() => Transform?.HasValue ?? false;
    public void ResetTransform() => Transform = new DeviceProfileMatrix3D();

    public bool ShouldSerializeAltTransform() => AltTransform?.HasValue ?? false;
    public void ResetAltTransform() => AltTransform = new DeviceProfileAltTransform();

    public bool ShouldSerializeTransformMode() => TransformMode != null;
    public void ResetTransformMode() => TransformMode = null;

    public bool ShouldSerializeScreenOrientation() => ScreenOrientation != null;
    public void ResetScreenOrientation() => ScreenOrientation = null;

    public bool ShouldSerializeMacTransformEnable() => MacTransformEnable != null;
    public void ResetMacTransformEnable() => MacTransformEnable = null;

    public bool ShouldSerializeRegion1Enable() => Region1Enable != null;
    public void ResetRegion1Enable() => Region1Enable = null;
    public bool ShouldSerializeRegion2Enable() => Region2Enable != null;
    public void ResetRegion2Enable() => Region2Enable = null;
    public bool ShouldSerializeRegion3Enable() => Region3Enable != null;
    public void ResetRegion3Enable() => Region3Enable = null;
    public bool ShouldSerializeRegion4Enable() => Region4Enable != null;
    public void ResetRegion4Enable() => Region4Enable = null;

    /// <summary>
    /// The region masks follow the ScreenMask rule: each one is written only when it has a value,
    /// and each Reset puts in a new empty mask.
    /// </summary>
    public bool ShouldSerializeRegion1Mask() => Region1Mask?.HasValue ?? false;
    public void ResetRegion1Mask() => Region1Mask = new DeviceProfileScreenMask();
    public bool ShouldSerializeRegion2Mask() => Region2Mask?.HasValue ?? false;
    public void ResetRegion2Mask() => Region2Mask = new DeviceProfileScreenMask();
    public bool ShouldSerializeRegion3Mask() => Region3Mask?.HasValue ?? false;
    public void ResetRegion3Mask() => Region3Mask = new DeviceProfileScreenMask();
    public bool ShouldSerializeRegion4Mask() => Region4Mask?.HasValue ?? false;
    public void ResetRegion4Mask() => Region4Mask = new DeviceProfileScreenMask();

    /// <summary>
    /// Checks the integer view, which is null exactly when CompilerOptions is null, so both views
    /// agree. Resetting through the integer setter also clears CompilerOptions.
    /// </summary>
    public bool ShouldSerializeCompilerOptionsInteger() => CompilerOptionsInteger != null;
    public void ResetCompilerOptionsInteger() => CompilerOptionsInteger = null;

    public bool ShouldSerializeMouseMode() => MouseMode != null;
    public void ResetMouseMode() => MouseMode = null;

    public bool ShouldSerializeWindowsTouchPipeEnable() => WindowsTouchPipeEnable != null;
    public void ResetWindowsTouchPipeEnable() => WindowsTouchPipeEnable = null;

    public bool ShouldSerializeWindowsTouchDataEnable() => WindowsTouchDataEnable != null;
    public void ResetWindowsTouchDataEnable() => WindowsTouchDataEnable = null;

    public bool ShouldSerializeShadowSenseTouchPipeEnable() => ShadowSenseTouchPipeEnable != null;
    public void ResetShadowSenseTouchPipeEnable() => ShadowSenseTouchPipeEnable = null;

    public bool ShouldSerializeShadowSenseTouchDataEnable() => ShadowSenseTouchDataEnable != null;
    public void ResetShadowSenseTouchDataEnable() => ShadowSenseTouchDataEnable = null;

    public bool ShouldSerializeMousePipeEnable() => MousePipeEnable != null;
    public void ResetMousePipeEnable() => MousePipeEnable = null;

    public bool ShouldSerializeMouseDataEnable() => MouseDataEnable != null;
    public void ResetMouseDataEnable() => MouseDataEnable = null;

    public bool ShouldSerializeMouseRightClickEnable() => MouseRightClickEnable != null;
    public void ResetMouseRightClickEnable() => MouseRightClickEnable = null;

    public bool ShouldSerializeMouseMoveTrackModeEnable() => MouseMoveTrackModeEnable != null;
    public void ResetMouseMoveTrackModeEnable() => MouseMoveTrackModeEnable = null;

    public bool ShouldSerializeMouseRightClickSensitivity() => MouseRightClickSensitivity != null;
    public void ResetMouseRightClickSensitivity() => MouseRightClickSensitivity = null;
    public bool ShouldSerializeMouseDeadband() => MouseDeadband != null;
    public void ResetMouseDeadband() => MouseDeadband = null;

    public bool ShouldSerializeHoverThreshold() => HoverThreshold != null;
    public void ResetHoverThreshold() => HoverThreshold = null;

    #endregion

    #region Ignored serialization helper methods

    /// <summary>
    /// The flat bridge properties are never written: ShouldSerialize always returns false whatever
    /// the nested values hold. Reset does nothing because the data lives in the nested objects, and
    /// their own Reset methods clear it.
    /// </summary>
    public bool ShouldSerializeTopMask() => false;
    public void ResetTopMask() { }
    public bool ShouldSerializeLeftMask() => false;
    public void ResetLeftMask() { }
    public bool ShouldSerializeRightMask() => false;
    public void ResetRightMask() { }
    public bool ShouldSerializeBottomMask() => false;
    public void ResetBottomMask() { }
    /// <summary>
    /// Region bridges never appear in output either. Their values are written only inside the
    /// RegionNMask elements.
    /// </summary>
    public bool ShouldSerializeRegionMaskTop1() => false;
    public void ResetRegionMaskTop1() { }
    public bool ShouldSerializeRegionMaskLeft1() => false;
    public void ResetRegionMaskLeft1() { }
    public bool ShouldSerializeRegionMaskBottom1() => false;
    public void ResetRegionMaskBottom1() { }
    public bool ShouldSerializeRegionMaskRight1() => false;
    public void ResetRegionMaskRight1() { }
    public bool ShouldSerializeRegionMaskTop2() => false;
    public void ResetRegionMaskTop2() { }
    public bool ShouldSerializeRegionMaskLeft2() => false;
    public void ResetRegionMaskLeft2() { }
    public bool ShouldSerializeRegionMaskBottom2() => false;
    public void ResetRegionMaskBottom2() { }
    public bool ShouldSerializeRegionMaskRight2() => false;
    public void ResetRegionMaskRight2() { }
    public bool ShouldSerializeRegionMaskTop3() => false;
    public void ResetRegionMaskTop3() { }
    public bool ShouldSerializeRegionMaskLeft3() => false;
    public void ResetRegionMaskLeft3() { }
    public bool ShouldSerializeRegionMaskBottom3() => false;
    public void ResetRegionMaskBottom3() { }
    public bool ShouldSerializeRegionMaskRight3() => false;
    public void ResetRegionMaskRight3() { }
    public bool ShouldSerializeRegionMaskTop4() => false;
    public void ResetRegionMaskTop4() { }
    public bool ShouldSerializeRegionMaskLeft4() => false;
    public void ResetRegionMaskLeft4() { }
    public bool ShouldSerializeRegionMaskBottom4() => false;
    public void ResetRegionMaskBottom4() { }
    public bool ShouldSerializeRegionMaskRight4() => false;
    public void ResetRegionMaskRight4() { }
    /// <summary>
    /// Matrix entries appear in output only inside the Transform element, never as flat
    /// TouchTransform elements.
    /// </summary>
    public bool ShouldSerializeTouchTransformM11() => false;
    public void ResetTouchTransformM11() { }
    public bool ShouldSerializeTouchTransformM12() => false;
    public void ResetTouchTransformM12() { }
    public bool ShouldSerializeTouchTransformM13() => false;
    public void ResetTouchTransformM13() { }
    public bool ShouldSerializeTouchTransformM21() => false;
    public void ResetTouchTransformM21() { }
    public bool ShouldSerializeTouchTransformM22() => false;
    public void ResetTouchTransformM22() { }
    public bool ShouldSerializeTouchTransformM23() => false;
    public void ResetTouchTransformM23() { }
    public bool ShouldSerializeTouchTransformM31() => false;
    public void ResetTouchTransformM31() { }
    public bool ShouldSerializeTouchTransformM32() => false;
    public void ResetTouchTransformM32() { }
    public bool ShouldSerializeTouchTransformM33() => false;
    public void ResetTouchTransformM33() { }
    /// <summary>
    /// Gain and offset entries appear in output only inside the AltTransform element.
    /// </summary>
    public bool ShouldSerializeTouchPositionGainX() => false;
    public void ResetTouchPositionGainX() { }
    public bool ShouldSerializeTouchPositionGainY() => false;
    public void ResetTouchPositionGainY() { }
    public bool ShouldSerializeTouchPositionOffsetX() => false;
    public void ResetTouchPositionOffsetX() { }
    public bool ShouldSerializeTouchPositionOffsetY() => false;
    public void ResetTouchPositionOffsetY() { }

    #endregion
}
