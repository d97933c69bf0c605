/*
 * Writes diagnostic text to files in a Logs folder under the given application path. Construction
 * creates the folder, removes any earlier file of the same name and can open a writer at once. The
 * Write, WriteAsync and WriteLine overloads then forward to that writer and do nothing while it is
 * closed. Open, Close, Delete and every write catch their own exceptions, so a failed log line is
 * lost without trace. The small subclasses fix a file name and always open on construction.
 */
namespace ShadowSense
{
    using System;
    using System.IO;
    using System.Threading.Tasks;

    class ShadowSenseLog : IDisposable
    {
        string path;
        /// <summary>
        /// Null means closed: every write checks it first, and Close sets it back to null.
        /// </summary>
        StreamWriter sw = null;

        /// <summary>
        /// The folder is created before the path is used, so Open can create the file;
        /// CreateDirectory does nothing if the folder already exists. Nothing here catches
        /// exceptions, so an invalid path throws from the constructor. Deleting the file gives each
        /// instance an empty log, so output from an earlier log of the same name is lost.
        /// </summary>
        public ShadowSenseLog( string applicationPath, string fileName, bool autoOpen )
        {
            Directory.CreateDirectory( Path.Combine( applicationPath, "Logs" ) );

            this.path = Path.Combine( applicationPath, "Logs", fileName );
            
            this.Delete();
            // With autoOpen false the caller must call Open; until then every write is silently
            // dropped.
            if ( autoOpen )
            {
                this.Open();
            }
        }

        /// <summary>
        /// True only between a successful Open and the next Close.
        /// </summary>
        public bool IsOpen { get { return this.sw != null; } }

        public string LogFilePath { get { return this.path; } }

        /// <summary>
        /// Returns false if the file cannot be opened and leaves the writer field as it was.
        /// OpenOrCreate writes from the start of an existing file instead of appending to it.
        /// </summary>
        public bool Open()
        {
            try
            {
                // FileShare.ReadWrite lets other processes read or write the file while this
                // writer holds it open.
                this.sw = new StreamWriter( new FileStream( this.path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite ) );
            }
            catch ( Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closing flushes the writer's buffered text to disk. Errors are ignored, and the field is
        /// nulled in finally so later writes become no-ops even if Close failed. Calling it twice
        /// is harmless.
        /// </summary>
        public void Close()
        {
            try
            {
                if ( sw != null )
                {
                    sw.Close();
                }
            }
            catch
            {
            }
            finally
            {
                sw = null;
            }
        }

        /// <summary>
        /// Returns true when no exception occurs, including when the file never existed. Returns
        /// false if deletion threw, for example when the file is locked.
        /// </summary>
        public bool Delete()
        {
            try
            {
                if ( File.Exists( this.path ) )
                {
                    File.Delete( this.path );
                }
            }
            catch ( Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each synchronous overload writes into the StreamWriter's buffer, not straight to disk.
        /// Text reaches the file when the buffer fills or on Close. Numbers are formatted with the
        /// writer's provider, which is the current culture here.
        /// </summary>
        public void Write( string value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void Write( decimal value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void Write( double value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void Write( float value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        /// <summary>
        /// A null object writes nothing here, while WriteAsync(object) writes "&lt;null&gt;".
        /// </summary>
        public void Write( object value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void Write( long value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void Write( uint value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void Write( int value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void Write( bool value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void Write( ulong value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void Write( char value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        /// <summary>
        /// A malformed format string or too few arguments throws FormatException inside the try, so
        /// that text is silently dropped.
        /// </summary>
        public void Write( string format, params object[] args )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.Write( format, args );
                }
                catch ( Exception )
                {
                }
            }
        }

        /// <summary>
        /// The async overloads await inside the try, so a faulted write task is swallowed too.
        /// Await each call before starting another write. StreamWriter rejects a write while an
        /// async one is still running, and that rejection is also swallowed, losing the text.
        /// </summary>
        public async Task WriteAsync( string value )
        {
            if ( this.sw != null )
            {
                try
                {
                    await this.sw.WriteAsync( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( decimal value )
        {
            if ( this.sw != null )
            {
                try
                {
                    // Non-string values are converted with ToString() in the current culture
                    // before writing. For example, 1.5 becomes "1,5" under a culture that uses a
                    // comma as the decimal separator.
                    await this.sw.WriteAsync( value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( double value )
        {
            if ( this.sw != null )
            {
                try
                {
                    await this.sw.WriteAsync( value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( float value )
        {
            if ( this.sw != null )
            {
                try
                {
                    await this.sw.WriteAsync( value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( object value )
        {
            if ( this.sw != null )
            {
                try
                {
                    // Null is written as the literal "<null>", so a missing value still shows in
                    // the log.
                    await this.sw.WriteAsync( ( value == null )? "<null>" : value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( long value )
        {
            if ( this.sw != null )
            {
                try
                {
                    await this.sw.WriteAsync( value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( uint value )
        {
            if ( this.sw != null )
            {
                try
                {
                    await this.sw.WriteAsync( value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( int value )
        {
            if ( this.sw != null )
            {
                try
                {
                    await this.sw.WriteAsync( value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( bool value )
        {
            if ( this.sw != null )
            {
                try
                {
                    await this.sw.WriteAsync( value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( ulong value )
        {
            if ( this.sw != null )
            {
                try
                {
                    await this.sw.WriteAsync( value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( char value )
        {
            if ( this.sw != null )
            {
                try
                {
                    await this.sw.WriteAsync( value.ToString() );
                }
                catch ( Exception )
                {
                }
            }
        }

        public async Task WriteAsync( string format, params object[] args )
        {
            if ( this.sw != null )
            {
                try
                {
                    // String.Format runs inside the try, so a bad format string is caught here as
                    // well.
                    await this.sw.WriteAsync( String.Format( format, args ) );
                }
                catch ( Exception )
                {
                }
            }
        }

        /// <summary>
        /// Writes only the line terminator, which is the writer's NewLine and Environment.NewLine
        /// by default.
        /// </summary>
        public void WriteLine()
        {
            if (this.sw != null)
            {
                try
                {
                    this.sw.WriteLine();
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// A null object writes just the line terminator.
        /// </summary>
        public void WriteLine( object value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void WriteLine( string value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void WriteLine( decimal value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void WriteLine( int value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }
        public void WriteLine( float value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void WriteLine( char value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void WriteLine( double value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void WriteLine( bool value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void WriteLine( uint value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void WriteLine( long value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        public void WriteLine( ulong value )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( value );
                }
                catch ( Exception )
                {
                }
            }
        }

        /// <summary>
        /// Follows the same formatting and exception-swallowing rules as Write(string, params
        /// object[]), then appends a line terminator.
        /// </summary>
        public void WriteLine( string format, params object[] arg )
        {
            if ( this.sw != null )
            {
                try
                {
                    this.sw.WriteLine( format, arg );
                }
                catch ( Exception )
                {
                }
            }
        }

        /// <summary>
        /// Disposing only closes the writer, so a using block flushes the text and releases the
        /// file on exit.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }
    }

    /// <summary>
    /// This subclass and the ones below each fix a file name and open on construction, so creating
    /// one clears that file's previous contents.
    /// </summary>
    class ShadowSensePositionLog : ShadowSenseLog
    {
        public ShadowSensePositionLog( string applicationPath ) : base( applicationPath, "log_position.txt", true/*autoOpen*/ )
        {
        }
    }

    class ShadowSenseAngleLog : ShadowSenseLog
    {
        public ShadowSenseAngleLog( string applicationPath ) : base( applicationPath, "log_angle.txt", true/*autoOpen*/)
        {
        }
    }

    class ShadowSenseDebugAngleLog : ShadowSenseLog
    {
        public ShadowSenseDebugAngleLog( string applicationPath ) : base( applicationPath, "log_anglesDebug.txt", true/*autoOpen*/ )
        {
        }
    }

    class ShadowSenseRawDataLog : ShadowSenseLog
    {
        public ShadowSenseRawDataLog( string applicationPath ) : base( applicationPath, "log_raw.txt", true /*autoOpen*/ )
        {
        }
    }

    class ShadowSenseLedDataLog : ShadowSenseLog
    {
        public ShadowSenseLedDataLog( string applicationPath ) : base( applicationPath, "log_LEDPercentDelta.txt", true/*autoOpen*/ )
        {
        }
    }
}
