/*
 * Builds the update settings for every member of the IWB and PRO channel enums, keyed by channel.
 * Each read of IWBValues or PROValues builds a new dictionary and calls Create once per channel,
 * so nothing is cached. Create reads the server address and account values again on each call, and
 * only the container name differs between channels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.Enums;
using Fennedor.Services.Tools.Models;

namespace Fennedor.Services.Tools.Helpers.Internal
{
    /// <summary>
    /// Update settings of each tray update channel. The update server address and its shared-key
    /// account ("UpdateServerAccountName", base64 "UpdateServerAccountKey") come from values under the
    /// services key; each channel has its own container holding version.xml and the installers.
    /// </summary>
    public static class UpdaterHelper
    {
        public const string UpdateServerUrlName = "UpdateServerUrl";
        public const string UpdateServerAccountNameName = "UpdateServerAccountName";
        public const string UpdateServerAccountKeyName = "UpdateServerAccountKey";
        public const string VersionFileName = "version.xml";

        /// <summary>
        /// Every channel downloads into the same folder under the machine-wide common application
        /// data folder, so all users share it.
        /// </summary>
        public static string DownloadLocation =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennedor", "Updates");

        public static Dictionary<IWBUpdateEnum, AppUpdateModel> IWBValues
        {
            get
            {
                var values = new Dictionary<IWBUpdateEnum, AppUpdateModel>();
                // The container name is the prefix plus the lower-cased channel name with
                // underscores turned into hyphens, so a member A_B becomes "iwb-a-b".
                foreach (IWBUpdateEnum channel in Enum.GetValues(typeof(IWBUpdateEnum)))
                    values[channel] = Create("iwb-" + channel.ToString().ToLowerInvariant().Replace('_', '-'));
                return values;
            }
        }

        public static Dictionary<PROUpdateEnum, AppUpdateModel> PROValues
        {
            get
            {
                var values = new Dictionary<PROUpdateEnum, AppUpdateModel>();
                // The "pro-" prefix keeps PRO channels out of the IWB containers even when both
                // enums have a channel of the same name.
                foreach (PROUpdateEnum channel in Enum.GetValues(typeof(PROUpdateEnum)))
                    values[channel] = Create("pro-" + channel.ToString().ToLowerInvariant().Replace('_', '-'));
                return values;
            }
        }

        /// <summary>
        /// A missing registry value gives an empty string, so a channel can come back with an empty
        /// server address or key.
        /// </summary>
        private static AppUpdateModel Create(string container)
        {
            return new AppUpdateModel
            {
                BlobConnectionURL = RegestryServiceTools.GetValue(UpdateServerUrlName, string.Empty),
                BlobAccountName = RegestryServiceTools.GetValue(UpdateServerAccountNameName, string.Empty),
                BlobAccountKey = RegestryServiceTools.GetValue(UpdateServerAccountKeyName, string.Empty),
                BlobContainerName = container,
                VersionFileName = VersionFileName,
                DownloadLocation = DownloadLocation,
                ProcessName = "Reactiv",
            };
        }
    }
}
