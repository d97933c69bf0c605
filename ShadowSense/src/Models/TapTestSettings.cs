/*
 * XML root for tap-test settings: TestTimeout is an attribute where -1 marks it as unset, and Dots
 * appear as repeated TapTestDot elements directly under the root, with no wrapper. Clone copies
 * deeply.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ShadowSense.Models
{
    [Serializable]
    [XmlRoot ("TapTestSettings", Namespace = "urn:mtdiagnostic_app", IsNullable = true)]
    public class TapTestSettings : ICloneable
    {
        public TapTestSettings ( )
        {
            // -1 is the unset marker; ShouldSerializeTestTimeout and ResetTestTimeout both depend
            // on it.
            this.TestTimeout = -1;
        }

        [XmlAttribute]
        public int TestTimeout { get; set; }

        [XmlElement ("TapTestDot")]
        public List<TapTestDot> Dots { get; set; }

        public TapTestSettings Clone ( )
        {
            TapTestSettings settings = new TapTestSettings ( )
            {
                TestTimeout = this.TestTimeout,
            };

            // A null Dots stays null in the copy instead of becoming an empty list, and each dot
            // is cloned so the two lists share no TapTestDot objects.
            if (this.Dots != null)
            {
                settings.Dots = new List<TapTestDot> ( );
                foreach (TapTestDot dot in this.Dots)
                {
                    settings.Dots.Add ( dot.Clone ( ) );
                }
            }

            return settings;
        }

        #region ICloneable Members

        object ICloneable.Clone ( )
        {
            return this.Clone ( );
        }

        #endregion

        #region ShouldSerialize & Reset Methods Used by Designers

        /// <summary>
        /// Code that honours the ShouldSerialize naming pattern omits TestTimeout while it equals
        /// -1.
        /// </summary>
        public Boolean ShouldSerializeTestTimeout ( )
        {
            return ( this.TestTimeout != -1 );
        }

        public void ResetTestTimeout ( )
        {
            this.TestTimeout = -1;
        }

        #endregion
    }
}
