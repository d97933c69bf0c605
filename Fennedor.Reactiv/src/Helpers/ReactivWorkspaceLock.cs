using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Marks a workspace as in use while this app works on it, so another instance (this or
    /// another machine, on a shared folder) cannot take it at the same time: a lock file in the
    /// workspace's "_$" cache folder, held open without sharing and deleted when released.
    /// One workspace at a time; a failed Lock means someone else holds it.
    /// </summary>
    public class ReactivWorkspaceLock
    {
        public const string LockFileName = "workspace.lock";

        private readonly object sync = new object();
        private FileStream lockStream;
        private string lockedPath;

        /// <summary>
        /// Takes the workspace (releasing any other one this object holds). True when taken or
        /// already held here; false when the path is empty or the lock file is held elsewhere.
        /// </summary>
        public Task<bool> Lock(string workspacePath)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(workspacePath))
                    return false;

                var fullPath = Path.GetFullPath(workspacePath);
                lock (sync)
                {
                    if (lockStream != null && string.Equals(lockedPath, fullPath, StringComparison.OrdinalIgnoreCase))
                        return true;

                    ReleaseLocked();

                    try
                    {
                        var folder = ReactivSuite.GetCacheFolderPath(fullPath);
                        System.IO.Directory.CreateDirectory(folder);
                        var stream = new FileStream(Path.Combine(folder, LockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
                        var owner = Encoding.UTF8.GetBytes($"{Environment.MachineName}\\{Environment.UserName} {DateTime.UtcNow:o}");
                        stream.SetLength(0);
                        stream.Write(owner, 0, owner.Length);
                        stream.Flush();
                        lockStream = stream;
                        lockedPath = fullPath;
                        return true;
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return false;
                    }
                }
            });
        }

        /// <summary>Releases the workspace this object holds (nothing when none).</summary>
        public void Unlock()
        {
            lock (sync)
                ReleaseLocked();
        }

        public Task UnlockAsync() => Task.Run(Unlock);

        private void ReleaseLocked()
        {
            try { lockStream?.Dispose(); }
            catch (IOException) { }
            lockStream = null;
            lockedPath = null;
        }
    }
}
