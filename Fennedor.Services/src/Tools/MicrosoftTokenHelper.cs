/*
 * Saves an MSAL token cache in one file, encrypted with Windows DPAPI for the current user.
 * EnableSerialization registers two callbacks. Before MSAL reads the cache, the file is decrypted
 * and loaded; after access, the cache is serialized and written back, but only when it changed. A
 * per-instance lock keeps a read and a write from overlapping.
 */
using Microsoft.Identity.Client;
using Splat;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Fennedor.Services.Tools
{
    internal class MicrosoftTokenHelper
    {
        public static string MsGraphDataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fennedor", "MsGraphData");
        private readonly string CacheFilePath;
        private readonly object FileLock = new object();

        public MicrosoftTokenHelper(string cachePath)
        {
            CacheFilePath = cachePath;
            // This creates the shared data folder, not cachePath's own folder, so writes only
            // succeed when cachePath lies in an existing folder such as this one.
            Directory.CreateDirectory(MsGraphDataDir);
        }
        internal void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }



        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                // With no file, null is deserialized, which leaves the cache empty. A file
                // encrypted under another Windows user fails in Unprotect and throws.
                args.TokenCache.DeserializeMsalV3(File.Exists(CacheFilePath)
                        ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser)
                        : null);
            }
        }
        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                // Skipping unchanged state avoids rewriting the file after every read-only token
                // lookup.
                if (args.HasStateChanged)
                {
                    File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
                }

            }
        }
    }
}
