/*
 * Plain data types that describe what a TUIO demo item shows: a content definition of type media
 * or layout, angle ranges that map to content, and an item's placement and clearing settings. The
 * type helpers compare content types without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace TuioNet.Demo
{
    public class TuioContentDefinition
    {
        public string ContentType { get; set; } = TuioContentDefinitionTypes.Media;

        public string LayoutName { get; set; }

        public string MediaPath { get; set; }

        /// <summary>
        /// (-1, -1) means no position was given. HasExplicitPosition is true only when both
        /// coordinates are zero or more, so (0, 5) counts as explicit and (-1, 5) does not.
        /// </summary>
        public Point Position { get; set; } = new Point(-1, -1);

        public bool HasExplicitPosition =>
            Position.X >= 0 && Position.Y >= 0;

        public double Scale { get; set; } = 1.0;

        public double ZOffset { get; set; }
    }

    public static class TuioContentDefinitionTypes
    {
        public const string Media = "media";
        public const string Layout = "layout";

        public static bool IsLayout(string value)
        {
            return string.Equals(value, Layout, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null, empty or whitespace value counts as media, so a definition with no content type
        /// falls back to media. IsLayout has no such fallback.
        /// </summary>
        public static bool IsMedia(string value)
        {
            return string.IsNullOrWhiteSpace(value) ||
                   string.Equals(value, Media, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Pairs an angle range from MinAngle to MaxAngle with the content for it, given either as a
    /// media path or as a full content definition.
    /// </summary>
    public class RotationMapping
    {
        public double MinAngle { get; set; }
        public double MaxAngle { get; set; }
        public string MediaPath { get; set; }
        public TuioContentDefinition Content { get; set; }
    }

    public class MediaItem
    {
        public int Id { get; set; }
        public int ZIndex { get; set; } = -1;

        public Point Position { get; set; }
        public double Scale { get; set; }
        public double ZOffset { get; set; }

        public bool ClearOnRelease { get; set; } = true;

        public bool ClearOnStart { get; set; }

        public List<RotationMapping> RotationMappings { get; set; }
        public TuioContentDefinition BaseContent { get; set; }
    }
}
