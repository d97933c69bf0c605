/*
 * Data shapes for the media configuration file and for the live list of shown media. Each
 * MediaConfig entry is looked up by Id, and its SubIdMappings are the only sub-IDs accepted for
 * it. ClearOnStart makes adding that entry empty the active list first. ActiveMediaItem records
 * one shown entry, and the active list is keyed by Id.
 */
using System;
using System.Collections.Generic;

namespace MilaFen.Core.Models
{
    /// <summary>
    /// Represents a media configuration entry with ID and optional sub-variations
    /// </summary>
    public class MediaConfig
    {
        public int Id { get; set; }
        public string Description { get; set; } = string.Empty;
        public ContentDefinition? BaseContent { get; set; }
        /// <summary>
        /// Null or empty means no sub-ID is accepted for this entry.
        /// </summary>
        public List<SubIdMapping>? SubIdMappings { get; set; }
        public bool ClearOnStart { get; set; } = false;
    }

    /// <summary>
    /// Defines content to be loaded (either layout or media)
    /// </summary>
    public class ContentDefinition
    {
        public string ContentType { get; set; } = string.Empty; // "layout" or "media"
        public string? LayoutName { get; set; }
        public string? MediaPath { get; set; }
        public string? Position { get; set; }
        public double? Scale { get; set; }
        public double? ZOffset { get; set; }
    }

    /// <summary>
    /// Maps a sub-ID to different content
    /// </summary>
    public class SubIdMapping
    {
        public int SubId { get; set; }
        public ContentDefinition? Content { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents an active media item with optional sub-ID
    /// </summary>
    public class ActiveMediaItem
    {
        public int Id { get; set; }
        public int? SubId { get; set; }
        public DateTime AddedAt { get; set; }
        public string Description { get; set; } = string.Empty;
    }
}
