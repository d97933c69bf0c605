/*
 * Points the process's temp folder at a directory it can actually write to. The current temp path
 * is probed first and left alone if it works. Otherwise fallback folders are tried in a fixed
 * order: the project root, the signed-in user, the active user, then common application data, each
 * with a "UiTemp" subfolder. The first one that passes the probe becomes TEMP and TMP. Every
 * failure is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fennedor.Reactiv;

namespace Fennedor.Reactiv.Helpers
{
    public static class ImpersonationTempPathHelper
    {
        public static void EnsureWritableProcessTempPath()
        {
            try
            {
                if (TryGetWritableTempFolder(Path.GetTempPath(), out _))
                {
                    return;
                }

                // List order is priority order, and blank or missing sources are skipped rather
                // than added.
                var candidates = new List<string>();

                string legacyTempProjectRoot = AppInfo.Instance?.TempProjectRootFolder;
                if (!string.IsNullOrWhiteSpace(legacyTempProjectRoot))
                {
                    candidates.Add(Path.Combine(legacyTempProjectRoot, "UiTemp"));
                }

                string signedInUserTempFolder = AppInfo.Instance?.SignedInUser?.TempFolderPath;
                if (!string.IsNullOrWhiteSpace(signedInUserTempFolder))
                {
                    candidates.Add(Path.Combine(signedInUserTempFolder, "UiTemp"));
                }

                string activeUserTempFolder = AppInfo.Instance?.ActiveUser?.TempFolderPath;
                if (!string.IsNullOrWhiteSpace(activeUserTempFolder))
                {
                    candidates.Add(Path.Combine(activeUserTempFolder, "UiTemp"));
                }

                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrWhiteSpace(commonAppData))
                {
                    candidates.Add(Path.Combine(commonAppData, "Fennedor", "TempProjectFolder", "UiTemp"));
                }

                foreach (string candidate in candidates)
                {
                    if (TryGetWritableTempFolder(candidate, out string writableFolder))
                    {
                        // Both variables are set for the current process only, so later temp
                        // lookups in it resolve to the probed folder.
                        Environment.SetEnvironmentVariable("TEMP", writableFolder);
                        Environment.SetEnvironmentVariable("TMP", writableFolder);
                        return;
                    }
                }
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Returns true with the normalized full path only after a real file write succeeds. Blank
        /// input or any exception gives false and null.
        /// </summary>
        public static bool TryGetWritableTempFolder(string candidate, out string writableFolder)
        {
            writableFolder = null;

            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            try
            {
                candidate = ReactivSuite.StripNullTerminators(candidate);
                string fullPath = Path.GetFullPath(candidate);
                // Creating an existing directory does nothing, so repeat probes are harmless.
                Directory.CreateDirectory(fullPath);

                // The GUID in "N" format makes the name unique, and CreateNew fails rather than
                // overwrite an existing file.
                string probePath = Path.Combine(fullPath, $"{Guid.NewGuid():N}.tmp");
                // DeleteOnClose removes the probe file when the stream is disposed, so nothing is
                // left behind.
                using (var stream = new FileStream(probePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                    stream.WriteByte(1);
                }

                writableFolder = fullPath;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
