/*
 * Reuses DrawTestSettings unchanged, giving it the legacy DrawTestConfig root name and
 * urn:mtdiagnostic_app namespace.
 */
using System;
using System.Xml.Serialization;

namespace ShadowSense.Models.Legacy
{
    [Serializable]
    [XmlRoot ( "DrawTestConfig", Namespace = "urn:mtdiagnostic_app", IsNullable = true )]
    public class OldDrawTestConfig : DrawTestSettings
    {
    }
}
