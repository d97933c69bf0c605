using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ShadowSense.Models
{
    /// <summary>
    /// The XML root element is "Device" in the given namespace; renaming it or changing the
    /// namespace stops existing saved files from loading, and the XmlElement names below are
    /// likewise part of that stored format.
    /// </summary>
    [XmlRoot(ElementName = "Device", Namespace = "urn:mtdiagnostic_app", IsNullable = true)]
    [Serializable]
    public class DeviceSettings : ICloneable
    {
        /// <summary>
        /// Gets or sets the usb boot delay in milliseconds.
        /// </summary>
        /// <value>
        /// The usb boot delay.
        /// </value>
        public byte UsbBootDelay { get; set; } = 0;

        /// <summary>
        /// Gets or sets the new touch delay in milliseconds.
        /// </summary>
        /// <value>
        /// The new touch delay.
        /// </value>
        public byte NewTouchDelay { get; set; } = 0;

        /// <summary>
        /// Gets or sets the touch separation threshold.
        /// </summary>
        /// <value>
        /// The touch separation threshold.
        /// </value>
        public byte SeparationThreshold { get; set; } = 5;

        /// <summary>
        /// Gets or sets the height of the p2p filter 
        /// </summary>
        /// <value>
        /// The size of the filter.
        /// </value>
        public byte MaximumShadow { get; set; } = 0x14;

        /// <summary>
        /// Gets or sets the depth of the p2p filter 
        /// </summary>
        /// <value>
        /// The size of the filter.
        /// </value>
        public byte MinimumShadow { get; set; } = 2;

        /// <summary>
        /// Gets or sets the width of the p2p filter
        /// </summary>
        /// <value>
        /// The size of the filter.
        /// </value>
        public byte FilterSize { get; set; } = 0x0A;

        /// <summary>
        /// Gets or sets the duration of the background calibration.
        /// </summary>
        /// <value>
        /// The duration of the background calibration.
        /// </value>
        public byte CalibrationPeriod { get; set; } = 0x64;
        
        /// <summary>
        /// Gets or sets the speed of the background recovery percent
        /// </summary>
        /// <value>
        /// The speed of the background recovery.
        /// </value>
        public byte RecoverySpeed { get; set; } = 0x04;

        /// <summary>
        /// Gets or sets the duration of the finger up debounce
        /// </summary>
        public byte FilterDepth { get; set; } = 20;

        /// <summary>
        /// Gets or sets the frequency of the IR signal in kHz
        /// </summary>
        public byte IRFrequency { get; set; } = 0;

        /// <summary>
        /// Gets or sets the smallest stylus shadow.
        /// </summary>
        public byte StylusUpThreshold { get; set; } = 0;

        /// <summary>
        /// Touch reject enable, lets the user enable/disable the auto touch rejection
        /// </summary>
        public bool TouchRejectEnable { get; set; }

        /// <summary>
        /// Gets or sets the minimum touch reject.
        /// </summary>
        /// <value>
        /// The touch reject.
        /// </value>
        [XmlElement("TouchRejectMinArea", Type = typeof(ushort))]
        public ushort TouchRejectMinimumArea { get; set; } = 0;

        /// <summary>
        /// Gets or sets the maximum touch reject.
        /// </summary>
        /// <value>
        /// The touch reject.
        /// </value>
        [XmlElement("TouchRejectMaxArea", Type = typeof(ushort))]
        public ushort TouchRejectMaximumArea { get; set; } = 10500;

        /// <summary>
        /// Used for accessing/modifying the compiler options in integer format,
        /// designed for serialization
        /// </summary>
        [XmlElement("CompilerOptions", Type = typeof(int))]
        [JsonProperty("CompilerOptions")]
        public int CompilerOptionsInteger
        {
            // The getter and setter both pass through byte, so only the low eight bits of
            // CompilerState are stored; a value of 0x1FF written here reads back as 0xFF, and any
            // flag above bit 7 is dropped on save and load.
            get => (byte) CompilerOptions;
            // Casting the int to byte first truncates silently: 300 becomes 44 rather than
            // throwing, so out-of-range input from XML or JSON yields a different flag set instead
            // of an error.
            set => CompilerOptions = (CompilerState) (byte) value;
        }

        /// <summary>
        /// Used for accessing/modifying the compiler options in CompilerState flag format
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public CompilerState CompilerOptions { get; set; } = CompilerState.Win7Support
                                           | CompilerState.MouseSupport
                                           | CompilerState.ReadoutProtect
                                           | CompilerState.BackgroundCalibration
                                           | CompilerState.TsenseEnable
                                           | CompilerState.WatchdogEnable
                                           | CompilerState.FilterData;


        /// <summary>
        /// Maximum touch confidence, this number is subtracted from 100 and if the touch region has a confidence value less than this number then
        /// the touch is discared. 10 is a pretty high setting - don't use 0 under any circumstance.
        /// </summary>
        public byte TouchConfidence { get; set; } = 90;


        /// <summary>
        /// Gets or sets the touch frame scan time when in idle mode.
        /// </summary>
        /// <value>
        /// The frame time in idle mode.
        /// </value>
        public ushort IdleModeFrameTime { get; set; } = 100;

        /// <summary>
        /// Gets or sets the led power when in idle mode.
        /// </summary>
        /// <value>
        /// The led power in idle mode.
        /// </value>
        [XmlElement("IdleModeBrightness", Type = typeof(byte))]
        public byte IdleModeLedBrightness { get; set; } = 50;

        /// <summary>
        /// Gets or sets the touch frame scan time when in active mode.
        /// </summary>
        /// <value>
        /// The frame time in active mode.
        /// </value>
        public byte ActiveModeFrameTime { get; set; } = 10;

        /// <summary>
        /// Gets or sets the led power when in active mode.
        /// </summary>
        /// <value>
        /// The led power in active mode.
        /// </value>
        [XmlElement("ActiveModeBrightness", Type = typeof(byte))]
        public byte ActiveModeLedBrightness { get; set; } = 100;

        /// <summary>
        /// Gets or sets a value indicating whether [Windows touch data enable]
        /// i.e. if the current firmware we are running has a report
        /// to enable/disable touch reporting
        /// </summary>
        [XmlElement("TouchWindowsEnableData", Type = typeof(bool))]
        public bool WindowsTouchDataEnable { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [windows support enable pipe].
        /// i.e. if the user wishes to use touch windows support by enabling it in
        /// the device settings.
        /// </summary>
        [XmlElement("TouchWindowsEnablePipe", Type = typeof(bool))]
        public bool WindowsTouchPipeEnable { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [ShadowSense touch data enable]
        /// i.e. if the current firmware we are running has a report
        /// to enable/disable touch reporting
        /// </summary>
        [XmlElement("TouchTelreroEnableData", Type = typeof(bool))]
        public bool ShadowSenseTouchDataEnable { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [ShadowSense support enable pipe].
        /// i.e. if the user wishes to use touch windows support by enabling it in
        /// the device settings.
        /// </summary>
        [XmlElement("TouchTelreroEnablePipe", Type = typeof(bool))]
        public bool ShadowSenseTouchPipeEnable { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [mouse data enable]
        /// i.e. if the current firmware we are running has a report
        /// to enable/disable mouse reporting
        /// </summary>
        [XmlElement("MouseEnableData", Type = typeof(bool))]
        public bool MouseDataEnable { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [mouse section enable pipe].
        /// i.e. if the user wishes to use mouse mode by enabling it in the
        /// user settings.
        /// </summary>
        [XmlElement("MouseEnablePipe", Type = typeof(bool))]
        public bool MousePipeEnable { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [mouse right click enable].
        /// </summary>
        public bool MouseRightClickEnable { get; set; } = true;

        /// <summary>
        /// Gets or sets the mouse right click sensitivity (0=strictest, 3=flakiest)
        /// </summary>
        /// <value>
        /// The mouse right click sensitivity.
        /// </value>
        public byte MouseRightClickSensitivity { get; set; } = 2;

        /// <summary>
        /// Gets or sets the mouse deadband.
        /// </summary>
        /// <value>
        /// The mouse deadband.
        /// </value>
        [XmlElement("MouseDeadBand", Type = typeof(byte))]
        public byte MouseDeadband { get; set; } = 10;

        /// <summary>
        /// Gets or sets the mouse mode.
        /// </summary>
        /// <value>
        /// The mouse mode.
        /// </value>
        public MouseMode MouseMode { get; set; } = MouseMode.Normal;

        /// <summary>
        /// Gets or sets a value indicating whether the mouse move track mode is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the mouse move track mode is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool MouseMoveTrackModeEnable { get; set; } = true;

        /// <summary>
        /// Gets or sets the minimum stylus surface shadow.
        /// </summary>
        public byte HoverThreshold { get; set; } = 10;

        /// <summary>
        /// Gets or sets a value indicating whether the stylus is enabled.
        /// </summary>
        [XmlElement("StylusEnabled", Type = typeof(bool))]
        public bool StylusEnable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the eraser is enabled.
        /// </summary>
        [XmlElement("EraserEnabled", Type = typeof(bool))]
        public bool EraserEnable { get; set; }

        /// <summary>
        /// Gets or sets the maximum stylus area.
        /// </summary>
        [XmlElement("StylusMaxArea", Type = typeof(ushort))]
        public ushort StylusMaximumArea { get; set; } = 40;

        /// <summary>
        /// Gets or sets the minimum stylus area.
        /// </summary>
        [XmlElement("StylusMinArea", Type = typeof(ushort))]
        public ushort StylusMinimumArea { get; set; } = 0;

        /// <summary>
        /// Gets or sets the maximum eraser area.
        /// </summary>
        [XmlElement("EraserMaxArea", Type = typeof(ushort))]
        public ushort EraserMaximumArea { get; set; } = 500;

        /// <summary>
        /// Gets or sets the minimum eraser area.
        /// </summary>
        [XmlElement("EraserMinArea", Type = typeof(ushort))]
        public ushort EraserMinimumArea { get; set; } = 200;

        /// <summary>
        /// Gets or sets the water reject mode.
        /// </summary>
        /// <value>
        /// The water reject mode.
        /// </value>
        public WaterRejectMode WaterRejectMode { get; set; }

        /// <summary>
        /// Gets or sets the amount to reject water. 
        /// </summary>
        /// <value>
        /// The amount to reject water
        /// </value>
        public byte WaterRejectAmount { get; set; } = 50;

        /// <summary>
        /// Gets or sets the water maximum shadow.
        /// </summary>
        [XmlElement("WaterShadowMaxArea", Type = typeof(ushort))]
        public ushort WaterShadowMaximumArea { get; set; } = 50;

        /// <summary>
        /// Gets or sets the water minimum shadow.
        /// </summary>
        [XmlElement("WaterShadowMinArea", Type = typeof(ushort))]
        public ushort WaterShadowMinimumArea { get; set; } = 10;

        /// <summary>
        /// Gets or sets the stylus maximum shadow.
        /// </summary>
        [XmlElement("StylusShadowMaxArea", Type = typeof(ushort))]
        public ushort StylusShadowMaximumArea { get; set; } = 40;

        /// <summary>
        /// Gets or sets the minimum stylus shadow.
        /// </summary>
        [XmlElement("StylusShadowMinArea", Type = typeof(ushort))]
        public ushort StylusShadowMinimumArea { get; set; } = 2;

        /// <summary>
        /// Gets or sets the eraser maximum shadow.
        /// </summary>
        [XmlElement("EraserShadowMaxArea", Type = typeof(ushort))]
        public ushort EraserShadowMaximumArea { get; set; } = 40;

        /// <summary>
        /// Gets or sets the minimum eraser shadow.
        /// </summary>
        [XmlElement("EraserShadowMinArea", Type = typeof(ushort))]
        public ushort EraserShadowMinimumArea { get; set; } = 2;

        /// <summary>
        /// The radius in square physical pixels around an active stylus in idle mode where finger touches are ignored
        /// rounded to the nearest frametime,
        /// i.e. if you enter 123 as a number, the firmware will truncate to 123 / 100 * 100 = 100
        /// </summary>
        public ushort StylusPalmRejectionRadius { get; set; } = 100;

        /// <summary>
        /// This will return the screen mask of the device
        /// </summary>
        public ScreenMask ScreenMask { get; set; }

        /// <summary>
        /// Gets or sets whether to use the normal transform to deal with monitor orientation
        /// </summary>
        public bool TransformMode { get; set; }

        /// <summary>
        /// Gets or sets whether to use the mac transform to deal with monitor orientation
        /// </summary>
        public bool MacTransformEnable { get; set; }

        /// <summary>
        /// Gets or sets the screen orientation.
        /// </summary>
        /// <value>
        /// The screen orientation.
        /// </value>
        public ScreenOrientation ScreenOrientation { get; set; }

        /// <summary>
        /// This is the 3d transformation matrix that is sent to the device, but we allow for the
        /// bounds check of the XML parser
        /// </summary>
        public DeviceSettingsMatrix3D Transform { get; set; }

        /// <summary>
        /// Gets or sets the alt transform, only used in rare cases.
        /// </summary>
        /// <value>
        /// The alt transform.
        /// </value>
        public AltTransform AltTransform { get; set; }

        /// <summary>
        /// Region1 mask enable, lets the user enable/disable a smal bezel around the device
        /// </summary>
        [XmlElement("RegionEnabled1", Type = typeof(bool))]
        public bool Region1Enable { get; set; }

        /// <summary>
        /// Gets or sets the region1 screen mask.
        /// </summary>
        /// <value>
        /// The region1 screen mask.
        /// </value>
        public ScreenMask Region1Mask { get; set; } = new ScreenMask();

        /// <summary>
        /// Region2 mask enable, lets the user enable/disable a smal bezel around the device
        /// </summary>
        [XmlElement("RegionEnabled2", Type = typeof(bool))]
        public bool Region2Enable { get; set; }

        /// <summary>
        /// Gets or sets the Region2 screen mask.
        /// </summary>
        /// <value>
        /// The Region2 screen mask.
        /// </value>
        public ScreenMask Region2Mask { get; set; } = new ScreenMask();

        /// <summary>
        /// Region3 mask enable, lets the user enable/disable a smal bezel around the device
        /// </summary>
        [XmlElement("RegionEnabled3", Type = typeof(bool))]
        public bool Region3Enable { get; set; }

        /// <summary>
        /// Gets or sets the Region3 screen mask.
        /// </summary>
        /// <value>
        /// The Region3 screen mask.
        /// </value>
        public ScreenMask Region3Mask { get; set; } = new ScreenMask();

        /// <summary>
        /// Region4 mask enable, lets the user enable/disable a smal bezel around the device
        /// </summary>
        [XmlElement("RegionEnabled4", Type = typeof(bool))]
        public bool Region4Enable { get; set; }

        /// <summary>
        /// Gets or sets the Region4 screen mask.
        /// </summary>
        /// <value>
        /// The Region4 screen mask.
        /// </value>
        public ScreenMask Region4Mask { get; set; } = new ScreenMask();

        /// <summary>
        /// Gets or sets the amount of allowed touches in Region1
        /// </summary>
        public byte Region1TouchesAllowed { get; set; }

        /// <summary>
        /// Gets or sets the amount of allowed touches in Region2
        /// </summary>
        public byte Region2TouchesAllowed { get; set; }

        /// <summary>
        /// Gets or sets the amount of allowed touches in Region3
        /// </summary>
        public byte Region3TouchesAllowed { get; set; }

        /// <summary>
        /// Gets or sets the amount of allowed touches in Region4
        /// </summary>
        public byte Region4TouchesAllowed { get; set; }

        /// <summary>
        /// Gets or sets the time in which the device goes idle in TRUNCATED seconds
        /// for example 1299 seconds is 12 seconds
        /// </summary>
        [XmlElement("IdleModeIdleTime", Type = typeof(ushort))]
        public ushort IdleModeTimeUntilIdle { get; set; }

        /// <summary>
        /// This object contains the settings for communicating with the auxiliary
        /// ports on the device
        /// </summary>
        public AuxiliaryPortData PortData { get; set; } =
            new AuxiliaryPortData
            {
                Port1 = new AuxiliaryPort {
                    Enable = false,
                    Function = AuxPortFunction.None,
                    TouchFlag = false,
                    ShapeFlag = false,
                    KeepAliveFlag = false,
                    CustomFlag = false,
                    CustomField = 0,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    DataBits = DataBits.Seven,
                    BaudRate = 115200},
                Port2 = new AuxiliaryPort { 
                    Enable = false,
                    Function = AuxPortFunction.None,
                    TouchFlag = false,
                    ShapeFlag = false,
                    KeepAliveFlag = false,
                    CustomFlag = false,
                    CustomField = 0,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    DataBits = DataBits.Seven,
                    BaudRate = 115200},
                GpioEnable = false,
                GpioRx = new GpioPort { UartFunction = GpioFunction.Disabled },
                GpioTx = new GpioPort { UartFunction = GpioFunction.Disabled },
                GpioSel = new GpioPort { UartFunction = GpioFunction.Disabled }
            };

        /// <summary>
        /// Gets or sets a list of virtual buttons.
        /// </summary>
        /// <value>
        /// The virtual button data list.
        /// </value>
        public List<VirtualButtonData> VirtualButtonDataList { get; set; } = new List<VirtualButtonData>();

        /// <summary>
        /// The predetermined profiles in the system,
        /// we currently only support USB plugged in and running on battery
        /// </summary>
        [XmlArray("Profiles")]
        [XmlArrayItem("Profile", Type = typeof(DeviceProfile))]
        public List<DeviceProfile> Profiles { get; set; } = new List<DeviceProfile>();

        /// <summary>
        /// The extra eraser settings, these are additional settings to the regular eraser settings,
        /// they are matching on importance - a filled parameter will replace its counterpart in the main eraser settings,
        /// thus allowing separate eraser buttons to be mapped on one user
        /// </summary>
        [XmlArray("ExtraEraserSettings")]
        [XmlArrayItem("Eraser", Type = typeof(EraserSettings))]
        public List<EraserSettings> ExtraEraserSettings { get; set; } = new List<EraserSettings>();

        /// <summary>
        /// Additional stylus settings, similar to extra eraser settings
        /// </summary>
        [XmlArray("ExtraStylusSettings")]
        [XmlArrayItem("Stylus", Type = typeof(StylusSettings))]
        public List<StylusSettings> ExtraStylusSettings { get; set; } = new List<StylusSettings>();

        /// <summary>
        /// Default Constructor
        /// </summary>
        public DeviceSettings()
        {
            // These are set in the constructor so a new instance never has null mask or transform
            // objects; the XML and JSON readers build through this constructor before they assign
            // values.
            ScreenMask = new ScreenMask();
            Transform = new DeviceSettingsMatrix3D();
            AltTransform = new AltTransform();
        }

        /// <summary>
        /// Creates a copy of the current settings.
        /// </summary>
        /// <returns></returns>
        public DeviceSettings Clone()
        {
            /* First clone all the extra stylus, extra eraser and 
             * profile settings (to avoid assigning objects as new references)
             */

            // Profiles
            List<DeviceProfile> profilesClone = null;
            // Profiles is deep-copied entry by entry so that edits to the copy do not reach this
            // object; null entries are dropped and a null list remains null.
            if (Profiles != null)
            {
                profilesClone = new List<DeviceProfile>();
                foreach (var profile in Profiles)
                {
                    if (profile != null)
                        profilesClone.Add(profile.Clone());
                }
            }

            // Extra Eraser Settings
            List<EraserSettings> extraEraserSettingsClone = null;
            // The same rule applies here as for Profiles: deep copy, null entries skipped, null
            // list kept as null.
            if (ExtraEraserSettings != null)
            {
                extraEraserSettingsClone = new List<EraserSettings>();
                foreach (var eraserSetting in ExtraEraserSettings)
                {
                    if (eraserSetting != null)
                        extraEraserSettingsClone.Add(eraserSetting.Clone());
                }
            }

            // Extra Stylus Settings
            List<StylusSettings> extraStylusSettingsClone = null;
            // The same rule applies to the stylus list: deep copy, null entries skipped, null list
            // kept as null.
            if (ExtraStylusSettings != null)
            {
                extraStylusSettingsClone = new List<StylusSettings>();
                foreach (var stylusSetting in ExtraStylusSettings)
                {
                    if (stylusSetting != null)
                        extraStylusSettingsClone.Add(stylusSetting.Clone());
                }
            }

            /* Return a new object containing a copy of all the values
             * of this object.
             */
            return new DeviceSettings()
            {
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
                Region1TouchesAllowed = Region1TouchesAllowed,
                Region2TouchesAllowed = Region2TouchesAllowed,
                Region3TouchesAllowed = Region3TouchesAllowed,
                Region4TouchesAllowed = Region4TouchesAllowed,

                PortData = PortData?.Clone(),
                VirtualButtonDataList = VirtualButtonDataList?.Select(b => b?.Clone()).ToList(),
                CompilerOptions = CompilerOptions,

                Profiles = profilesClone,
                ExtraEraserSettings = extraEraserSettingsClone,
                ExtraStylusSettings = extraStylusSettingsClone
            };
        }

        /// <summary>
        /// ICloneable interface implementation
        /// </summary>
        /// <returns></returns>
        object ICloneable.Clone()
        {
            // The explicit interface member returns the strongly typed copy, so both paths produce
            // the same result.
            return Clone();
        }

        /// <summary>
        /// Get the profile settings for the current profile
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public DeviceSettings GetProfileSettings(string name)
        {
            // Profile names match case-insensitively under the current culture, and the first
            // match wins if names repeat. When no profile matches, or Profiles is null, the null
            // is handed on and the default profile is used.
            var profile = Profiles?.FirstOrDefault(p => String.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));

            // A name that is not found produces the same result as asking for the default profile,
            // so a misspelt name does not raise an error.
            return GetProfileSettings(profile);
        }

        /// <summary>
        /// Get the profile settings for the current profile
        /// </summary>
        /// <param name="profile"></param>
        /// <returns></returns>
        public DeviceSettings GetProfileSettings(DeviceProfile profile)
        {
            // Return a new object containing a copy of all the values
            // of this object.
            var profileSettings = new DeviceSettings();

            // If the parameter is null, use the default profile
            profile = profile ?? DeviceProfile.Default;

            // Each nullable profile field acts as an override: a non-null value wins, null falls
            // back to this object's value. The casts only run after the null check, so they cannot
            // throw.
            if (profile.UsbBootDelay != null) profileSettings.UsbBootDelay = (byte)profile.UsbBootDelay;
            else profileSettings.UsbBootDelay = UsbBootDelay;

            if (profile.NewTouchDelay != null) profileSettings.NewTouchDelay = (byte)profile.NewTouchDelay;
            else profileSettings.NewTouchDelay = NewTouchDelay;

            if (profile.SeparationThreshold != null) profileSettings.SeparationThreshold = (byte)profile.SeparationThreshold;
            else profileSettings.SeparationThreshold = SeparationThreshold;

            if (profile.MaximumShadow != null) profileSettings.MaximumShadow = (byte)profile.MaximumShadow;
            else profileSettings.MaximumShadow = MaximumShadow;

            if (profile.MinimumShadow != null) profileSettings.MinimumShadow = (byte)profile.MinimumShadow;
            else profileSettings.MinimumShadow = MinimumShadow;

            if (profile.FilterSize != null) profileSettings.FilterSize = (byte)profile.FilterSize;
            else profileSettings.FilterSize = FilterSize;

            if (profile.CalibrationPeriod != null) profileSettings.CalibrationPeriod = (byte)profile.CalibrationPeriod;
            else profileSettings.CalibrationPeriod = CalibrationPeriod;

            if (profile.RecoverySpeed != null) profileSettings.RecoverySpeed = (byte)profile.RecoverySpeed;
            else profileSettings.RecoverySpeed = RecoverySpeed;

            if (profile.FilterDepth != null) profileSettings.FilterDepth = (byte)profile.FilterDepth;
            else profileSettings.FilterDepth = FilterDepth;

            // Compiler options are never taken from the profile; every profile inherits the base
            // flags unchanged.
            profileSettings.CompilerOptions = CompilerOptions;

            if (profile.TouchRejectEnable != null) profileSettings.TouchRejectEnable = (bool)profile.TouchRejectEnable;
            else profileSettings.TouchRejectEnable = TouchRejectEnable;

            if (profile.TouchRejectMinimumArea != null) profileSettings.TouchRejectMinimumArea = (ushort)profile.TouchRejectMinimumArea;
            else profileSettings.TouchRejectMinimumArea = TouchRejectMinimumArea;

            if (profile.TouchRejectMaximumArea != null) profileSettings.TouchRejectMaximumArea = (ushort)profile.TouchRejectMaximumArea;
            else profileSettings.TouchRejectMaximumArea = TouchRejectMaximumArea;

            if (profile.ActiveModeLedBrightness != null) profileSettings.ActiveModeLedBrightness = (byte)profile.ActiveModeLedBrightness;
            else profileSettings.ActiveModeLedBrightness = ActiveModeLedBrightness;

            if (profile.ActiveModeFrameTime != null) profileSettings.ActiveModeFrameTime = (byte)profile.ActiveModeFrameTime;
            else profileSettings.ActiveModeFrameTime = ActiveModeFrameTime;

            if (profile.IdleModeTimeUntilIdle != null) profileSettings.IdleModeTimeUntilIdle = (ushort)profile.IdleModeTimeUntilIdle;
            else profileSettings.IdleModeTimeUntilIdle = IdleModeTimeUntilIdle;

            if (profile.IdleModeLedBrightness != null) profileSettings.IdleModeLedBrightness = (byte)profile.IdleModeLedBrightness;
            else profileSettings.IdleModeLedBrightness = IdleModeLedBrightness;

            if (profile.IdleModeFrameTime != null) profileSettings.IdleModeFrameTime = (ushort)profile.IdleModeFrameTime;
            else profileSettings.IdleModeFrameTime = IdleModeFrameTime;

            if (profile.MouseMode != null) profileSettings.MouseMode = (MouseMode)profile.MouseMode;
            else profileSettings.MouseMode = MouseMode;

            if (profile.WindowsTouchPipeEnable != null) profileSettings.WindowsTouchPipeEnable = (bool)profile.WindowsTouchPipeEnable;
            else profileSettings.WindowsTouchPipeEnable = WindowsTouchPipeEnable;

            if (profile.WindowsTouchDataEnable != null) profileSettings.WindowsTouchDataEnable = (bool)profile.WindowsTouchDataEnable;
            else profileSettings.WindowsTouchDataEnable = WindowsTouchDataEnable;

            if (profile.ShadowSenseTouchPipeEnable != null) profileSettings.ShadowSenseTouchPipeEnable = (bool)profile.ShadowSenseTouchPipeEnable;
            else profileSettings.ShadowSenseTouchPipeEnable = ShadowSenseTouchPipeEnable;

            if (profile.ShadowSenseTouchDataEnable != null) profileSettings.ShadowSenseTouchDataEnable = (bool)profile.ShadowSenseTouchDataEnable;
            else profileSettings.ShadowSenseTouchDataEnable = ShadowSenseTouchDataEnable;

            if (profile.MousePipeEnable != null) profileSettings.MousePipeEnable = (bool)profile.MousePipeEnable;
            else profileSettings.MousePipeEnable = MousePipeEnable;

            if (profile.MouseDataEnable != null) profileSettings.MouseDataEnable = (bool)profile.MouseDataEnable;
            else profileSettings.MouseDataEnable = MouseDataEnable;

            if (profile.MouseRightClickEnable != null) profileSettings.MouseRightClickEnable = (bool)profile.MouseRightClickEnable;
            else profileSettings.MouseRightClickEnable = MouseRightClickEnable;

            if (profile.MouseMoveTrackModeEnable != null) profileSettings.MouseMoveTrackModeEnable = (bool)profile.MouseMoveTrackModeEnable;
            else profileSettings.MouseMoveTrackModeEnable = MouseMoveTrackModeEnable;

            if (profile.MouseRightClickSensitivity != null) profileSettings.MouseRightClickSensitivity = (byte)profile.MouseRightClickSensitivity;
            else profileSettings.MouseRightClickSensitivity = MouseRightClickSensitivity;

            if (profile.MouseDeadband != null) profileSettings.MouseDeadband = (byte)profile.MouseDeadband;
            else profileSettings.MouseDeadband = MouseDeadband;

            if (profile.HoverThreshold != null) profileSettings.HoverThreshold = (byte)profile.HoverThreshold;
            else profileSettings.HoverThreshold = HoverThreshold;

            if (profile.StylusEnable != null) profileSettings.StylusEnable = (bool)profile.StylusEnable;
            else profileSettings.StylusEnable = StylusEnable;

            if (profile.EraserEnable != null) profileSettings.EraserEnable = (bool)profile.EraserEnable;
            else profileSettings.EraserEnable = EraserEnable;

            if (profile.StylusMaximumArea != null) profileSettings.StylusMaximumArea = (ushort)profile.StylusMaximumArea;
            else profileSettings.StylusMaximumArea = StylusMaximumArea;

            if (profile.StylusMinimumArea != null) profileSettings.StylusMinimumArea = (ushort)profile.StylusMinimumArea;
            else profileSettings.StylusMinimumArea = StylusMinimumArea;

            if (profile.EraserMaximumArea != null) profileSettings.EraserMaximumArea = (ushort)profile.EraserMaximumArea;
            else profileSettings.EraserMaximumArea = EraserMaximumArea;

            if (profile.EraserMinimumArea != null) profileSettings.EraserMinimumArea = (ushort)profile.EraserMinimumArea;
            else profileSettings.EraserMinimumArea = EraserMinimumArea;

            if (profile.WaterRejectMode != null) profileSettings.WaterRejectMode = (WaterRejectMode)profile.WaterRejectMode;
            else profileSettings.WaterRejectMode = WaterRejectMode;

            if (profile.WaterRejectAmount != null) profileSettings.WaterRejectAmount = (byte)profile.WaterRejectAmount;
            else profileSettings.WaterRejectAmount = WaterRejectAmount;

            if (profile.WaterShadowMinimumArea != null) profileSettings.WaterShadowMinimumArea = (ushort)profile.WaterShadowMinimumArea;
            else profileSettings.WaterShadowMinimumArea = WaterShadowMinimumArea;

            if (profile.WaterShadowMaximumArea != null) profileSettings.WaterShadowMaximumArea = (ushort)profile.WaterShadowMaximumArea;
            else profileSettings.WaterShadowMaximumArea = WaterShadowMaximumArea;

            if (profile.StylusShadowMinimumArea != null) profileSettings.StylusShadowMinimumArea = (ushort)profile.StylusShadowMinimumArea;
            else profileSettings.StylusShadowMinimumArea = StylusShadowMinimumArea;

            if (profile.StylusShadowMaximumArea != null) profileSettings.StylusShadowMaximumArea = (ushort)profile.StylusShadowMaximumArea;
            else profileSettings.StylusShadowMaximumArea = StylusShadowMaximumArea;

            if (profile.EraserShadowMinimumArea != null) profileSettings.EraserShadowMinimumArea = (ushort)profile.EraserShadowMinimumArea;
            else profileSettings.EraserShadowMinimumArea = EraserShadowMinimumArea;

            if (profile.EraserShadowMaximumArea != null) profileSettings.EraserShadowMaximumArea = (ushort)profile.EraserShadowMaximumArea;
            else profileSettings.EraserShadowMaximumArea = EraserShadowMaximumArea;

            if (profile.StylusPalmRejectionRadius != null) profileSettings.StylusPalmRejectionRadius = (ushort)profile.StylusPalmRejectionRadius;
            else profileSettings.StylusPalmRejectionRadius = StylusPalmRejectionRadius;

            if (profile.IRFrequency != null) profileSettings.IRFrequency = (byte)profile.IRFrequency;
            else profileSettings.IRFrequency = IRFrequency;

            if (profile.StylusUpThreshold != null) profileSettings.StylusUpThreshold = (byte)profile.StylusUpThreshold;
            else profileSettings.StylusUpThreshold = StylusUpThreshold;

            if (profile.TouchConfidence != null) profileSettings.TouchConfidence = (byte)profile.TouchConfidence;
            else profileSettings.TouchConfidence = TouchConfidence;

            // Masks and transforms are merged field by field, so a profile may override a single
            // edge or matrix cell while the rest comes from the base values.
            profileSettings.ScreenMask = GetProfileScreenMask(ScreenMask, profile.ScreenMask);

            if (profile.TransformMode != null) profileSettings.TransformMode = (bool)profile.TransformMode;
            else profileSettings.TransformMode = TransformMode;

            if (profile.MacTransformEnable != null) profileSettings.MacTransformEnable = (bool)profile.MacTransformEnable;
            else profileSettings.MacTransformEnable = MacTransformEnable;

            if (profile.ScreenOrientation != null) profileSettings.ScreenOrientation = (ScreenOrientation)profile.ScreenOrientation;
            else profileSettings.ScreenOrientation = ScreenOrientation;

            profileSettings.Transform = GetProfileTransform(Transform, profile.Transform);

            profileSettings.AltTransform = GetProfileAltTransform(AltTransform, profile.AltTransform);

            if (profile.Region1Enable != null) profileSettings.Region1Enable = (bool)profile.Region1Enable;
            else profileSettings.Region1Enable = Region1Enable;

            if (profile.Region2Enable != null) profileSettings.Region2Enable = (bool)profile.Region2Enable;
            else profileSettings.Region2Enable = Region2Enable;

            if (profile.Region3Enable != null) profileSettings.Region3Enable = (bool)profile.Region3Enable;
            else profileSettings.Region3Enable = Region3Enable;

            if (profile.Region4Enable != null) profileSettings.Region4Enable = (bool)profile.Region4Enable;
            else profileSettings.Region4Enable = Region4Enable;

            profileSettings.Region1Mask = GetProfileScreenMask(Region1Mask, profile.Region1Mask);

            profileSettings.Region2Mask = GetProfileScreenMask(Region2Mask, profile.Region2Mask);

            profileSettings.Region3Mask = GetProfileScreenMask(Region3Mask, profile.Region3Mask);

            profileSettings.Region4Mask = GetProfileScreenMask(Region4Mask, profile.Region4Mask);

            profileSettings.Region1TouchesAllowed = Region1TouchesAllowed;
            profileSettings.Region2TouchesAllowed = Region2TouchesAllowed;
            profileSettings.Region3TouchesAllowed = Region3TouchesAllowed;
            profileSettings.Region4TouchesAllowed = Region4TouchesAllowed;

            // Copy the current extra eraser settings
            List<EraserSettings> extraEraserSettingsClone = null;
            // A null list stays null in the result rather than becoming empty, and null entries
            // are left out, so the result can have fewer items than the source.
            if (ExtraEraserSettings != null)
            {
                extraEraserSettingsClone = new List<EraserSettings>();
                foreach (var eraserSetting in ExtraEraserSettings)
                {
                    if (eraserSetting != null)
                        extraEraserSettingsClone.Add(eraserSetting.Clone());
                }
            }
            // Only the extra stylus and eraser lists are copied into the profile result; PortData,
            // VirtualButtonDataList and Profiles stay at the constructor defaults of a new
            // DeviceSettings, not this object's values.
            profileSettings.ExtraEraserSettings = extraEraserSettingsClone;

            // Copy the current extra stylus settings
            List<StylusSettings> extraStylusSettingsClone = null;
            if (ExtraStylusSettings != null)
            {
                extraStylusSettingsClone = new List<StylusSettings>();
                foreach (var stylusSetting in ExtraStylusSettings)
                {
                    if (stylusSetting != null)
                        extraStylusSettingsClone.Add(stylusSetting.Clone());
                }
            }
            profileSettings.ExtraStylusSettings = extraStylusSettingsClone;

            return profileSettings;
        }

        /// <summary>
        /// Gets the screen mask for a specific profile.
        /// </summary>
        /// <param name="mask">The mask.</param>
        /// <param name="profile">The profile.</param>
        /// <returns></returns>
        private static ScreenMask GetProfileScreenMask(ScreenMask mask, DeviceProfileScreenMask profile)
        {
            // A fresh mask is built every time, so the result never shares an instance with either
            // the base or the profile.
            var screenMask = new ScreenMask();

            if (profile?.Left != null) screenMask.Left = (double)profile.Left;
            else screenMask.Left = mask?.Left ?? 0;

            if (profile?.Top != null) screenMask.Top = (double)profile.Top;
            else screenMask.Top = mask?.Top ?? 0;

            if (profile?.Right != null) screenMask.Right = (double)profile.Right;
            else screenMask.Right = mask?.Right ?? 100;

            if (profile?.Bottom != null) screenMask.Bottom = (double)profile.Bottom;
            else screenMask.Bottom = mask?.Bottom ?? 100;

            return screenMask;
        }

        /// <summary>
        /// Gets the alt transform for a specific profile.
        /// </summary>
        /// <param name="transform">The transform.</param>
        /// <param name="profile">The profile.</param>
        /// <returns></returns>
        private static AltTransform GetProfileAltTransform(AltTransform transform, DeviceProfileAltTransform profile)
        {
            // A fresh transform is returned, so later edits to the result leave this object's
            // AltTransform untouched.
            var altTransform = new AltTransform();

            if (profile?.OffsetX != null) altTransform.OffsetX = (float) profile.OffsetX;
            else altTransform.OffsetX = transform?.OffsetX ?? 0;

            if (profile?.OffsetY != null) altTransform.OffsetY = (float) profile.OffsetY;
            else altTransform.OffsetY = transform?.OffsetY ?? 0;

            if (profile?.GainX != null) altTransform.GainX = (float) profile.GainX;
            else altTransform.GainX = transform?.GainX ?? 1;

            if (profile?.GainY != null) altTransform.GainY = (float) profile.GainY;
            else altTransform.GainY = transform?.GainY ?? 1;

            return altTransform;
        }

        /// <summary>
        /// Gets the transform for a specific profile.
        /// </summary>
        /// <param name="transform">The transform.</param>
        /// <param name="profile">The profile.</param>
        /// <returns></returns>
        private static DeviceSettingsMatrix3D GetProfileTransform(DeviceSettingsMatrix3D transform, DeviceProfileMatrix3D profile)
        {
            // Each cell takes the profile value first, then the base matrix, then the fallback
            // shown; a null base with an empty profile gives a diagonal matrix of
            // 0.49000006914138794 with zeros elsewhere.
            var settingsMatrix3D = new DeviceSettingsMatrix3D();

            if (profile?.M11 != null) settingsMatrix3D.M11 = (double)profile.M11;
            else settingsMatrix3D.M11 = transform?.M11 ?? 0.49000006914138794;

            if (profile?.M12 != null) settingsMatrix3D.M12 = (double)profile.M12;
            else settingsMatrix3D.M12 = transform?.M12 ?? 0.0;

            if (profile?.M13 != null) settingsMatrix3D.M13 = (double)profile.M13;
            else settingsMatrix3D.M13 = transform?.M13 ?? 0.0;

            if (profile?.M21 != null) settingsMatrix3D.M21 = (double)profile.M21;
            else settingsMatrix3D.M21 = transform?.M21 ?? 0.0;

            if (profile?.M22 != null) settingsMatrix3D.M22 = (double)profile.M22;
            else settingsMatrix3D.M22 = transform?.M22 ?? 0.49000006914138794;

            if (profile?.M23 != null) settingsMatrix3D.M23 = (double)profile.M23;
            else settingsMatrix3D.M23 = transform?.M23 ?? 0.0;

            if (profile?.M31 != null) settingsMatrix3D.M31 = (double)profile.M31;
            else settingsMatrix3D.M31 = transform?.M31 ?? 0.0;

            if (profile?.M32 != null) settingsMatrix3D.M32 = (double)profile.M32;
            else settingsMatrix3D.M32 = transform?.M32 ?? 0.0;

            if (profile?.M33 != null) settingsMatrix3D.M33 = (double)profile.M33;
            else settingsMatrix3D.M33 = transform?.M33 ?? 0.49000006914138794;

            return settingsMatrix3D;
        }
    }
}
