// Stand-in for the TuioNet library: the TUIO client session, its 1.1 / 2.0 dispatchers and the tangible object
// types the app reads. There is no TUIO transport here (no UDP/WebSocket client): a session opens nothing, so its
// dispatcher raises no events; the app's handlers stay attached and idle.
using System;
using System.Numerics;
using Microsoft.Extensions.Logging;

namespace TuioNet
{
    // The app imports this namespace without using a type from it; the marker only lets it exist.
    internal static class NamespaceMarker
    {
    }
}

namespace TuioNet.Common
{
    public enum TuioVersion
    {
        Tuio11,
        Tuio20,
    }

    public enum TuioConnectionType
    {
        UDP,
        Websocket,
    }

    public class TuioSession : IDisposable
    {
        public TuioSession(ILogger logger, TuioVersion tuioVersion, TuioConnectionType connectionType, string ipAddress = "0.0.0.0",
            int port = 3333, bool isAutoProcess = true)
        {
            Logger = logger;
            TuioVersion = tuioVersion;
            ConnectionType = connectionType;
            IpAddress = ipAddress;
            Port = port;
            TuioDispatcher = tuioVersion == TuioVersion.Tuio20 ? new TuioNet.Tuio20.Tuio20Dispatcher() : (object)new TuioNet.Tuio11.Tuio11Dispatcher();
            Logger?.LogInformation("TUIO {Version} session for {Address}:{Port} ({Type}): no TUIO transport is available here.",
                tuioVersion, ipAddress, port, connectionType);
        }

        public ILogger Logger { get; }
        public TuioVersion TuioVersion { get; }
        public TuioConnectionType ConnectionType { get; }
        public string IpAddress { get; }
        public int Port { get; }

        /// <summary>A <see cref="TuioNet.Tuio11.Tuio11Dispatcher"/> or <see cref="TuioNet.Tuio20.Tuio20Dispatcher"/>.</summary>
        public object TuioDispatcher { get; }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}

namespace TuioNet.Tuio11
{
    /// <summary>A TUIO 1.1 point: a normalized position (0..1 on both axes).</summary>
    public class Tuio11Point
    {
        public Vector2 Position { get; set; }
    }

    public class Tuio11Cursor : Tuio11Point
    {
        public uint SessionId { get; set; }
        public uint CursorId { get; set; }
    }

    /// <summary>A TUIO 1.1 tangible object (marker): its symbol, session and angle in radians.</summary>
    public class Tuio11Object : Tuio11Point
    {
        public uint SessionId { get; set; }
        public uint SymbolId { get; set; }
        public float Angle { get; set; }
    }

    public class Tuio11Dispatcher
    {
        public event EventHandler<Tuio11Cursor> OnCursorAdd;
        public event EventHandler<Tuio11Cursor> OnCursorUpdate;
        public event EventHandler<Tuio11Cursor> OnCursorRemove;
        public event EventHandler<Tuio11Object> OnObjectAdd;
        public event EventHandler<Tuio11Object> OnObjectUpdate;
        public event EventHandler<Tuio11Object> OnObjectRemove;
    }
}

namespace TuioNet.Tuio20
{
    public class Tuio20Object
    {
        public uint SessionId { get; set; }
    }

    public class Tuio20Dispatcher
    {
        public event EventHandler<Tuio20Object> OnObjectAdd;
        public event EventHandler<Tuio20Object> OnObjectUpdate;
        public event EventHandler<Tuio20Object> OnObjectRemove;
    }
}
