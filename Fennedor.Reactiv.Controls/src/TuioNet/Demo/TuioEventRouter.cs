/*
 * Re-raises a TUIO session's dispatcher events as static events. Initialize loads the media lookup
 * table from tuioData.json, opens a TuioSession and subscribes forwarding delegates to its
 * dispatcher. Shutdown undoes those steps in reverse order: it unsubscribes, disposes the session,
 * then resets the media lookup service. Only one session is held at a time.
 */
using Microsoft.Extensions.Logging;
using System;
using Fennedor.Helpers;
using TuioNet.Common;
using TuioNet.Tuio11;
using TuioNet.Tuio20;

namespace TuioNet.Demo
{
    /// <summary>Routes TUIO 1.1 and 2.0 dispatcher events to static events.</summary>
    public static class TuioEventRouter
    {
        /// <summary>
        /// Sender and argument are passed through from the TUIO 1.1 dispatcher unchanged.
        /// </summary>
        public static event EventHandler<Tuio11Cursor> CursorAdded;
        public static event EventHandler<Tuio11Cursor> CursorUpdated;
        public static event EventHandler<Tuio11Cursor> CursorRemoved;

        public static event EventHandler<Tuio11Object> ObjectAdded;
        public static event EventHandler<Tuio11Object> ObjectUpdated;
        public static event EventHandler<Tuio11Object> ObjectRemoved;

        /// <summary>
        /// Fed only when the dispatcher is a Tuio20Dispatcher; the 1.1 events above stay silent
        /// then, and these stay silent for a Tuio11Dispatcher.
        /// </summary>
        public static event EventHandler<Tuio20Object> Tuio20ObjectAdded;
        public static event EventHandler<Tuio20Object> Tuio20ObjectUpdated;
        public static event EventHandler<Tuio20Object> Tuio20ObjectRemoved;
             
        /// <summary>
        /// Null before Initialize and after Shutdown; a non-null value makes Initialize tear down
        /// the previous session first.
        /// </summary>
        private static TuioSession _session;
        private static ILogger _logger;

        
        /// <summary>
        /// Relative media paths in the file are resolved against workspaceRootPath, not against the
        /// file's folder.
        /// </summary>
        public static void Initialize(string workspaceTuioJsonParentPath, string workspaceRootPath, TuioVersion version, TuioConnectionType connectionType, string ipAddress = "10.0.0.20", int port = 3333)
        {
            if (_session != null)
                Shutdown();

            string tuioJsonPath = System.IO.Path.Combine(workspaceTuioJsonParentPath, "tuioData.json");
            if (Fennedor.Helpers.IO.File.Exists(tuioJsonPath))
            {
                MediaLookupService.LoadFromFile(tuioJsonPath, workspaceRootPath);
            }
            else
            {
                // With no file yet, an empty JSON list is written first so the load finds a file
                // and can set up its change watcher; write errors are swallowed inside SaveToFile.
                MediaLookupService.SaveToFile(tuioJsonPath);
                MediaLookupService.LoadFromFile(tuioJsonPath, workspaceRootPath);
            }

            _session = new TuioSession(
                Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance,
                version,
                connectionType, ipAddress, port, true);

            // A dispatcher that is neither TUIO 1.1 nor 2.0 makes Attach throw
            // NotSupportedException.
            Attach(_session);
        }

        /// <summary>
        /// Also clears the media table, watcher and workspace paths when no session exists.
        /// </summary>
        public static void Shutdown()
        {
            if (_session != null)
            {
                // Removes the forwarding delegates from the old dispatcher before it is disposed.
                Detach(_session);
                _session.Dispose();
                _session = null;
            }
            MediaLookupService.Reset();
        }

        /// <summary>
        /// Each forwarder is created once and kept in a field, so Detach can pass the same delegate
        /// instance to -=; a new lambda there would compare unequal and stay subscribed. The static
        /// event is read at call time, so handlers added after Attach still receive events.
        /// </summary>
        private static readonly EventHandler<Tuio11Cursor> _cursorAddedHandler = (s, e) => CursorAdded?.Invoke(s, e);
        private static readonly EventHandler<Tuio11Cursor> _cursorUpdatedHandler = (s, e) => CursorUpdated?.Invoke(s, e);
        private static readonly EventHandler<Tuio11Cursor> _cursorRemovedHandler = (s, e) => CursorRemoved?.Invoke(s, e);

        private static readonly EventHandler<Tuio11Object> _objectAddedHandler = (s, e) => ObjectAdded?.Invoke(s, e);
        private static readonly EventHandler<Tuio11Object> _objectUpdatedHandler = (s, e) => ObjectUpdated?.Invoke(s, e);
        private static readonly EventHandler<Tuio11Object> _objectRemovedHandler = (s, e) => ObjectRemoved?.Invoke(s, e);

        private static readonly EventHandler<Tuio20Object> _tuio20AddedHandler = (s, e) => Tuio20ObjectAdded?.Invoke(s, e);
        private static readonly EventHandler<Tuio20Object> _tuio20UpdatedHandler = (s, e) => Tuio20ObjectUpdated?.Invoke(s, e);
        private static readonly EventHandler<Tuio20Object> _tuio20RemovedHandler = (s, e) => Tuio20ObjectRemoved?.Invoke(s, e);

        private static void Attach(TuioSession session)
        {
            switch (session.TuioDispatcher)
            {
                case Tuio11Dispatcher d:
                    d.OnCursorAdd += _cursorAddedHandler;
                    d.OnCursorUpdate += _cursorUpdatedHandler;
                    d.OnCursorRemove += _cursorRemovedHandler;

                    d.OnObjectAdd += _objectAddedHandler;
                    d.OnObjectUpdate += _objectUpdatedHandler;
                    d.OnObjectRemove += _objectRemovedHandler;
                    break;

                case Tuio20Dispatcher d20:
                    d20.OnObjectAdd += _tuio20AddedHandler;
                    d20.OnObjectUpdate += _tuio20UpdatedHandler;
                    d20.OnObjectRemove += _tuio20RemovedHandler;
                    break;

                default:
                    throw new NotSupportedException(
                        $"Unsupported dispatcher: {session.TuioDispatcher.GetType().Name}");
            }
        }

        private static void Detach(TuioSession session)
        {
            // Mirrors Attach case for case with the same delegate fields; a handler added there
            // but not removed here would stay on the old dispatcher.
            switch (session.TuioDispatcher)
            {
                case Tuio11Dispatcher d:
                    d.OnCursorAdd -= _cursorAddedHandler;
                    d.OnCursorUpdate -= _cursorUpdatedHandler;
                    d.OnCursorRemove -= _cursorRemovedHandler;

                    d.OnObjectAdd -= _objectAddedHandler;
                    d.OnObjectUpdate -= _objectUpdatedHandler;
                    d.OnObjectRemove -= _objectRemovedHandler;
                    break;

                case Tuio20Dispatcher d20:
                    d20.OnObjectAdd -= _tuio20AddedHandler;
                    d20.OnObjectUpdate -= _tuio20UpdatedHandler;
                    d20.OnObjectRemove -= _tuio20RemovedHandler;
                    break;

                default:
                    throw new NotSupportedException(
                        $"Unsupported dispatcher: {session.TuioDispatcher.GetType().Name}");
            }
        }

     
    }
}
