using System;
using System.IO;

namespace Fennedor.Helpers.IO
{
    /// <summary>
    /// Drive checks for paths the app keeps (workspace previews, library folders).
    /// </summary>
    public static class Drive
    {
        /// <summary>
        /// True when the drive or network share that holds <paramref name="path"/> can be reached
        /// now: a local drive that is ready, or a share root that exists. Relative or empty paths
        /// have no drive and give false.
        /// </summary>
        public static bool IsAvailable(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                var root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(path))
                    return false;

                if (root.StartsWith(@"\\", StringComparison.Ordinal))
                    return System.IO.Directory.Exists(root);

                return new DriveInfo(root).IsReady;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
