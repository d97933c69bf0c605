/*
 * Describes one camera by id, the LEDs it has collected so far, and the LED count it expects, and
 * reports when that list is complete.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ShadowSense.Models;

[Serializable]
public class Camera
{
    public Camera()
    {
    }
    /// <summary>
    /// Only this constructor sets totalLeds and creates the list; since TotalLeds is ignored by
    /// both serializers, a deserialized camera keeps totalLeds at zero.
    /// </summary>
    public Camera(int id, int totalLeds)
    {
        this.leds = new List<Led>();
        this.id = id;
        this.totalLeds = totalLeds;
    }

    private int id;
    private List<Led> leds;
    private int totalLeds;

    [XmlIgnore, JsonIgnore]
    public int TotalLeds { get { return this.totalLeds; } }
    [XmlAttribute("Id")]
    public int Id { get => id; set => id = value; }
    [XmlElement("Led")]
    public List<Led> Leds { get => leds; set => leds = value; }
    /// <summary>
    /// Exact equality: with totalLeds 4, the camera is ready at 4 LEDs and not ready at 3 or 5.
    /// </summary>
    [XmlIgnore, JsonIgnore] public bool LedsReady { get { return this.Leds.Count == this.totalLeds; } }
}
