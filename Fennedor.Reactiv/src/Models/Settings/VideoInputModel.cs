/*
 * Describes one video input with its name, capture moniker, alias and flags for update, display,
 * connection, huddle selection and meetings, alongside WPF preview elements.
 */
using System;
using System.Windows.Controls;
using Fennedor.Reactiv.Interfaces;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace Fennedor.Reactiv.Models.Settings {
  [Serializable]
  public class VideoInputModel {
    /// <summary>
    /// JsonIgnore makes Newtonsoft skip these WPF elements, so only the plain strings and flags
    /// below are serialized.
    /// </summary>
    [JsonIgnore]
    public global::System.Windows.Controls.Image PreviewThumbnail { get; set; }

    [JsonIgnore]
    public global::System.Windows.FrameworkElement Visual { get; set; }

    [JsonIgnore]
    public global::System.Windows.Controls.Canvas WebCanvas { get; set; }

    /// <summary>
    /// These strings start empty rather than null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string CapMoniker { get; set; } = string.Empty;
    public bool Update { get; set; }
    public bool DisplayToUser { get; set; }
    public string Alias { get; set; } = string.Empty;
    /// <summary>
    /// New inputs count as connected until told otherwise.
    /// </summary>
    public bool IsConnected { get; set; } = true;
    public bool IsHuddleSelected { get; set; } = false;
    public bool InMeeting { get; set; } = false;
  }
}
