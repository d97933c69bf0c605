using System.Collections.Generic;

namespace Microsoft.Shell
{
    /// <summary>
    /// An application that a second launch hands its command line to (App brings its window to
    /// the front).
    /// </summary>
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
