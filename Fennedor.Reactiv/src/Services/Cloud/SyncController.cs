/*
 * Writes the signed-in user's name and presenter flag as indented JSON to presenter.json in that
 * user's settings folder, but only when the caller asks for a rewrite. Nothing is sent anywhere
 * else. A failed write is logged and not thrown, so callers never see it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Splat;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Keeps the signed-in user's presenter role in the local presenter cache in the user's
    /// settings folder.
    /// </summary>
    public class SyncController : IEnableLogger
    {
        public static SyncController Instance { get; } = new SyncController();

        public const string PresenterCacheFileName = "presenter.json";

        public void UpdateUserInCloud(string username, bool rewritePresenterCache = false)
        {
            var user = AppInfo.Instance?.SignedInUser;
            // Returns without writing when no user is signed in, when rewritePresenterCache is
            // false (its default), or when the settings folder is blank, so a plain call changes
            // nothing.
            if (user == null || !rewritePresenterCache || string.IsNullOrWhiteSpace(user.SettingsFolder))
            {
                return;
            }
            try
            {
                // WriteAllText fails on a missing directory, so the folder is created first; this
                // does nothing if it already exists.
                Directory.CreateDirectory(user.SettingsFolder);
                // A null username falls back to the signed-in user's own name.
                var json = JsonConvert.SerializeObject(new { UserName = username ?? user.UserName, user.IsPresenter }, Formatting.Indented);
                File.WriteAllText(Path.Combine(user.SettingsFolder, PresenterCacheFileName), json);
            }
            catch (Exception e)
            {
                this.Log().Error(e, "Writing the presenter cache failed");
            }
        }
    }
}
