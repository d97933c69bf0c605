/*
 * Exposes the last-used folders for backgrounds, logos, thumbnails, pitches and workspaces, plus a
 * list of recent workspace parent folders, all taken from the active user's settings. Load must
 * run first: it picks the settings source and keeps it, and until then the folder getters return
 * null and their setters do nothing. Signed-in users read and write their own settings file; other
 * users share the PlayerSettings service. Each folder getter passes the stored path through
 * CheckFolderPath, so a path on a drive that is not mounted reads as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Splat;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.Models.UserManagement;


namespace Fennedor.Reactiv.Helpers
{
    public class LocationsHelper
    {
        private BaseUser user;
        private string userSettingsPath;
        private UserSettingsModel userSettings;
        private PlayerSettings playerSettings;
        private Infrastructure.DefaultFolders defaultFolders;
        private List<string> recentWorkspaceParentFolders;

        /// <summary>
        /// The getter returns null if Load found no folders or the stored drive is absent; the
        /// setter writes into the loaded DefaultFolders object and is dropped when none was loaded.
        /// </summary>
        public string LastBackgroundFolder { get => CheckFolderPath(defaultFolders?.LastBackgroundFolder); set { if (defaultFolders != null) defaultFolders.LastBackgroundFolder = value; } }
        public string LastLogoFolder { get => CheckFolderPath(defaultFolders?.LastLogoFolder); set { if (defaultFolders != null) defaultFolders.LastLogoFolder = value; } }
        public string LastThumbnailFolder { get => CheckFolderPath(defaultFolders?.LastThumbnailFolder); set { if (defaultFolders != null) defaultFolders.LastThumbnailFolder = value; } }
        public string LastPitchFolder { get => CheckFolderPath(defaultFolders?.LastPitchFolder); set { if (defaultFolders != null) defaultFolders.LastPitchFolder = value; } }
        public string LastWorkspaceFolder { get => CheckFolderPath(defaultFolders?.LastWorkspaceFolder); set { if (defaultFolders != null) defaultFolders.LastWorkspaceFolder = value; } }
        public List<string> RecentWorkspaceParentFolders { get => recentWorkspaceParentFolders; set => recentWorkspaceParentFolders = value; }


        public LocationsHelper()
        {
          
        }

        /// <summary>
        /// Returns the path unchanged when it has no drive letter (a relative or UNC path) or when
        /// its root, such as "D:\" for "D:\Media", is one of the machine's logical drives. Returns
        /// null for null, blank, or a path on a missing drive.
        /// </summary>
        public static string CheckFolderPath(string path)
        {
            return Fennedor.Helpers.IO.Workspace.Impersonate(() => 
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // Does it have a drive?
                    if (path.IndexOf(':') == 1)
                    {
                        // Yes, check the drive is available
                        var drive = Path.GetPathRoot(path);
                        var logicalDrives = Environment.GetLogicalDrives();
                        foreach (var logicalDrive in logicalDrives)
                        {
                            if (string.Equals(drive, logicalDrive))
                            {
                                return path;
                            }
                        }
                    }
                    else
                    {
                        // no, so just assume the drive exists 
                        return path;
                    }
                }
                return null;
            });
        }

        /// <summary>
        /// Resolves to true only when a DefaultFolders object was found in the chosen settings
        /// source. It stores the user and settings objects in fields that Save depends on, and
        /// leaves RecentWorkspaceParentFolders non-null afterwards.
        /// </summary>
        public Task<bool> Load()
        {
            return Fennedor.Helpers.IO.Workspace.Impersonate(() =>
            {
                // Run the task on a background thread to avoid deadlocks with the UserSettings auto-save timer
                return Task.Run(async () =>
                {
                    user = AppInfo.Instance.ActiveUser;
                    if (user is ISignedInUser)
                    {
                        // Signed-in users keep their settings in MySettings.json inside their own
                        // SettingsFolder.
                        userSettingsPath = Path.Combine(user.SettingsFolder, "MySettings.json");
                        userSettings = await UserSettingsModel.Load(userSettingsPath);
                        defaultFolders = userSettings?.DefaultFolders;
                        RecentWorkspaceParentFolders = userSettings?.RecentWorkspaceParentFolders;
                    }
                    else
                    {
                        // The user can't save their settings, so load it from PlayerSettings.
                        playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
                        defaultFolders = playerSettings?.DefaultFolders;
                        RecentWorkspaceParentFolders = playerSettings?.RecentWorkspaceParentFolders;
                    }

                    if (RecentWorkspaceParentFolders == null)
                        RecentWorkspaceParentFolders = new List<string>();                    

                    return (defaultFolders != null);
                });
            });

            
        }

        /// <summary>
        /// Resolves to false without writing if Load set no user or found no default folders.
        /// Otherwise it copies the recent-folder list into the settings object Load chose and
        /// returns that object's save result.
        /// </summary>
        public Task<bool> Save()
        {            
            // Run the task on a background thread to avoid deadlocks with the UserSettings auto-save timer
            return Task.Run(async () =>
            {
                if (user == null || defaultFolders == null)
                    return false;

                bool saved;
                if (user is ISignedInUser)
                {                    
                    if (userSettings != null)
                        userSettings.RecentWorkspaceParentFolders = RecentWorkspaceParentFolders;

                    saved = await userSettings.Save();                    
                }
                else
                {
                    if (playerSettings != null)
                        playerSettings.RecentWorkspaceParentFolders = RecentWorkspaceParentFolders;
                    saved = await playerSettings.SaveAsync();                    
                }

                return saved;
            });           
        }
    }

}
