/*
 * Models one file-system entry as a node in a tree that the UI can observe, with every property
 * raising ReactiveUI change notifications and only some of them written to JSON. Each node holds
 * its children three ways: ChildFolders, ChildFiles, and Items, a combined list that the insert
 * methods keep as folders first, then files. The insert and remove methods run their changes on
 * the UI thread through UIThreadHelper and refresh the two count properties after each change.
 * Setting Path cleans the value and recomputes DisplayPath and PhysicalPath. Equality and hashing
 * use ID, while sort order uses Alias.
 */
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Interfaces;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;

namespace Fennedor.Reactiv.Models.FileIO
{
    public class BaseFSModel : ReactiveObject, IComparable, IFileSystemModel
    {
        public BaseFSModel()
        {
        }

        public const string RootFolderIDString = "Root";

        /// <summary>
        /// IDs default to the creation time in ticks. Equals compares only ID, so two instances
        /// created in the same tick compare equal until one of them is given a new ID.
        /// </summary>
        private string _ID = DateTime.Now.Ticks.ToString();
        private string _Path;
        private string _PhysicalPath;
        private FileSystemInfo _FSInfo;
        private string _DisplayPath;
        private string _Alias;
        private FileSystemTypeEnum _FileSystemType;
        private bool? _RequiresCheckIn;

        private BaseFSModel _Parent;
        /// <summary>
        /// NonSerialized only affects serializers that work on fields. JSON output is controlled by
        /// the JsonProperty and JsonIgnore attributes on the properties.
        /// </summary>
        [NonSerialized]
        private ObservableCollection<BaseFSModel> _Items = new ObservableCollection<BaseFSModel>();
        [NonSerialized]
        private ObservableCollection<BaseFSModel> _FolderItems = new ObservableCollection<BaseFSModel>();
        [NonSerialized]
        private ObservableCollection<BaseFSModel> _FileItems = new ObservableCollection<BaseFSModel>();
        [NonSerialized]
        private int _FileCount;
        [NonSerialized]
        private int _FolderCount;
        private bool _DisplayToUser = true;
        private bool? _HasWritePermission;
        private bool? _HasReadPermission;
        private bool? _CanCreateFolder;
        [NonSerialized]
        private bool isValidEntry = true;
        private string _Icon;
        private bool _MenuRequested;
        private bool _DisplayInExplorer = true;
        private bool _IsSelected;
        private bool _IsFile;
        [NonSerialized]
        private BitmapImage _IconImage;
        private bool _IsExpanded;
        private bool _IsShortcut;
        private bool _IsRootFolder;
        private bool _ShowFullPath;

        private bool _IsVolitile;
        private bool _CanBeBackground;
        private bool _IsInitialized;
        private bool _IsPlaceholderFile;
        private string _PlaceholderPath;
        private bool _IsSyncing;

        [JsonProperty("ID")]
        public string ID
        {
            get { return _ID; }
            set { this.RaiseAndSetIfChanged(ref _ID, value); }
        }

        /// <summary>
        /// Logical path: pseudo drive/remote project path. 
        /// For remote project we don't need sepecific machine path. 
        /// Logical path can be converted into physical path via mapping done at service level. 
        /// Logical path can be used across all machines in the network.
        /// </summary>
        [JsonProperty("Path")]
        public string Path
        {
            get { return _Path; }
            set
            {
                // The null terminators are removed before the comparison, so a value that differs
                // only by trailing nulls counts as unchanged and does not trigger the path
                // recalculation below.
                string strippedPath = ReactivSuite.StripNullTerminators(value);
                if (strippedPath != _Path)
                {
                    this.RaiseAndSetIfChanged(ref _Path, strippedPath);
                    // This must run after _Path is assigned, because it reads the new value. A
                    // Path assignment therefore overwrites any DisplayPath or PhysicalPath that
                    // was set earlier.
                    DisplayPath = Workspace.GetDisplayPath(_Path);
                    // The physical path is set equal to the logical path here. Any mapping to a
                    // different local path has to be set afterwards through PhysicalPath.
                    PhysicalPath = Path;
                }
            }
        }

        /// <summary>
        /// Physical path: local drive path.
        /// It is used within a machine for I/O operations
        /// </summary>
        [JsonIgnore]
        public string PhysicalPath
        {
            get { return _PhysicalPath; }
            set { this.RaiseAndSetIfChanged(ref _PhysicalPath, value); }
        }

        /// <summary>
        /// Physical drive info: only for drive.
        /// </summary>
        [JsonIgnore]
        public FileSystemInfo FSInfo
        {
            get { return _FSInfo; }
            set { this.RaiseAndSetIfChanged(ref _FSInfo, value); }
        }

        /// <summary>
        /// Display path to end user.
        /// This path is UI only, e.g. Home/Sample/ABC...
        /// </summary>
        [JsonIgnore]
        public string DisplayPath
        {
            get { return _DisplayPath; }
            set { this.RaiseAndSetIfChanged(ref _DisplayPath, value); }
        }

        /// <summary>
        /// Alias is visual name for the user.
        /// It can be set as alias, e.g. ClientContract instead of ClientContract.pdf
        /// </summary>
        [JsonProperty("Alias")]
        public string Alias
        {
            get
            {
                // A missing alias is filled in from the last segment of Path as returned by
                // ReactivSuite.GetLastPathSegment. The getter writes the field directly, so this
                // fallback raises no change notification and is logged as an error on each first
                // read.
                if (_Alias == null)
                {
                    _Alias = ReactivSuite.GetLastPathSegment(Path);
                    this.Log().Error("BaseFSModel Alias is null for path = " + Path);
                }
                return _Alias;
            }
            set { this.RaiseAndSetIfChanged(ref _Alias, value); }
        }

        /// <summary>
        /// This is written under the JSON key RootDirectoryType rather than the property name.
        /// Changing the attribute would stop existing saved data from loading into this property.
        /// </summary>
        [JsonProperty("RootDirectoryType")]
        public FileSystemTypeEnum FileSystemType
        {
            get { return _FileSystemType; }
            set { this.RaiseAndSetIfChanged(ref _FileSystemType, value); }
        }

        [JsonProperty("RequiresCheckIn")]
        public bool? RequiresCheckIn
        {
            get { return _RequiresCheckIn; }
            set { this.RaiseAndSetIfChanged(ref _RequiresCheckIn, value); }
        }

        [JsonIgnore]
        public BaseFSModel Parent
        {
            get { return _Parent; }
            set { this.RaiseAndSetIfChanged(ref _Parent, value); }
        }

        [JsonIgnore]
        public ObservableCollection<BaseFSModel> Items
        {
            get { return _Items; }
            set { this.RaiseAndSetIfChanged(ref _Items, value); }
        }

        [JsonIgnore]
        public ObservableCollection<BaseFSModel> ChildFolders
        {
            get { return _FolderItems; }
            set { this.RaiseAndSetIfChanged(ref _FolderItems, value); }
        }

        [JsonIgnore]
        public ObservableCollection<BaseFSModel> ChildFiles
        {
            get { return _FileItems; }
            set { this.RaiseAndSetIfChanged(ref _FileItems, value); }
        }

        [JsonIgnore]
        public int ChildFileCount
        {
            get { return _FileCount; }
            set { this.RaiseAndSetIfChanged(ref _FileCount, value); }
        }

        [JsonIgnore]
        public int ChildFolderCount
        {
            get { return _FolderCount; }
            set { this.RaiseAndSetIfChanged(ref _FolderCount, value); }
        }

        [JsonProperty("DisplayToUser")]
        public bool DisplayToUser
        {
            get { return _DisplayToUser; }
            set { this.RaiseAndSetIfChanged(ref _DisplayToUser, value); }
        }


        [JsonIgnore]
        public bool? HasWritePermission
        {
            get { return _HasWritePermission; }
            set { this.RaiseAndSetIfChanged(ref _HasWritePermission, value); }
        }

        [JsonIgnore]
        public bool? HasReadPermission
        {
            get { return _HasReadPermission; }
            set { this.RaiseAndSetIfChanged(ref _HasReadPermission, value); }
        }

        [JsonIgnore]
        public bool? CanCreateFolder
        {
            get { return _CanCreateFolder; }
            set { this.RaiseAndSetIfChanged(ref _CanCreateFolder, value); }
        }

        [JsonIgnore]
        public bool IsValidAlias
        {
            get { return isValidEntry; }
            set { this.RaiseAndSetIfChanged(ref isValidEntry, value); }
        }

        [JsonProperty("Icon")]
        public string Icon
        {
            get { return _Icon; }
            set { this.RaiseAndSetIfChanged(ref _Icon, value); }
        }

        [JsonIgnore]
        public bool MenuRequested
        {
            get { return _MenuRequested; }
            set { this.RaiseAndSetIfChanged(ref _MenuRequested, value); }
        }

        [JsonIgnore]
        public bool DisplayInExplorer
        {
            get { return _DisplayInExplorer; }
            set { this.RaiseAndSetIfChanged(ref _DisplayInExplorer, value); }
        }

        [JsonIgnore]
        public bool IsSelected
        {
            get { return _IsSelected; }
            set { this.RaiseAndSetIfChanged(ref _IsSelected, value); }
        }

        [JsonIgnore]
        public bool IsFile
        {
            get { return _IsFile; }
            set { this.RaiseAndSetIfChanged(ref _IsFile, value); }
        }

        [JsonIgnore]
        public BitmapImage IconImage
        {
            get { return _IconImage; }
            set { this.RaiseAndSetIfChanged(ref _IconImage, value); }
        }

        [JsonIgnore]
        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set { this.RaiseAndSetIfChanged(ref _IsExpanded, value); }
        }

        [JsonIgnore]
        public bool IsShortcut
        {
            get { return _IsShortcut; }
            set { this.RaiseAndSetIfChanged(ref _IsShortcut, value); }
        }

        [JsonIgnore]
        public bool IsRootFolder
        {
            get { return _IsRootFolder; }
            set { this.RaiseAndSetIfChanged(ref _IsRootFolder, value); }
        }

        [JsonIgnore]
        public bool ShowFullPath
        {
            get { return _ShowFullPath; }
            set { this.RaiseAndSetIfChanged(ref _ShowFullPath, value); }
        }

        [JsonIgnore]
        public bool CanEdit
        {
            get
            {
                // A permission that has not been determined yet (null) yields false. A node
                // without a Parent can never be edited. For example, HasWritePermission true with
                // Parent null gives false. This value is computed on each read, so it raises no
                // notification when its inputs change.
                if (HasWritePermission.HasValue)
                    return HasWritePermission.Value && Parent != null;
                return false;
            }
        }

        [JsonIgnore]
        public bool CanDelete
        {
            get
            {
                // Uses the same rule as CanEdit: write permission must be known and true, and the
                // node must have a Parent.
                if (HasWritePermission.HasValue)
                    return HasWritePermission.Value && Parent != null;
                return false;
            }
        }

        /// <summary>
        /// Any background thread job which generates items for the UI interface
        /// </summary>
        [JsonIgnore]
        public bool IsVolitile
        {
            get { return _IsVolitile; }
            set { this.RaiseAndSetIfChanged(ref _IsVolitile, value); }
        }

        /// <summary>
        /// Can this be shown to user as drive to navigation explorator
        /// </summary>
        [JsonIgnore]
        public bool CanBeBackground
        {
            get { return _CanBeBackground; }
            set { this.RaiseAndSetIfChanged(ref _CanBeBackground, value); }
        }

        [JsonIgnore]
        public bool IsInitialized
        {
            get { return _IsInitialized; }
            set { this.RaiseAndSetIfChanged(ref _IsInitialized, value); }
        }

        /// <summary>
        /// Is file placeholder created for syncing tasks?. 
        /// The .DST files to be created by upload service for syncing tasks. 
        /// </summary>
        [JsonIgnore]
        public bool IsPlaceholderFile
        {
            get { return _IsPlaceholderFile; }
            set { this.RaiseAndSetIfChanged(ref _IsPlaceholderFile, value); }
        }

        /// <summary>
        /// Placeholder path for the placeholder file.
        /// </summary>
        [JsonIgnore]
        public string PlaceholderPath
        {
            get { return _PlaceholderPath; }
            set { this.RaiseAndSetIfChanged(ref _PlaceholderPath, value); }
        }

        /// <summary>
        /// Is syncing is going on for the file or not?
        /// Useful in case of item deletion for which item would be deleted in background thread?
        /// </summary>
        [JsonIgnore]
        public bool IsSyncing
        {
            get { return _IsSyncing; }
            set { this.RaiseAndSetIfChanged(ref _IsSyncing, value); }
        }

        /// <summary>
        /// A plain auto-property, so changes raise no notification. It is still included in JSON,
        /// while OriginalAlias is not.
        /// </summary>
        [JsonProperty("AliasEdited")]
        public bool AliasEdited { get; set; }

        [JsonIgnore]
        public string OriginalAlias { get; set; }

        /// <summary>
        /// Makes a shallow copy. Items, ChildFiles, ChildFolders, Parent, FSInfo and IconImage stay
        /// shared with the source, so adding a child to the copy also changes the source. The copy
        /// keeps the same ID and therefore Equals the source. The result is always a plain
        /// BaseFSModel, even when the source is a subclass. AliasEdited and OriginalAlias are not
        /// carried over.
        /// </summary>
        public BaseFSModel Duplicate()
        {
            // Path is assigned after DisplayPath in this initializer, so the Path setter replaces
            // the copied DisplayPath with a freshly computed one and also sets PhysicalPath.
            BaseFSModel fsNew = new BaseFSModel()
            {
                Alias = Alias,
                CanBeBackground = CanBeBackground,
                CanCreateFolder = CanCreateFolder,
                ChildFileCount = ChildFileCount,
                ChildFiles = ChildFiles,
                ChildFolderCount = ChildFolderCount,
                ChildFolders = ChildFolders,
                DisplayInExplorer = DisplayInExplorer,
                DisplayPath = DisplayPath,
                DisplayToUser = DisplayToUser,
                FileSystemType = FileSystemType,
                FSInfo = FSInfo,
                HasReadPermission = HasReadPermission,
                HasWritePermission = HasWritePermission,
                Icon = Icon,
                IconImage = IconImage,
                ID = ID,
                IsExpanded = IsExpanded,
                IsFile = IsFile,
                IsInitialized = IsInitialized,
                IsPlaceholderFile = IsPlaceholderFile,
                IsRootFolder = IsRootFolder,
                IsSelected = IsSelected,
                IsShortcut = IsShortcut,
                IsSyncing = IsSyncing,
                IsValidAlias = IsValidAlias,
                IsVolitile = IsVolitile,
                Items = Items,
                MenuRequested = MenuRequested,
                Parent = Parent,
                Path = Path,
                PlaceholderPath = PlaceholderPath,
                RequiresCheckIn = RequiresCheckIn,
                ShowFullPath = ShowFullPath
            };

            return fsNew;
        }

        /// <summary>
        /// Adds a file child on the UI thread. A model that already Equals an existing child (same
        /// ID) is ignored. When skipSort is true, the file stays at the end of ChildFiles.
        /// </summary>
        public async Task InsertFile(FileFSModel model, bool skipSort = false)
        {
            await UIThreadHelper.RunAsync(() =>
            {
                if (!ChildFiles.Contains(model))
                {
                    ChildFiles.Add(model);
                    ChildFileCount = ChildFiles.Count;

                    if (!skipSort)
                    {
                        ChildFiles.Sort();
                    }

                    // Files come after all folders in Items, so the target index is the file's
                    // position in ChildFiles plus the folder count. For example, with 3 folders
                    // and the file sorted to index 1, it goes to Items index 4.
                    int lastIndex = ChildFiles.IndexOf(model) + ChildFolders.Count;
                    // If the computed index is past the end of Items, which can happen when Items
                    // is out of step with the child lists, the model is appended at the end
                    // instead of making Insert throw.
                    if (lastIndex > Items.Count)
                    {
                        Items.Insert(Items.Count, model);
                    }
                    else
                    {
                        Items.Insert(lastIndex, model);
                    }
                }
            });

            await Task.Delay(0);
        }

        /// <summary>
        /// Adds a folder child on the UI thread, using the same duplicate check and optional sort
        /// as InsertFile.
        /// </summary>
        public async Task InsertFolder(FolderFSModel model, bool skipSort = false)
        {
            await UIThreadHelper.RunAsync(() =>
            {
                if (!ChildFolders.Contains(model))
                {
                    ChildFolders.Add(model);
                    ChildFolderCount = ChildFolders.Count;

                    if (!skipSort)
                    {
                        ChildFolders.Sort();
                    }

                    // Folders occupy the front of Items, so a folder's Items index equals its
                    // ChildFolders index. A folder sorted to index 0 goes to the very top and
                    // pushes every file down by one.
                    int lastIndex = ChildFolders.IndexOf(model);
                    if (lastIndex > Items.Count)
                    {
                        Items.Insert(Items.Count, model);
                    }
                    else
                    {
                        Items.Insert(lastIndex, model);
                    }
                }
            });

            await Task.Delay(0);
        }

        /// <summary>
        /// Takes each model out of both ChildFiles and Items on the UI thread. The list is
        /// enumerated there too, so it must not change during the call. Models that are not present
        /// are skipped by Remove without error.
        /// </summary>
        public async Task RemoveFilesAsync(IEnumerable<BaseFSModel> modelList)
        {
            await UIThreadHelper.RunAsync(() =>
            {
                foreach (BaseFSModel model in modelList)
                {
                    ChildFiles.Remove(model);
                    ChildFileCount = ChildFiles.Count;

                    Items.Remove(model);
                }
            });

            await Task.Delay(0);
        }

        /// <summary>
        /// Works like RemoveFilesAsync, but for folders and ChildFolderCount.
        /// </summary>
        public async Task RemoveFoldersAsync(IEnumerable<BaseFSModel> modelList)
        {
            await UIThreadHelper.RunAsync(() =>
            {
                foreach (BaseFSModel model in modelList)
                {
                    ChildFolders.Remove(model);
                    ChildFolderCount = ChildFolders.Count;

                    Items.Remove(model);
                }
            });

            await Task.Delay(0);
        }

        /// <summary>
        /// An alias ending in _IsSyncingFolder makes the call do nothing. A null alias throws here
        /// before any UI work starts.
        /// </summary>
        public async Task RemovePlaceholderFiles(string alias)
        {
            if (!alias.EndsWith("_IsSyncingFolder"))
            {
                await UIThreadHelper.RunAsync(() =>
                {
                    List<BaseFSModel> modelList = new List<BaseFSModel>();

                    // Matches are collected first and removed in a second loop, because removing
                    // from ChildFiles while enumerating it would invalidate the enumerator and
                    // throw. A match needs IsPlaceholderFile set and an exactly equal Alias.
                    foreach (BaseFSModel model in ChildFiles)
                    {
                        if (model.IsPlaceholderFile)
                        {
                            if (model.Alias == alias)
                            {
                                modelList.Add(model);
                            }                           
                        }
                    }

                    foreach (BaseFSModel model in modelList)
                    {
                        ChildFiles.Remove(model);
                        ChildFileCount = ChildFiles.Count;

                        Items.Remove(model);
                    }
                });

                await Task.Delay(0);
            }
        }

        

        /// <summary>
        /// Removes at most one child whose path matches. Paths ending in _IsSyncingFolder are
        /// skipped, and a null filePath throws.
        /// </summary>
        public async Task RemoveAsync(string filePath)
        {
            if (!filePath.EndsWith("_IsSyncingFolder"))
            {
                await UIThreadHelper.RunAsync(() =>
                {
                    BaseFSModel model;

                    model = ChildFiles.FindWithPath(filePath);
                    if (model != null)
                    {
                        ChildFiles.Remove(model);
                        ChildFileCount = ChildFiles.Count;

                        Items.Remove(model);

                        // Files are searched before folders, and the method returns after the
                        // first match. A folder with the same path is only removed by a later
                        // call.
                        return;
                    }

                    model = ChildFolders.FindWithPath(filePath);
                    if (model != null)
                    {
                        ChildFolders.Remove(model);
                        ChildFolderCount = ChildFolders.Count;

                        Items.Remove(model);
                    }
                });

                await Task.Delay(0);
            }

        }
        /// <summary>
        /// Orders entries by Alias using FileSortComparer.Instance. Any argument that is not a
        /// BaseFSModel, including null, throws NotSupportedException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is BaseFSModel)
            {
                return FileSortComparer.Instance.Compare(Alias, (obj as BaseFSModel).Alias);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Two models are equal when their IDs match, ignoring case.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            BaseFSModel model = obj as BaseFSModel;
            return model != null && model.ID.Equals(this.ID, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        /// <summary>
        /// The Display label prints the DisplayToUser flag, not DisplayPath.
        /// </summary>
        public override string ToString()
        {
            return string.Format(@"Type=""{0}"", Alias=""{1}"", Selected=""{2}"", IsVolitile={3}, NoFiles={4}, NoFolders={5}, Path=""{6}"",  Display=""{7}"", ID=""{8}""",
                FileSystemType, Alias, IsSelected, IsVolitile, ChildFiles.Count, ChildFolders.Count, Path, DisplayToUser, ID);
        }
    }
}
