using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Splat;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Reads the stage layout files (.st, JSON of a LayoutModel, named by StageLayoutFileNameHelper)
    /// of a workspace's stage layouts folder (&lt;workspace&gt;\_stageData\stageLayouts). Paths stored
    /// relative to the workspace are made absolute again.
    /// </summary>
    public static class StageLayoutLoader
    {
        public const string LayoutFileExtension = ".st";

        /// <summary>Every readable layout of the folder (none when it is missing).</summary>
        public static List<LayoutModel> LoadAll(string layoutsFolder)
        {
            var ret = new List<LayoutModel>();
            if (string.IsNullOrWhiteSpace(layoutsFolder) || !Directory.Exists(layoutsFolder))
                return ret;
            foreach (var file in Directory.EnumerateFiles(layoutsFolder, "*" + LayoutFileExtension))
            {
                var layout = Load(file);
                if (layout != null)
                    ret.Add(layout);
            }
            return ret;
        }

        /// <summary>
        /// The layout saved under <paramref name="layoutName"/> (its sanitized file-name prefix);
        /// of several, the newest file. Null when there is none.
        /// </summary>
        public static LayoutModel LoadByLayoutName(string layoutName, string layoutsFolder)
        {
            if (string.IsNullOrWhiteSpace(layoutName) || string.IsNullOrWhiteSpace(layoutsFolder) || !Directory.Exists(layoutsFolder))
                return null;
            var prefix = StageLayoutFileNameHelper.SanitizePrefix(layoutName);
            var file = new DirectoryInfo(layoutsFolder)
                .EnumerateFiles("*" + LayoutFileExtension)
                .Where(x => StageLayoutFileNameHelper.PrefixMatches(StageLayoutFileNameHelper.ExtractPrefix(Path.GetFileNameWithoutExtension(x.Name)), prefix))
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .FirstOrDefault();
            return file == null ? null : Load(file.FullName);
        }

        /// <summary>One layout file; null when it cannot be read.</summary>
        public static LayoutModel Load(string layoutPath)
        {
            try
            {
                var layout = JsonConvert.DeserializeObject<LayoutModel>(File.ReadAllText(layoutPath));
                if (layout == null)
                    return null;
                layout.FileName = layoutPath;
                LayoutModel.ConvertToAbsolutePaths(layout, GetWorkspaceRoot(layoutPath));
                return layout;
            }
            catch (Exception e)
            {
                LogHost.Default.Warn(e, "Reading the stage layout failed: " + layoutPath);
                return null;
            }
        }

        /// <summary>The workspace of a layout file in &lt;workspace&gt;\_stageData\stageLayouts; null elsewhere.</summary>
        private static string GetWorkspaceRoot(string layoutPath)
        {
            var stageData = Directory.GetParent(Path.GetDirectoryName(layoutPath) ?? string.Empty);
            if (stageData == null || !string.Equals(stageData.Name, ReactivSuite.StageDataFolderName, StringComparison.OrdinalIgnoreCase))
                return null;
            return stageData.Parent?.FullName;
        }
    }
}
