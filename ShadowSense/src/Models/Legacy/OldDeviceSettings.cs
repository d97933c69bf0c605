/*
 * Legacy XML form of device settings, read under the root element Device in the
 * urn:mtdiagnostic_app namespace and extending DeviceSettings. Besides its own plain fields, it
 * exposes flat Int16, Double and float properties that read from and write into the nested
 * ScreenMask, Region1Mask to Region4Mask, Transform and AltTransform objects. Each getter returns
 * 0 while its object is null. Each setter creates the object on first write and then sets one
 * member, so deserializing an old flat file fills the nested structures element by element.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

using ShadowSense.Models;

namespace ShadowSense.Models.Legacy
{
    [Serializable]
    [XmlRoot ("Device", Namespace = "urn:mtdiagnostic_app", IsNullable = true)]
    public class OldDeviceSettings : DeviceSettings
    {
        public bool UseLEDRangeValues { get; set; }

        public VisibilityUsage VisibilityUsage { get; set; }

        public LedBarOrientation LEDOrientation { get; set; }

        public double LedThresholdMin { get; set; }

        public double LedThresholdMax { get; set; }

        public int LedThresholdMinCap { get; set; }

        public int LedThresholdMaxCap { get; set; }

        public double VersionNumber { get; set; }

        public Slaves Slaves { get; set; }

        public int TestTimeout { get; set; }

        public Int32 ScreenWidth { get; set; }

        public Int32 ScreenHeight { get; set; }

        #region ScreenMask Bouders
        /// <summary>
        /// The getter casts the double to Int16, dropping any fraction: a Top of 12.7 reads as 12.
        /// A first write creates a ScreenMask whose Bottom and Right default to 100, so setting
        /// only TopMask to 5 leaves Top 5, Left 0, Bottom 100 and Right 100. While ScreenMask is
        /// null, all four getters report 0, even though a freshly created mask would report 100 for
        /// Bottom and Right.
        /// </summary>
        public Int16 TopMask
        {
            get { return ( this.ScreenMask != null ? ( Int16 ) this.ScreenMask.Top : ( Int16 ) 0 ); }
            set { if (this.ScreenMask == null) { this.ScreenMask = new ScreenMask ( ); } this.ScreenMask.Top = value; }
        }

        public Int16 LeftMask
        {
            get { return ( this.ScreenMask != null ? ( Int16 ) this.ScreenMask.Left : ( Int16 ) 0 ); }
            set { if (this.ScreenMask == null) { this.ScreenMask = new ScreenMask ( ); } this.ScreenMask.Left = value; }
        }

        public Int16 RightMask
        {
            get { return ( this.ScreenMask != null ? ( Int16 ) this.ScreenMask.Right : ( Int16 ) 0 ); }
            set { if (this.ScreenMask == null) { this.ScreenMask = new ScreenMask ( ); } this.ScreenMask.Right = value; }
        }

        public Int16 BottomMask
        {
            get { return ( this.ScreenMask != null ? ( Int16 ) this.ScreenMask.Bottom : ( Int16 ) 0 ); }
            set { if (this.ScreenMask == null) { this.ScreenMask = new ScreenMask ( ); } this.ScreenMask.Bottom = value; }
        }

        /// <summary>
        /// The same pattern is repeated for regions 1 to 4. Each group of four properties lazily
        /// creates its own RegionNMask, and the getters truncate to Int16 in the same way.
        /// </summary>
        public Int16 RegionMaskTop1
        {
            get { return ( Region1Mask != null ? ( Int16 ) Region1Mask.Top : ( Int16 ) 0 ); }
            set { if (Region1Mask == null) { Region1Mask = new ScreenMask ( ); } Region1Mask.Top = value; }
        }

        public Int16 RegionMaskLeft1
        {
            get { return ( Region1Mask != null ? ( Int16 ) Region1Mask.Left : ( Int16 ) 0 ); }
            set { if (Region1Mask == null) { Region1Mask = new ScreenMask ( ); } Region1Mask.Left = value; }
        }

        public Int16 RegionMaskBottom1
        {
            get { return ( Region1Mask != null ? ( Int16 ) Region1Mask.Bottom : ( Int16 ) 0 ); }
            set { if (Region1Mask == null) { Region1Mask = new ScreenMask ( ); } Region1Mask.Bottom = value; }
        }

        public Int16 RegionMaskRight1
        {
            get { return ( Region1Mask != null ? ( Int16 ) Region1Mask.Right : ( Int16 ) 0 ); }
            set { if (Region1Mask == null) { Region1Mask = new ScreenMask ( ); } Region1Mask.Right = value; }
        }

        public Int16 RegionMaskTop2
        {
            get { return ( Region2Mask != null ? ( Int16 ) Region2Mask.Top : ( Int16 ) 0 ); }
            set { if (Region2Mask == null) { Region2Mask = new ScreenMask ( ); } Region2Mask.Top = value; }
        }

        public Int16 RegionMaskLeft2
        {
            get { return ( Region2Mask != null ? ( Int16 ) Region2Mask.Left : ( Int16 ) 0 ); }
            set { if (Region2Mask == null) { Region2Mask = new ScreenMask ( ); } Region2Mask.Left = value; }
        }

        public Int16 RegionMaskBottom2
        {
            get { return ( Region2Mask != null ? ( Int16 ) Region2Mask.Bottom : ( Int16 ) 0 ); }
            set { if (Region2Mask == null) { Region2Mask = new ScreenMask ( ); } Region2Mask.Bottom = value; }
        }

        public Int16 RegionMaskRight2
        {
            get { return ( Region2Mask != null ? ( Int16 ) Region2Mask.Right : ( Int16 ) 0 ); }
            set { if (Region2Mask == null) { Region2Mask = new ScreenMask ( ); } Region2Mask.Right = value; }
        }

        public Int16 RegionMaskTop3
        {
            get { return ( Region3Mask != null ? ( Int16 ) Region3Mask.Top : ( Int16 ) 0 ); }
            set { if (Region3Mask == null) { Region3Mask = new ScreenMask ( ); } Region3Mask.Top = value; }
        }

        public Int16 RegionMaskLeft3
        {
            get { return ( Region3Mask != null ? ( Int16 ) Region3Mask.Left : ( Int16 ) 0 ); }
            set { if (Region3Mask == null) { Region3Mask = new ScreenMask ( ); } Region3Mask.Left = value; }
        }

        public Int16 RegionMaskBottom3
        {
            get { return ( Region3Mask != null ? ( Int16 ) Region3Mask.Bottom : ( Int16 ) 0 ); }
            set { if (Region3Mask == null) { Region3Mask = new ScreenMask ( ); } Region3Mask.Bottom = value; }
        }

        public Int16 RegionMaskRight3
        {
            get { return ( Region3Mask != null ? ( Int16 ) Region3Mask.Right : ( Int16 ) 0 ); }
            set { if (Region3Mask == null) { Region3Mask = new ScreenMask ( ); } Region3Mask.Right = value; }
        }

        public Int16 RegionMaskTop4
        {
            get { return ( Region4Mask != null ? ( Int16 ) Region4Mask.Top : ( Int16 ) 0 ); }
            set { if (Region4Mask == null) { Region4Mask = new ScreenMask ( ); } Region4Mask.Top = value; }
        }

        public Int16 RegionMaskLeft4
        {
            get { return ( Region4Mask != null ? ( Int16 ) Region4Mask.Left : ( Int16 ) 0 ); }
            set { if (Region4Mask == null) { Region4Mask = new ScreenMask ( ); } Region4Mask.Left = value; }
        }

        public Int16 RegionMaskBottom4
        {
            get { return ( Region4Mask != null ? ( Int16 ) Region4Mask.Bottom : ( Int16 ) 0 ); }
            set { if (Region4Mask == null) { Region4Mask = new ScreenMask ( ); } Region4Mask.Bottom = value; }
        }

        public Int16 RegionMaskRight4
        {
            get { return ( Region4Mask != null ? ( Int16 ) Region4Mask.Right : ( Int16 ) 0 ); }
            set { if (Region4Mask == null) { Region4Mask = new ScreenMask ( ); } Region4Mask.Right = value; }
        }

        #endregion

        /// <summary>
        /// Nine properties map the elements of Transform one to one. Each reads 0 while Transform
        /// is null. The first write creates a DeviceSettingsMatrix3D, and the elements not yet
        /// written keep whatever values that new object starts with.
        /// </summary>
        public Double TouchTransformM11
        {
            get { return (Transform != null ? Transform.M11 : 0); }
            set { if (Transform == null) { Transform = new DeviceSettingsMatrix3D(); } Transform.M11 = value; }
        }

        public Double TouchTransformM12
        {
            get { return ( Transform != null ? Transform.M12 : 0 );}
            set { if (Transform == null) { Transform = new DeviceSettingsMatrix3D(); } Transform.M12 = value; }
        }

        public Double TouchTransformM13
        {
            get { return ( Transform != null ? Transform.M13 : 0 );}
            set { if (Transform == null) { Transform = new DeviceSettingsMatrix3D(); } Transform.M13 = value; }
        }

        public Double TouchTransformM21
        {
            get { return ( Transform != null ? Transform.M21 : 0 );}
            set { if (Transform == null) { Transform = new DeviceSettingsMatrix3D(); } Transform.M21 = value; }
        }

        public Double TouchTransformM22
        {
            get { return ( Transform != null ? Transform.M22 : 0 );}
            set { if (Transform == null) { Transform = new DeviceSettingsMatrix3D(); } Transform.M22 = value; }
        }

        public Double TouchTransformM23
        {
            get { return ( Transform != null ? Transform.M23 : 0 );}
            set { if (Transform == null) { Transform = new DeviceSettingsMatrix3D(); } Transform.M23 = value; }
        }


        public Double TouchTransformM31
        {
            get { return ( Transform != null ? Transform.M31 : 0 );}
            set { if (Transform == null) { Transform = new DeviceSettingsMatrix3D(); } Transform.M31 = value; }
        }

        public Double TouchTransformM32
        {
            get { return ( Transform != null ? Transform.M32 : 0 );}
            set { if (Transform == null) { Transform = new DeviceSettingsMatrix3D(); } Transform.M32 = value; }

        }

        public Double TouchTransformM33
        {
            get { return ( Transform != null ? Transform.M33 : 0 );}
            set { if (Transform == null) { Transform = new DeviceSettingsMatrix3D(); } Transform.M33 = value; }
        }

        
        /// <summary>
        /// The gain and offset properties follow the same pattern for AltTransform: each reads 0
        /// while it is null, and the first write creates a new AltTransform.
        /// </summary>
        public float TouchPositionGainX
        {
            get { return ( this.AltTransform != null ? AltTransform.GainX : 0 );}
            set { if (AltTransform == null) { AltTransform = new AltTransform(); } AltTransform.GainX = value;}
        }

        public float TouchPositionGainY
        {
            get { return ( AltTransform != null ? AltTransform.GainY : 0 );}
            set { if (AltTransform == null) { AltTransform = new AltTransform(); } AltTransform.GainY = value;}
        }

        public float TouchPositionOffsetX
        {
            get { return ( AltTransform != null ? AltTransform.OffsetX : 0 );}
            set { if (AltTransform == null) { AltTransform = new AltTransform(); } AltTransform.OffsetX = value;}
        }

        public float TouchPositionOffsetY
        {
            get { return ( AltTransform != null ? AltTransform.OffsetY : 0 );}
            set { if (AltTransform == null) { AltTransform = new AltTransform(); } AltTransform.OffsetY = value;}
        }

        /// <summary>
        /// Typed as OldDrawTestConfig so the legacy element deserializes through that class's root
        /// name and namespace.
        /// </summary>
        public OldDrawTestConfig DrawTestConfig { get; set; }

        /// <summary>
        /// XmlArray wraps the list in a TapTestConfig element. Each item takes TapTestDot's XmlType
        /// name, so the items appear as Dot elements with X, Y, Width and Height attributes.
        /// </summary>
        [XmlArray]
        public List<TapTestDot> TapTestConfig { get; set; }
    }
}
