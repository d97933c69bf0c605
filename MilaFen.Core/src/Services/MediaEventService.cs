/*
 * Keeps the list of media currently shown, keyed by media Id, and turns add, remove and clear
 * requests into ElnoViaEvents notifications. AddMedia checks the Id and optional SubId against
 * MediaLookupService before storing anything, so only configured entries become active. One lock
 * guards the dictionary. Each method holds it only around dictionary access, and all methods
 * except RemoveMedia raise their events after releasing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MilaFen.Core.Models;
using MilaFen.Core.Events;

namespace MilaFen.Core.Services
{
    public static class MediaEventService
{
    // Dictionary to track active media cache
    private static readonly Dictionary<int, ActiveMediaItem> _activeMedia = new();
    private static readonly object _lock = new();

/// <summary>
/// Gets all currently active media cache items
/// </summary>
public static IReadOnlyList<ActiveMediaItem> GetActiveMedia()
{
    lock (_lock)
    {
        // A copy is returned, so callers can enumerate it while the dictionary changes.
        return _activeMedia.Values.ToList().AsReadOnly();
    }
}

/// <summary>
/// Adds media to the active cache and raises the MediaAdded event
/// </summary>
/// <param name="id">The media identifier</param>
/// <param name="subId">Optional sub-identifier for variations</param>
/// <returns>True if media was added successfully, false if ID is invalid</returns>
public static bool AddMedia(int id, int? subId)
{
    // Validate ID exists in config
    if (!MediaLookupService.IsValidId(id))
        return false;

    // Validate sub-ID if provided
    if (subId.HasValue && !MediaLookupService.IsValidSubId(id, subId.Value))
        return false;

    // Get the description for this ID/SubId combination
    var config = MediaLookupService.GetConfigById(id);
    // The description starts as the entry's own, for example "Intro". With SubId 2 mapped to
    // "Variant" it becomes "Intro - Variant".
    string? description = config?.Description ?? $"ID {id}";
    
    if (subId.HasValue && config != null)
    {
        var subMapping = config.SubIdMappings?.FirstOrDefault(s => s.SubId == subId.Value);
        if (subMapping != null && !string.IsNullOrEmpty(subMapping.Description))
        {
            description += $" - {subMapping.Description}";
        }
    }

    // Check if config has ClearOnStart flag and clear cache BEFORE adding new item
    bool shouldClear = config?.ClearOnStart ?? false;
    // With ClearOnStart, the other active items are dropped first, but only if any exist besides
    // this Id. Re-adding the only active entry therefore raises no clear event.
    bool hadOtherItems = false;
    if (shouldClear)
    {
        lock (_lock)
        {
            // Check if there are other items besides this one
            hadOtherItems = _activeMedia.Keys.Any(k => k != id);
            if (hadOtherItems)
            {
                _activeMedia.Clear();
            }
                }
            }
            
            // Raise AllMediaCleared event if we cleared items
            if (hadOtherItems)
            {
                // AllMediaCleared is raised before MediaAdded, so subscribers hear about the
                // cleared items before the new one.
                ElnoViaEvents.RaiseAllMediaCleared();
            }

    // Add or update the item in cache
    lock (_lock)
    {
        // An existing item for the Id is replaced along with its SubId, time and description, so
        // the list holds at most one item per Id.
        _activeMedia[id] = new ActiveMediaItem
        {
            Id = id,
            SubId = subId,
            AddedAt = DateTime.UtcNow,
            Description = description
        };
    }

    // Raise event with description
    var mediaEvent = new MediaEvent
    {
        Id = id,
        SubId = subId,
        Description = description
    };
    // MediaAdded is raised even when the Id was already active.
    ElnoViaEvents.RaiseMediaAdded(mediaEvent);

    return true;
}

/// <summary>
/// Removes media from the active cache and raises the MediaRemoved event
/// </summary>
/// <param name="id">The media identifier to remove</param>
/// <returns>True if media was found and removed, false otherwise</returns>
public static bool RemoveMedia(int id)
{
    lock (_lock)
    {
        // Removal ignores SubId, and the event carries the SubId and description stored at add
        // time. This event is raised while the lock is still held.
        if (!_activeMedia.ContainsKey(id))
            return false;

        // Get the item before removing it
        var item = _activeMedia[id];
        _activeMedia.Remove(id);
        
        var mediaEvent = new MediaEvent
        {
            Id = id,
            SubId = item.SubId,
            Description = item.Description
        };
        ElnoViaEvents.RaiseMediaRemoved(mediaEvent);
        return true;
    }
}

/// <summary>
/// Clears all media from the cache and raises the AllMediaCleared event
/// </summary>
public static void ClearAll()
{
    lock (_lock)
    {
        // AllMediaCleared is raised even when the list was already empty.
        _activeMedia.Clear();
    }

    ElnoViaEvents.RaiseAllMediaCleared();
}

/// <summary>
/// Clears the active cache without raising events (for initial startup only)
/// </summary>
public static void ClearActiveCacheSilently()
{
    lock (_lock)
    {
        // The same clear as ClearAll but without any event, so subscribers are not told.
        _activeMedia.Clear();
    }
}

/// <summary>
/// Checks if a media ID is currently active in the cache
/// </summary>
/// <param name="id">The media identifier to check</param>
/// <returns>True if the media is active, false otherwise</returns>
public static bool IsActive(int id)
{
    lock (_lock)
    {
        return _activeMedia.ContainsKey(id);
    }
}

/// <summary>
/// Gets the number of currently active media items
/// </summary>
/// <returns>The count of active media items</returns>
public static int GetActiveCount()
{
    lock (_lock)
    {
        return _activeMedia.Count;
    }
}
    }
}
