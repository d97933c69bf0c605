using System;
using System.Xml.Serialization;

namespace ShadowSense.Models
{
    /// <summary>
    /// definition of new MT4 test
    /// </summary>
    [Serializable]
    [XmlRoot("DrawTestSettings", Namespace = "urn:mtdiagnostic_app", IsNullable = true)]
    public class DrawTestSettings : ICloneable
    {
        #region ----( EXPORTED DATA MEMBERS ]-----

        /// <summary>
        /// Screen width
        /// </summary>
        [XmlAttribute]
        public double Width { get; set; }

        /// <summary>
        /// Screen height
        /// </summary>
        [XmlAttribute]
        public double Height { get; set; }

        /// <summary>
        /// Width of the filler rect for number line drawing test
        /// </summary>
        [XmlAttribute]
        public double FillerWidth { get; set; }

        /// <summary>
        /// Height of the filler rect for number line drawing test
        /// </summary>
        [XmlAttribute]
        public double FillerHeight { get; set; }

        /// <summary>
        /// Physical width of the screen in points. 
        /// Used with number line drawing test
        /// </summary>
        [XmlAttribute]
        public double PhysicalWidth { get; set; }

        /// <summary>
        /// Physical height of the screen in points
        /// Used with number line drawing test
        /// </summary>
        [XmlAttribute]
        public double PhysicalHeight { get; set; }

        /// <summary>
        /// Timeout of the test (in seconds)
        /// </summary>
        [XmlAttribute]
        public int TestTimeout { get; set; }

        #endregion

        /// <summary>
        /// All optional values start at -1, the sentinel meaning "not set"; the ShouldSerialize
        /// methods below rely on it.
        /// </summary>
        public DrawTestSettings()
        {
            FillerWidth = FillerHeight = PhysicalWidth = PhysicalHeight = -1;
            TestTimeout = -1;
        }

        /// <summary>
        /// Returns a field-by-field copy; every member is a value type, so the copy shares nothing
        /// with the source.
        /// </summary>
        public DrawTestSettings Clone()
        {
            return new DrawTestSettings
            {
                Width = Width,
                Height = Height,
                FillerWidth = FillerWidth,
                FillerHeight = FillerHeight,
                PhysicalWidth = PhysicalWidth,
                PhysicalHeight = PhysicalHeight,
                TestTimeout = TestTimeout,
            };
        }

        #region ----( SERIALIZATION )----

        /// <summary>
        /// XmlSerializer calls ShouldSerialize{Name} to decide whether to write the attribute, so a
        /// -1 value is left out of the XML.
        /// </summary>
        public bool ShouldSerializeFillerWidth()
        {
            return FillerWidth != -1;
        }

        /// <summary>
        /// Reset{Name} puts the property back to the -1 sentinel, which marks it as not set.
        /// </summary>
        public void ResetFillerWidth()
        {
            FillerWidth = -1;
        }

        public bool ShouldSerializeFillerHeight()
        {
            return FillerHeight != -1;
        }

        public void ResetFillerHeight()
        {
            FillerHeight = -1;
        }

        public bool ShouldSerializePhysicalWidth()
        {
            return PhysicalWidth != -1;
        }

        public void ResetPhysicalWidth()
        {
            PhysicalWidth = -1;
        }

        public bool ShouldSerializePhysicalHeight()
        {
            return PhysicalHeight != -1;
        }

        public void ResetPhysicalHeight()
        {
            PhysicalHeight = -1;
        }

        /// <summary>
        /// A timeout of -1 is not written to the XML; any other value, zero included, is written.
        /// </summary>
        public bool ShouldSerializeTestTimeout()
        {
            return TestTimeout != -1;
        }

        public void ResetTestTimeout()
        {
            TestTimeout = -1;
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// The explicit interface method forwards to the typed Clone so callers holding a
        /// DrawTestSettings get the typed copy.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion

    }
}
