using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A folder of a workspace library (the &lt;Folder Path=".." Name=".."/&gt; entries of a .stage
    /// file): its sub-folders and items as the library lists them, which folder keeps stage and
    /// scribble data, and its background/cache files. Written from its callers.
    /// </summary>
    public partial class FolderViewModel : MediaItemViewModel
    {
        private bool disposed;
        private bool defaultFolder;
        private bool canEditWorkspacePath = true;
        private string displayName;
        private bool isInvalidFolder;
        private bool isScribbleStorageFolder;
        private bool isStageStorageFolder;
        private bool isSharedItem;
        private string backgroundFilePath;
        private ObservableCollection<FolderViewModel> folders = new ObservableCollection<FolderViewModel>();
        private ObservableCollection<MediaItemViewModel> items = new ObservableCollection<MediaItemViewModel>();

        /// <summary>Folders sort before items.</summary>
        public override int MediaItemType => 0;

        [XmlAttribute]
        public bool DefaultFolder { get => defaultFolder; set => this.RaiseAndSetIfChanged(ref defaultFolder, value); }

        [XmlAttribute]
        public bool IsScribbleStorageFolder { get => isScribbleStorageFolder; set => this.RaiseAndSetIfChanged(ref isScribbleStorageFolder, value); }

        [XmlAttribute]
        public bool IsStageStorageFolder { get => isStageStorageFolder; set => this.RaiseAndSetIfChanged(ref isStageStorageFolder, value); }

        [XmlIgnore, JsonIgnore]
        public bool CanEditWorkspacePath { get => canEditWorkspacePath; set => this.RaiseAndSetIfChanged(ref canEditWorkspacePath, value); }

        /// <summary>The name shown instead of the folder name (a shared folder's alias).</summary>
        [XmlIgnore, JsonIgnore]
        public string DisplayName { get => displayName ?? Name; set => this.RaiseAndSetIfChanged(ref displayName, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsInvalidFolder { get => isInvalidFolder; set => this.RaiseAndSetIfChanged(ref isInvalidFolder, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsSharedItem { get => isSharedItem; set => this.RaiseAndSetIfChanged(ref isSharedItem, value); }

        [XmlIgnore, JsonIgnore]
        public ObservableCollection<FolderViewModel> Folders { get => folders; set => this.RaiseAndSetIfChanged(ref folders, value); }

        [XmlIgnore, JsonIgnore]
        public ObservableCollection<MediaItemViewModel> Items { get => items; set => this.RaiseAndSetIfChanged(ref items, value); }

        [XmlIgnore, JsonIgnore]
        public bool HasContent => Folders.Count > 0 || Items.Count > 0;

        /// <summary>The folder's thumbnail cache (folder\_$).</summary>
        [XmlIgnore, JsonIgnore]
        public string CachePath => string.IsNullOrEmpty(AbsolutePath) ? null : Fennedor.Helpers.IO.Util.CreateCacheName(AbsolutePath);

        /// <summary>The folder's stage background: the path last set, else its "background.*" image file, or null.</summary>
        [XmlIgnore, JsonIgnore]
        public string BackgroundFilePath
        {
            set => this.RaiseAndSetIfChanged(ref backgroundFilePath, value);
            get
            {
                if (backgroundFilePath != null)
                    return backgroundFilePath;
                if (string.IsNullOrEmpty(AbsolutePath) || !System.IO.Directory.Exists(AbsolutePath))
                    return null;
                return System.IO.Directory.EnumerateFiles(AbsolutePath, "background.*")
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }
        }

        /// <summary>Points the folder at path: AbsolutePath, Path and (when not set) Name follow it.</summary>
        public void SetAbsolutePath(string path)
        {
            AbsolutePath = path;
            Path = path;
            if (string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(path))
                Name = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
            UpdateMissingFileFlag();
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    foreach (var folder in Folders)
                        folder.Dispose();
                    foreach (var item in Items)
                        item.Dispose();
                    Folders.Clear();
                    Items.Clear();
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
