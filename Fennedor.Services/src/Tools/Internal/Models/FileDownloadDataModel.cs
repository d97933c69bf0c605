/*
 * Converts a tree of FileDownloadModel items into a tree of nodes that serialize to JSON as id,
 * text, icon, children and data. CopyData seeds a root with ID 1 and hands it to the recursive
 * Copy. Copy numbers nodes depth-first, drops folders that end up empty and, unless copyAll is
 * set, keeps only files whose Selected is true. TrimData can then be applied to the result to skip
 * down through levels that hold a single item.
 */
using System;
using System.Collections.Generic;
using Fennedor.Services.Tools.Models;
using Newtonsoft.Json;

namespace Fennedor.Services.Tools.Internal.Models
{
    [Serializable]
    internal class FileDownloadDataModel
    {
        [JsonProperty("id")] public int ID { get; set; }
        [JsonProperty("text")] public string Name { get; set; }
        [JsonProperty("icon")] public string Icon { get; set; }
        [JsonProperty("children")] public List<FileDownloadDataModel> Children { get; set; }
        [JsonProperty("data")] public DataClass Data { get; set; }

        /// <summary>
        /// Reports Size as 0 and IsFile as false when Data is null, as on the root node CopyData
        /// builds.
        /// </summary>
        public override string ToString()
        {
            var size = Data == null ? 0 : Data.Size;
            var isFile = Data == null ? default : Data.IsFile;
            return $"Name={Name}, ID={ID}, Size={size}, IsFile={isFile}";
        }

        /// <summary>
        /// Returns only the root's children, so the top level the caller sees starts at ID 2; a
        /// null list gives an empty list.
        /// </summary>
        internal static List<FileDownloadDataModel> CopyData(List<FileDownloadModel> downloadList, bool copyAll)
        {
            if (downloadList == null)
            {
                return new List<FileDownloadDataModel>();
            }

            var parent = new FileDownloadDataModel() { ID = 1 };
            Copy(downloadList, parent, copyAll);

            return parent.Children ?? new List<FileDownloadDataModel>();
        }

        /// <summary>
        /// Descends while a level holds exactly one item with non-null Children; for example, one
        /// folder holding one folder holding three files returns those three files. A single file,
        /// or a single null item, comes back as the given list, while a single folder with no
        /// children yields an empty list.
        /// </summary>
        internal static List<FileDownloadDataModel> TrimData(List<FileDownloadDataModel> downloadList)
        {
            if (downloadList == null || downloadList.Count == 0)
            {
                return new List<FileDownloadDataModel>();
            }

            if (downloadList.Count == 1)
            {
                if (downloadList[0] == null || downloadList[0].Children == null)
                {
                    return downloadList;
                }
                return TrimData(downloadList[0].Children);
            }
            return downloadList;
        }

        /// <summary>
        /// Replaces parentItem.Children, gives each new node the next ID after the last one used
        /// and returns the highest ID handed out in this subtree so the caller can continue from
        /// it. For example, under root 1, folder A gets 2, its two files get 3 and 4, and the next
        /// top-level file gets 5.
        /// </summary>
        static int Copy(List<FileDownloadModel> files, FileDownloadDataModel parentItem, bool copyAll)
        {
            if (parentItem == null)
            {
                return 0;
            }
            parentItem.Children = new List<FileDownloadDataModel>();

            var lastId = parentItem.ID;
            if (files == null)
            {
                return lastId;
            }

            foreach (var file in files)
            {
                if (file is null)
                {
                    continue;
                }

                string iconUri = null;
                if (file.IsFile)
                {
                    iconUri = "/Reactiv/Images/File_Generic_48px.png";
                }
                else
                {
                    iconUri = "/Reactiv/Images/Folder_Generic_48px.png";
                }
                // The ID is taken before any filtering, so skipped files and dropped empty folders
                // still use up numbers and the IDs can have gaps.
                var newItem = new FileDownloadDataModel() { ID = ++lastId, Icon = iconUri, Data = new DataClass() { IsFile = file.IsFile, Path = file.Path, Size = file.Size }, Name = file.Name };
                //If we are a folder we add the children first and if there are children we add the actual folder as a child in the new list.
                if (!file.IsFile)
                {
                    // lastId must come from the recursive call so that sibling IDs continue after
                    // the folder's descendants instead of repeating them.
                    lastId = Copy(file.Children, newItem, copyAll);

                    // A folder left with no kept files, directly or further down, is not added.
                    if (newItem.Children.Count > 0)
                    {
                        parentItem.Children.Add(newItem);
                    }
                }
                else
                {
                    // With copyAll set, every file is kept whatever its Selected value; otherwise
                    // a null Selected counts the same as false.
                    if (!copyAll)
                    {
                        //Only files are checked for selection
                        if (!file.Selected.HasValue)
                        {
                            continue;
                        }
                        if (!file.Selected.Value)
                        {
                            continue;
                        }
                    }

                    parentItem.Children.Add(newItem);
                }
            }

            return lastId;
        }


        /// <summary>
        /// Per-node payload serialized under "data", copied from the source item's Path, Size and
        /// IsFile.
        /// </summary>
        public class DataClass
        {
            public string Path { get; set; }
            public long Size { get; set; }
            public bool IsFile { get; set; }
        }
    }
}
