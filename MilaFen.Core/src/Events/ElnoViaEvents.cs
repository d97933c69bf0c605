/*
 * A static event hub that carries media add, remove and clear requests to whoever subscribes. Each
 * Raise method invokes its event with a null sender and does nothing when no handler is attached.
 * Because the events are static, handlers stay attached for the life of the process unless they
 * unsubscribe.
 */
using System;
using MilaFen.Core.Models;

namespace MilaFen.Core.Events
{
    public static class ElnoViaEvents
{
    // Event raised when media ID is requested to be added/shown
    public static event EventHandler<MediaEvent>? MediaAdded;

    // Event raised when media ID is requested to be removed/hidden
    public static event EventHandler<MediaEvent>? MediaRemoved;

    // Event raised when all media should be cleared/hidden
    public static event EventHandler? AllMediaCleared;

    /// <summary>
    /// Raises the MediaAdded event
    /// </summary>
    /// <param name="mediaEvent">The media event data</param>
    public static void RaiseMediaAdded(MediaEvent mediaEvent)
    {
        MediaAdded?.Invoke(null, mediaEvent);
    }

    /// <summary>
    /// Raises the MediaRemoved event
    /// </summary>
    /// <param name="mediaEvent">The media event data</param>
    public static void RaiseMediaRemoved(MediaEvent mediaEvent)
    {
        MediaRemoved?.Invoke(null, mediaEvent);
    }

    /// <summary>
    /// Raises the AllMediaCleared event
    /// </summary>
    public static void RaiseAllMediaCleared()
    {
        AllMediaCleared?.Invoke(null, EventArgs.Empty);
    }
}
}
