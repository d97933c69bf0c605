/*
 * Per-user settings saved as JSON. Load reads the file when it exists, records its path, fills
 * missing lists through Convert and rewrites the file if anything was filled. When the file is
 * absent or unreadable, Load builds defaults and saves them. Save runs inside
 * Workspace.Impersonate, creates the parent folder, writes under a static lock shared with Load,
 * then syncs the file. The file path is not serialized, so an instance can only Save once Load has
 * set it.
 */
using Fennedor.Helpers;
using Fennedor.Reactiv.Models.FileIO;
using ReactiveUI;
using Splat;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.CompilerServices;
using Fennedor.Reactiv.Infrastructure;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Fennedor.Reactiv.Models.UserManagement
{
    public class UserSettingsModel : ReactiveObject, IEnableLogger
    {
        #region Member Fields

        /// <summary>
        /// Not marked for JSON, so it never round-trips through the file; Load assigns it after
        /// reading.
        /// </summary>
        private string settingsFilePath;
        private string _DefaultDir;
        /// <summary>
        /// Initialized so that a fresh instance has an empty collection instead of null.
        /// </summary>
        private ObservableCollection<BaseFSModel> _MyMediaFolders = new ObservableCollection<BaseFSModel>();
        private DefaultFolders defaultFolders;
        private List<string> recentWorkspaceParentFolders;

        #endregion

        #region Loading/Saving

        [JsonProperty]
        public ObservableCollection<BaseFSModel> MyMediaFolders
        {
            get => _MyMediaFolders;
            set => this.RaiseAndSetIfChanged(ref _MyMediaFolders, value);
        }

        [JsonProperty]
        public string DefaultDir
        {
            get => _DefaultDir;
            set => this.RaiseAndSetIfChanged(ref _DefaultDir, value);
        }

        [JsonProperty]
        public DefaultFolders DefaultFolders
        {
            get => defaultFolders;
            set => this.RaiseAndSetIfChanged(ref defaultFolders, value);
        }

        [JsonProperty]
        public List<string> RecentWorkspaceParentFolders
        {
            get => recentWorkspaceParentFolders;
            set => this.RaiseAndSetIfChanged(ref recentWorkspaceParentFolders, value);
        }

        public static async Task<UserSettingsModel> Load(string filePath)
        {
            if (Fennedor.Helpers.IO.File.Exists(filePath))
            {
                JsonHelperResult<UserSettingsModel> load;

                lock (fileLock)
                {
                    load = JsonHelper.ReadFromFile<UserSettingsModel>(filePath);
                }

                // A failed read falls through to the default path below, which saves new defaults
                // over the existing file.
                if (load.Successful)
                {
                    load.Data.settingsFilePath = filePath;

                    // Convert returns true only when it replaced a null, so an unchanged file is
                    // not rewritten.
                    if (load.Data.Convert())
                    {
                        await load.Data.Save();
                    }

                    return load.Data;
                }
            }

            UserSettingsModel settings = new UserSettingsModel();

            settings.settingsFilePath = filePath;
            settings.DefaultFolders = new DefaultFolders();
            settings.RecentWorkspaceParentFolders = new List<string>();

            await settings.Save();


            return settings;
        }

        /// <summary>
        /// Fills DefaultFolders and RecentWorkspaceParentFolders when deserialization left them
        /// null, and reports whether either was filled. MyMediaFolders and DefaultDir are left
        /// alone.
        /// </summary>
        private bool Convert()
        {
            bool save = false;

            if (DefaultFolders == null)
            {
                DefaultFolders = new DefaultFolders();
                save = true;
            }

            if (RecentWorkspaceParentFolders == null)
            {
                RecentWorkspaceParentFolders = new List<string>();
                save = true;
            }

            return save;
        }

        #endregion


        /// <summary>
        /// Static, so reads and writes from every instance in the process take turns.
        /// </summary>
        private static object fileLock = new object();
        public async Task<bool> Save()
        {
            return await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
            {
                FileInfo file = new FileInfo(settingsFilePath);

                if (!Fennedor.Helpers.IO.Directory.Exists(file.DirectoryName))
                {
                    await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(file.DirectoryName);
                }

                JsonHelperResult result;

                lock (fileLock)
                {
                    // Only the write is locked; folder creation and the sync happen outside the
                    // lock.
                    result = JsonHelper.WriteToFile(settingsFilePath, this);
                }

                // The sync runs even if the write failed, and the returned value reflects the
                // write alone.
                await Fennedor.Helpers.IO.Workspace.SyncFileAsync(settingsFilePath);
                
                return result.Successful;
            });

        }
    }
}
