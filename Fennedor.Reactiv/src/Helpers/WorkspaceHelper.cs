using System.IO;
using System.Linq;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Checks on files dropped onto a workspace (PITCH background drop, shell drop).
    /// </summary>
    public static partial class WorkspaceHelper
    {
        /// <summary>
        /// True when the drop holds exactly one existing file (no folder).
        /// </summary>
        public static bool IsSingleFile(string[] files)
        {
            return files != null && files.Length == 1 && File.Exists(files.Single());
        }
    }
}
