using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Reactiv.Helpers
{
    public static class FSExtensionHelper
    {
        /// <summary>
        /// Returns the first match or null. For C:\x\Report.docx a placeholder path is matched on
        /// "Report" among placeholder items, and any other path on "Report.docx" across all items.
        /// </summary>
        public static BaseFSModel FindWithPath(this ObservableCollection<BaseFSModel> fileList, string filePath)
        {
            if (ReactivSuite.IsAPlaceholderFile(filePath))
            {
                //This is to find a file that has a REPLACE.ME placeholder file so find the actual file in the list
                string filename = Path.GetFileNameWithoutExtension(filePath);

                foreach (var item in fileList)
                {
                    if (item.IsPlaceholderFile && item.Alias == filename)
                    {
                        return item;
                    }
                }
            }
            else
            {
                //This is used to find the REPLACE.ME placeholder file
                string filename = Path.GetFileName(filePath);

                foreach (var item in fileList)
                {
                    if (item.Alias == filename)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches on either Path or ID with an exact, case-sensitive compare, and returns the
        /// first item that fits.
        /// </summary>
        public static BaseFSModel Find(this ObservableCollection<BaseFSModel> list, string filePath)
        {
            foreach (var item in list)
            {
                if (item.Path == filePath || item.ID == filePath)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// DriveInfo.Name carries a trailing separator, such as "C:\", so model.Path must be
        /// written the same way to match.
        /// </summary>
        public static DriveInfo Find(this HashSet<DriveInfo> driveList, BaseFSModel model)
        {
            foreach (var item in driveList)
            {
                if (item.Name == model.Path)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Sorts the list in place by the models' own order (alias, as files are sorted), moving
        /// items so bound views follow.
        /// </summary>
        public static void Sort(this ObservableCollection<BaseFSModel> list)
        {
            var sorted = new List<BaseFSModel>(list);
            sorted.Sort((a, b) => a.CompareTo(b));
            for (int i = 0; i < sorted.Count; i++)
            {
                int index = list.IndexOf(sorted[i]);
                if (index != i)
                    list.Move(index, i);
            }
        }

    }
}
