/*
 * Describes a saved workspace presentation, loads, repairs and saves its XML file, and defines
 * several small bindable models used alongside it. LoadFromFile parses the file as a raw
 * XmlDocument and builds a PresentationModel from the root attributes. It then trims the first
 * sheet's media list to one entry and collects the project folder paths; for marketplace downloads
 * it also relocates background images and writes a copy under the application data folder.
 * SaveToFileAsync writes through XmlSerializer to a temporary file and then moves it over the
 * target, using the same Point overrides as DeserializeFromXML so X and Y stay attributes. The
 * scribble and stage helpers read JSON data files through WorkspaceReadSettings, whose binder
 * accepts only Fennedor types.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Splat;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Services;
using Fennedor.Reactiv.ViewModels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ReactiveUI;
using System.Reactive;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.Models
{
    /// <summary>
    /// Bindable presentation record: every setter raises a change notification only when the value
    /// differs, XmlAttribute marks what is written as an attribute, and XmlIgnore marks runtime
    /// state such as names and paths worked out at load time.
    /// </summary>
    [XmlRoot("Presentation")]
    public class Presentation : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Set by the first Dispose(bool) call, so later calls do nothing.
        /// </summary>
        private bool disposed;

        private PresentationType type;
        private string fullRoot;
        private string fullName;
        private string shortName;
        private DateTime createdTime;
        private string createdBy;
        private string description;
        private bool isHeld;
        private bool gridAlignEnable;
        private string title;
        private string rootPath;
        private string _ID;      
        private DateTime _LastOpenedDate;
        /// <summary>
        /// allowMods, allowDelete and _ShowLastOpenedDate start true, so a newly built presentation
        /// permits edits and deletion and shows its last opened date until a loaded value says
        /// otherwise.
        /// </summary>
        private bool allowMods = true;
        private bool allowDelete = true;
        private bool _ShowLastOpenedDate = true;
        private PresentationStatistics _Statistics;
        private string _UserName;

        /// <summary>
        /// Absolute project folder paths filled by LoadFromFile, one per folder node, and excluded
        /// from XML serialization. GetPreviewImage reads the first entry.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<string> RootProjectPaths { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// The command is created here, so it exists for the object's whole life. Running it only
        /// shows a localized information message box, through the message box service that Splat's
        /// locator resolves when the command executes.
        /// </summary>
        public Presentation()
        {
            SecurePresentationCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);      
            });
        }

        [XmlAttribute]
        public string ID
        {
            get { return _ID; }
            set { this.RaiseAndSetIfChanged(ref _ID, value); }
        }

        /// <summary>
        /// Type, FullRoot, FullName and ShortName are excluded from XML; LoadFromFile derives the
        /// names and the root from the file path each time the file is read.
        /// </summary>
        [XmlIgnore]
        public PresentationType Type
        {
            get { return type; }
            set { this.RaiseAndSetIfChanged(ref type, value); }
        }

        [XmlIgnore]
        public string FullRoot
        {
            get { return fullRoot; }
            set { this.RaiseAndSetIfChanged(ref fullRoot, value); }
        }

        [XmlIgnore]
        public string FullName
        {
            get { return fullName; }
            set { this.RaiseAndSetIfChanged(ref fullName, value); }
        }

        [XmlIgnore]
        public string ShortName
        {
            get { return shortName; }
            set { this.RaiseAndSetIfChanged(ref shortName, value); }
        }

        [XmlAttribute]
        public DateTime CreatedTime
        {
            get { return createdTime; }
            set { this.RaiseAndSetIfChanged(ref createdTime, value); }
        }

        [XmlAttribute]
        public string CreatedBy
        {
            get { return createdBy; }
            set { this.RaiseAndSetIfChanged(ref createdBy, value); }
        }

        /// <summary>
        /// Written as an attribute; LoadFromFile parses it back and uses the current time when it
        /// is missing or cannot be parsed.
        /// </summary>
        [XmlAttribute]
        public DateTime LastOpenedDate
        {
            get { return _LastOpenedDate; }
            set { this.RaiseAndSetIfChanged(ref _LastOpenedDate, value); }
        }

        [XmlAttribute]
        public bool ShowLastOpenedDate
        {
            get { return _ShowLastOpenedDate; }
            set { this.RaiseAndSetIfChanged(ref _ShowLastOpenedDate, value); }
        }

        [XmlAttribute]
        public string Description
        {
            get { return description; }
            set { this.RaiseAndSetIfChanged(ref description, value); }
        }

        [XmlIgnore]
        public bool IsHeld
        {
            get { return isHeld; }
            set { this.RaiseAndSetIfChanged(ref isHeld, value); }
        }

        [XmlAttribute]
        public bool GridAlignEnable
        {
            get { return gridAlignEnable; }
            set { this.RaiseAndSetIfChanged(ref gridAlignEnable, value); }
        }

        [XmlAttribute]
        public string Title
        {
            get { return title; }
            set { this.RaiseAndSetIfChanged(ref title, value); }
        }

        /// <summary>
        /// LoadFromFile reads this attribute as relative to the presentation file's folder and
        /// stores the absolute result here and in FullRoot.
        /// </summary>
        [XmlAttribute]
        public string RootPath
        {
            get { return rootPath; }
            set { this.RaiseAndSetIfChanged(ref rootPath, value); }
        }

        [XmlAttribute]
        public bool AllowMods
        {
            get { return allowMods; }
            set { this.RaiseAndSetIfChanged(ref allowMods, value); }
        }

        [XmlAttribute]
        public bool AllowDelete
        {
            get { return allowDelete; }
            set { this.RaiseAndSetIfChanged(ref allowDelete, value); }
        }

        [XmlIgnore]
        public bool RootProjectPathInvalid { get; private set; }

        [XmlIgnore]   
        public PresentationStatistics Statistics
        {
            get { return _Statistics; }
            set { this.RaiseAndSetIfChanged(ref _Statistics, value); }
        }

        [XmlAttribute]
        public string UserName
        {
            get { return _UserName; }
            set { this.RaiseAndSetIfChanged(ref _UserName, value); }
        }

        #region Commands
        [XmlIgnore]
        public ReactiveCommand<Unit, Unit> SecurePresentationCommand { get; private set; }

        #endregion

        /// <summary>
        /// Pack URI of the built-in preview image. LoadFromFile falls back to it, and it skips
        /// checking any preview path that contains this image's file name.
        /// </summary>
        public static readonly string DefaultPreviewImage = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/presentation_preview_default.png";

        /// <summary>
        /// Type binder for reading workspace JSON: DefaultSerializationBinder resolves each name,
        /// and the resolved type is then checked by namespace.
        /// </summary>
        private sealed class WorkspaceTypeBinder : ISerializationBinder
        {
            private readonly DefaultSerializationBinder inner = new DefaultSerializationBinder();

            public Type BindToType(string assemblyName, string typeName)
            {
                var type = inner.BindToType(assemblyName, typeName);
                // Ordinal prefix match, so Fennedor.Reactiv.Models passes, while fennedor.X,
                // FennedorX or a type with no namespace throws. The throw aborts the whole
                // deserialization call rather than skipping the item.
                if (type.Namespace == null || !type.Namespace.StartsWith("Fennedor.", StringComparison.Ordinal))
                    throw new JsonSerializationException("Type not permitted: " + typeName);
                return type;
            }

            /// <summary>
            /// Writing is not restricted: names come out exactly as the default binder produces
            /// them.
            /// </summary>
            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                inner.BindToName(serializedType, out assemblyName, out typeName);
            }
        }

        /// <summary>
        /// Settings for reading a workspace's data file: item types come from the file's type
        /// names, which may only name Fennedor types.
        /// </summary>
        internal static JsonSerializerSettings WorkspaceReadSettings()
        {
            // Auto writes $type only where the runtime type differs from the declared one, and it
            // reads any $type it finds; every name read passes through WorkspaceTypeBinder. Each
            // call returns a new settings object with its own binder.
            return new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = new WorkspaceTypeBinder() };
        }
        #region Save \ Load

        /// <summary>
        /// Makes XmlSerializer write a Point's X and Y as attributes named X and Y on the element,
        /// not as child elements. Reading and writing must use the same overrides; otherwise Points
        /// written as attributes are read back as 0,0.
        /// </summary>
        public static XmlAttributeOverrides GetAttributesOverride()
        {
            var attributesX = new XmlAttributes();
            var attributesY = new XmlAttributes();

            attributesX.XmlAttribute = new XmlAttributeAttribute("X");
            attributesY.XmlAttribute = new XmlAttributeAttribute("Y");

            var presentationOverrides = new XmlAttributeOverrides();
            presentationOverrides.Add(typeof(Point), "X", attributesX);
            presentationOverrides.Add(typeof(Point), "Y", attributesY);

            return presentationOverrides;
        }
        public class GetContentsArgs
        {
            public string FindString { get; set; }
            public string ReplaceString { get; set; }
        }

        #region File Methods
        /// <summary>
        /// Reads a whole PresentationModel with the Point overrides. Unlike LoadFromFile, nothing
        /// here catches errors, so a malformed file reaches the caller as the serializer's
        /// exception.
        /// </summary>
        public static PresentationModel DeserializeFromXML(string FileName)
        {
            var myObject = new PresentationModel();

            using (var fileStream = Fennedor.Helpers.IO.File.Open(FileName, FileMode.Open))
            {
                var serializer = new XmlSerializer(typeof(PresentationModel), GetAttributesOverride());
                myObject = serializer.Deserialize(fileStream) as PresentationModel;
            }

            return myObject;
        }

        /// <summary>
        /// Flattens GetScribbleMediaFiles to each item's AbsolutePath. The null check covers a
        /// first sheet whose MediaItems list is absent from the JSON.
        /// </summary>
        public static List<string> GetScribbleMediaFilePaths(string workspaceRootPath)
        {
            var mediaFilePaths = new List<string>();

            var mediaItems = GetScribbleMediaFiles(workspaceRootPath);
            
            if(mediaItems != null)
            {
                foreach (var item in mediaItems)
                    mediaFilePaths.Add(item.AbsolutePath);
            }

            return mediaFilePaths;
        }

        /// <summary>
        /// Loads the scribble JSON whose path ReactivSuite derives from the workspace root, and
        /// returns the media items of the first sheet only. A missing file or an empty Sheets list
        /// gives a new empty list, while a first sheet with no items gives null.
        /// </summary>
        public static List<MediaItemViewModel> GetScribbleMediaFiles(string workspaceRootPath)
        {
            var scribbleDataPath = ReactivSuite.GetScribbleDataFilePath(workspaceRootPath);
            if (!Fennedor.Helpers.IO.File.Exists(scribbleDataPath))
                return new List<MediaItemViewModel>();

            var jsonString = Fennedor.Helpers.IO.File.ReadAllText(scribbleDataPath);

            var serializerSettings = WorkspaceReadSettings();

            var data = JsonConvert.DeserializeObject<ScribbleDataModel>(jsonString, serializerSettings);

            // The loop body returns on its first pass, so later sheets are never read.
            foreach (var sheet in data.Sheets)
                return sheet.MediaItems;

            return new List<MediaItemViewModel>();
        }

        /// <summary>
        /// Works like the scribble variant but on stage data. Each item is disposed and the list
        /// cleared once its path is taken, so only the strings outlive the call.
        /// </summary>
        public static List<string> GetStageMediaFilePaths(string workspaceRootPath)
        {
            var mediaFilePaths = new List<string>();

            var mediaItems = GetStageMediaFiles(workspaceRootPath);

            if(mediaItems!=null)
            {
                foreach (var item in mediaItems)
                {
                    mediaFilePaths.Add(item.AbsolutePath);
                    item.Dispose();
                }
               
                mediaItems.Clear();
            }

            return mediaFilePaths;
        }

        /// <summary>
        /// Mirrors GetScribbleMediaFiles over the stage data file and StageDataModel, with the same
        /// first-sheet-only and empty-list rules.
        /// </summary>
        public static List<MediaItemViewModel> GetStageMediaFiles(string workspaceRootPath)
        {
            var stageDataPath = ReactivSuite.GetStageDataFilePath(workspaceRootPath);
            if (!Fennedor.Helpers.IO.File.Exists(stageDataPath))
                return new List<MediaItemViewModel>();

            var jsonString = Fennedor.Helpers.IO.File.ReadAllText(stageDataPath);

            var serializerSettings = WorkspaceReadSettings();

            var data = JsonConvert.DeserializeObject<StageDataModel>(jsonString, serializerSettings);

            foreach (var sheet in data.Sheets)
                return sheet.MediaItems;

            return new List<MediaItemViewModel>();
        }

        /// <summary>
        /// Builds a PresentationModel by reading attributes and nodes of a presentation XML file
        /// directly, repairing and resaving the file along the way. It returns null when the file
        /// is missing; any exception is logged, and whatever was built so far is returned. With
        /// convertMarketPlaceDownloadPath, project paths resolve under the marketplace download
        /// folder, backgrounds are copied into the first project folder, the result is saved under
        /// ApplicationDataPath and the source file is deleted. leavePreview keeps a preview path
        /// that cannot be found instead of switching to the default image.
        /// </summary>
        public static async Task<PresentationModel> LoadFromFile(string path, bool convertMarketPlaceDownloadPath = false, bool leavePreview = false)
        {
            if (!Fennedor.Helpers.IO.File.Exists(path))
                return null;

            PresentationModel presentation = null;

            try
            {
                //sometimes the attributes dont get removed?
                Fennedor.Helpers.IO.File.SetAttributes(path, FileAttributes.Normal);

                // FileShare.ReadWrite keeps other handles that have the file open for writing from
                // blocking the load. The whole document goes into an XmlDocument, so nodes can be
                // edited and saved back.
                using (var fileStream = Fennedor.Helpers.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var xmlReader = XmlReader.Create(fileStream))
                {
                    var doc = new XmlDocument() ;
                    doc.Load(xmlReader);

                    var rootElement = doc.DocumentElement;
                    if (rootElement != null)
                    {
                        // GetAttribute returns an empty string when the attribute is absent, which
                        // makes the root the file's own folder; a rooted RootPath replaces the
                        // folder entirely through Path.Combine. Example: C:\W\a.stage with
                        // RootPath a_data gives C:\W\a_data.
                        var relativeRootPath = rootElement.GetAttribute("RootPath");
                        var absRootPath = Path.Combine(Path.GetDirectoryName(path), relativeRootPath);

                        DateTime lastOpenedDate;

                        if (!DateTime.TryParse(rootElement.GetAttribute("LastOpenedDate"), out lastOpenedDate))
                            lastOpenedDate = System.DateTime.Now;

                        presentation = new PresentationModel
                        {
                            ShortName = Path.GetFileName(path),
                            FullName = path,
                            FullRoot = absRootPath,
                            RootPath = absRootPath,
                            Title = rootElement.GetAttribute("Title"),
                            Description = rootElement.GetAttribute("Description"),
                            AllowDelete = true,
                            AllowMods = true,
                            LastOpenedDate = lastOpenedDate
                        };

                        var previewImagePath = rootElement.GetAttribute("PreviewImage");
                        // A preview that is empty or a pack URI needs no disk, so the workspace
                        // counts as available; otherwise Drive.IsAvailable decides, based on the
                        // preview's full path.
                        var isWorkspaceAvailable = string.IsNullOrEmpty(previewImagePath) || previewImagePath.StartsWith("pack://");

                        if (!isWorkspaceAvailable)
                        {
                            // For file names ending in " .stage", whitespace around the directory
                            // part is trimmed before it is joined back to the file name.
                            if (presentation.ShortName.EndsWith(" .stage"))
                                previewImagePath = Path.Combine(Path.GetDirectoryName(previewImagePath).Trim(), Path.GetFileName(previewImagePath));

                            var previewImage = new FileInfo(previewImagePath);

                            isWorkspaceAvailable = Fennedor.Helpers.IO.Drive.IsAvailable(previewImage.FullName);
                        }

                        // An unavailable workspace is returned at once with IsWorkspaceAvailable
                        // false and no project paths; this early return also skips the preview
                        // fix-ups after the using block.
                        if (isWorkspaceAvailable)
                            presentation.PreviewImage = previewImagePath;
                        else
                        {
                            presentation.IsWorkspaceAvailable = false;
                            return presentation;
                        }

                        // The first sheet is the first child of the root's first child. A file
                        // without one is returned as it stands, which also skips the preview
                        // fix-ups.
                        var sheet = rootElement.FirstChild.FirstChild;
                        if (sheet == null)
                            return presentation;

                        // The sheet's last child is taken as the media item list.
                        var mediaItems = sheet.LastChild;

                        // Only the first media item is kept. Removal runs from the end, so the
                        // indices of nodes not yet removed do not shift: with 3 children, index 2
                        // and then index 1 are removed. The trimmed document is then saved back
                        // over the source file.
                        if(mediaItems.ChildNodes.Count > 1)
                        {
                            for(var i = mediaItems.ChildNodes.Count - 1; i >= 1; i--)
                                mediaItems.ChildNodes[0].ParentNode.RemoveChild(mediaItems.ChildNodes[i]);

                            await Fennedor.Reactiv.Helpers.IODocHelper.SaveToFileAsync(doc, path);
                        }

                        // The folder list is the second-to-last child of the remaining media item;
                        // its first child is the root folder, whose Path is rewritten for
                        // marketplace downloads below.
                        var folder = mediaItems.FirstChild.LastChild.PreviousSibling;
                        var rootFolder = folder.FirstChild;

                        // Every folder node must carry a Path attribute. A missing one throws, and
                        // the outer catch logs it, leaving RootProjectPaths partly filled.
                        foreach (var xmlNode in folder)
                        {
                            var media = ((XmlNode)xmlNode);

                            var currentProjectPath = media.Attributes["Path"].Value;
                            var scriboDataPath = @"%ProgramData%";

                            // Paths holding the %ProgramData% token are rebased. As many leading
                            // characters as the token has are dropped, and the rest is joined
                            // under ApplicationCommonDataPath, written back into the node and
                            // recorded.
                            if (currentProjectPath.Contains(scriboDataPath))
                            {
                                var newProjectPath = currentProjectPath.Remove(0, scriboDataPath.Length);
                                var adjustedProjectPath = media.Attributes["Path"].Value = Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, newProjectPath);
                                presentation.RootProjectPaths.Add(adjustedProjectPath);

                                string newPath = Path.Combine(AppInfo.Instance.ApplicationDataPath, presentation.ShortName);
                                
                                if(!string.IsNullOrEmpty(presentation.PreviewImage))
                                {
                                    string sourcePath = Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, presentation.PreviewImage);
                                    string destinationPath = Path.Combine(AppInfo.Instance.ApplicationDataPath, presentation.PreviewImage);
                                }
                               
                                // The document is saved as ApplicationDataPath plus the
                                // presentation's file name, once per matching folder node; each
                                // save holds all rewrites made so far.
                                await Fennedor.Reactiv.Helpers.IODocHelper.SaveToFileAsync(doc, newPath);
                            }
                            else if (convertMarketPlaceDownloadPath)
                            {
                                // Resolved against MarketplaceDownloadedPresentationsPath;
                                // Path.Combine keeps an already rooted path as it is.
                                currentProjectPath = Path.Combine(AppInfo.Instance.MarketplaceDownloadedPresentationsPath, currentProjectPath);
                                presentation.RootProjectPaths.Add(currentProjectPath);
                            }
                            else
                            {
                                // Surrounding whitespace is trimmed, but the path is otherwise
                                // kept as written, relative or not.
                                currentProjectPath = currentProjectPath.Trim();
                                presentation.RootProjectPaths.Add(currentProjectPath);
                            }
                        }
                        
                        // Marketplace import: for each background element, the image named by its
                        // first child is copied into the first project folder as background plus
                        // its extension, and Source is pointed at the copy.
                        if (convertMarketPlaceDownloadPath)
                        {
                            foreach (var xmlNode in sheet.ChildNodes)
                            {
                                // Element names are compared in lower case, so Background and
                                // BACKGROUND both match.
                                if ((xmlNode as XmlElement).Name.ToLower() == "background")
                                {
                                    var backgroundImage = (xmlNode as XmlNode).FirstChild;
                                    if (backgroundImage != null && backgroundImage.Attributes["Source"] != null)
                                    {
                                        string imagePath = backgroundImage.Attributes["Source"].Value;
                                        string imageFullPath = Path.Combine(AppInfo.Instance.MarketplaceDownloads, imagePath);
                                        // Copying needs both the downloaded image and a non-blank
                                        // first project path. If either is missing, Source is
                                        // cleared, leaving no background rather than a path to a
                                        // missing file.
                                        if (Fennedor.Helpers.IO.File.Exists(imageFullPath) && presentation.RootProjectPaths != null && presentation.RootProjectPaths.Count > 0 && !string.IsNullOrWhiteSpace(presentation.RootProjectPaths[0]))
                                        {
                                            string backgroundFolder = presentation.RootProjectPaths[0];
                                            string ext = Path.GetExtension(imageFullPath);
                                            // An image without an extension is saved as
                                            // background.jpg.
                                            if (string.IsNullOrWhiteSpace(ext))
                                                ext = ".jpg";

                                            string destinationPath = Path.Combine(backgroundFolder, "background" + ext);
                                            // When source and target are the same path, compared
                                            // case-insensitively, no copy is made and Source is
                                            // just set.
                                            if (!string.Equals(imageFullPath, destinationPath, StringComparison.OrdinalIgnoreCase))
                                            {
                                                try
                                                {
                                                    // Errors creating the folder are ignored here; if
                                                    // the folder cannot be made, the copy below fails
                                                    // and is handled there.
                                                    System.IO.Directory.CreateDirectory(backgroundFolder);
                                                }
                                                catch
                                                {
                                                }

                                                try
                                                {
                                                    // Overwrites any earlier background copy. On failure
                                                    // the error is logged as a warning and Source is
                                                    // cleared.
                                                    System.IO.File.Copy(imageFullPath, destinationPath, true);
                                                    backgroundImage.Attributes["Source"].Value = destinationPath;
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogHost.Default.Warn(ex, "Marketplace background copy failed. Source='" + imageFullPath + "' Dest='" + destinationPath + "'", nameof(LoadFromFile));
                                                    backgroundImage.Attributes["Source"].Value = string.Empty;
                                                }
                                            }
                                            else
                                                backgroundImage.Attributes["Source"].Value = destinationPath;
                                        }
                                        else
                                            backgroundImage.Attributes["Source"].Value = string.Empty;
                                    }
                                }
                            }

                            // The root folder's Path is rebuilt from FullRoot and its Name
                            // attribute: FullRoot C:\W\a_data with Name Proj gives
                            // C:\W\a_data\Proj.
                            rootFolder.Attributes["Path"].Value = Path.Combine(presentation.FullRoot, rootFolder.Attributes["Name"].Value);

                            // The converted document is saved under ApplicationDataPath with the
                            // same file name, and FullName is switched to that copy, so later
                            // saves go there.
                            string newStagePresPath = Path.Combine(AppInfo.Instance.ApplicationDataPath, presentation.ShortName);
                            await Fennedor.Reactiv.Helpers.IODocHelper.SaveToFileAsync(doc, newStagePresPath);

                            presentation.FullName = newStagePresPath;
                        }                  
                    }
                }
                // The downloaded original is deleted only after the using block has closed the
                // read handle.
                if(convertMarketPlaceDownloadPath)
                    await Fennedor.Helpers.IO.File.DeleteAsync(path);
                // Turns a null preview into an empty string, so the checks below can compare
                // against it.
                if (string.IsNullOrEmpty(presentation.PreviewImage))
                {
                    presentation.PreviewImage = "";
                }
                // Only a non-empty, non-default, non-pack preview that does not exist on disk is
                // repaired. The method first looks for it under MarketplaceDownloads; failing
                // that, unless leavePreview is set or the path starts with RootPathAlias:, it
                // switches to DefaultPreviewImage.
                if (presentation.PreviewImage != "" && !presentation.PreviewImage.Contains("presentation_preview_default"))
                {
                    if (!IsPackUri(presentation.PreviewImage))
                    {
                        if (!Fennedor.Helpers.IO.File.Exists(presentation.PreviewImage))
                        {
                            var newPreviewImagePath = Path.Combine(AppInfo.Instance.MarketplaceDownloads, presentation.PreviewImage);
                            if (Fennedor.Helpers.IO.File.Exists(newPreviewImagePath))
                            {
                                presentation.PreviewImage = newPreviewImagePath;
                            }
                            else if (!leavePreview && !presentation.PreviewImage.StartsWith("RootPathAlias:"))
                            {
                                presentation.PreviewImage = new Uri(DefaultPreviewImage).ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed; the caller receives null or a partly filled
                // presentation and must not assume every field was set.
                LogHost.Default.Error(ex, ex.Message, nameof(LoadFromFile));
            }

            return presentation;
        }
        /// <summary>
        /// Prefers the image ReactivSuite finds for the folder; a blank result falls back to
        /// DefaultPreviewImage.
        /// </summary>
        public static string GetPreviewImagePathInFolder(string inputPath)
        {
            var imagePath = ReactivSuite.GetFolderImagePath(inputPath);
            if (!string.IsNullOrWhiteSpace(imagePath))
                return imagePath;

            var defaultPreviewPath = DefaultPreviewImage;

            return defaultPreviewPath;
        }
        #endregion

        /// <summary>
        /// Case-insensitive prefix test for the application pack scheme; null does not count as a
        /// pack URI.
        /// </summary>
        private static bool IsPackUri(string path)
        {
            return (path != null && path.StartsWith("pack://application:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Saves back to FullName, which for converted marketplace downloads is the copy under
        /// ApplicationDataPath.
        /// </summary>
        public static async Task<bool> SaveToFileAsync(PresentationModel presentation)
        {
            return await SaveToFileAsync(presentation, presentation.FullName, GetAttributesOverride());
        }

        /// <summary>
        /// Saves to another path with the standard Point overrides.
        /// </summary>
        public static async Task<bool> SaveToFileAsync(PresentationModel presentation, string savePath)
        {
            return await SaveToFileAsync(presentation, savePath, GetAttributesOverride());
        }

        /// <summary>
        /// Save Presentation to a XML file
        /// </summary>
        /// <param name="presentation"></param>
        /// <param name="savePath"></param>
        /// <param name="presentationOverrides"></param>
        /// <returns></returns>
        public static async Task<bool> SaveToFileAsync(PresentationModel presentation, string savePath, XmlAttributeOverrides presentationOverrides)
        {
            // Writes to a temporary file derived from savePath first and moves it over the target
            // only afterwards, so a failed serialization leaves the existing file as it was.
            var tmpFileName = Fennedor.Helpers.IO.File.GetTempFilePath(savePath);
            //Serialize object to a text file.

            try
            {
                // Serialization runs as the active user through Impersonate. Any exception there,
                // including one from creating the writer, makes the method return false without
                // moving anything.
                AppInfo.Instance.ActiveUser.Impersonate(() =>
                {
                    using (TextWriter pWriter = new StreamWriter(tmpFileName))
                    {
                        var pSerializer = new XmlSerializer(typeof(PresentationModel), presentationOverrides);

                        pSerializer.Serialize(pWriter, presentation);
                    }
                });
            }
            catch (Exception)
            {
                return false;
            }

            // The result is whatever the move reports, so true means the new file is in place.
            return await Fennedor.Helpers.IO.File.MoveAsync(tmpFileName, savePath);
        }
        #endregion

        /// <summary>
        /// Returns Title, or an empty string when it is null, so text built from a presentation
        /// never contains null.
        /// </summary>
        public override string ToString()
        {
            return (Title ?? "");
        }

        /// <summary>
        /// Picks a model's preview: the image ReactivSuite finds in its first project folder, or
        /// else a built-in image chosen by Type. RootProjectPaths must hold at least one entry,
        /// because index 0 is always read.
        /// </summary>
        public static string GetPreviewImage(PresentationModel model)
        {
            var imagePath = ReactivSuite.GetFolderImagePath(model.RootProjectPaths[0]);
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                switch (model.Type)
                {
                    case PresentationType.Normal:
                        return "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/presentation_preview_default.png";             
                    case PresentationType.Quick:
                        return "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/presentation_default.png";
                    case PresentationType.Usb:
                        return "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/USB_icon.png";
                    case PresentationType.AddNew:
                        // The add-new image depends on AppInfo.Instance.IsIwbSku.
                        if (AppInfo.Instance.IsIwbSku)
                            return "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/AddNewWorkspaceDragDropIwb.png";
                        else
                            return "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/AddNewWorkspaceDragDropPro.png";                    
                    // Any other type gets an empty string, not a default image.
                    default:
                        return string.Empty;
                }
            }
            else
            {
                return imagePath;
            }
        }
        /// <summary>
        /// Releases nothing: the call only sets disposed, so repeated calls, including the
        /// finalizer's, do no further work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        // Finalizer.
        ~Presentation()
        {
            Dispose(false);
        }

        // Implement IDisposable.
        public void Dispose()
        {
            // SuppressFinalize after Dispose(true) stops the finalizer from making a second call.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Bindable display record holding bounds, an id, and the Primary and Cast flags; each setter
    /// raises a notification only when the value changes.
    /// </summary>
    public class ReactiveScreen : ReactiveObject
    {
        private Rect bounds;
        private int id;
        private bool primary;
        private bool cast;

        /// <summary>
        /// Assigns through the properties, so the same change checks apply; primary and cast
        /// default to false.
        /// </summary>
        public ReactiveScreen(Rect bounds, int id, bool primary = false, bool cast = false)
        {
            this.Bounds = bounds;
            this.Id = id;
            this.Primary = primary;
            this.Cast = cast;
        }

        public Rect Bounds
        {
            get { return bounds; }
            set { this.RaiseAndSetIfChanged(ref bounds, value); }
        }

        public int Id
        {
            get { return id; }
            set { this.RaiseAndSetIfChanged(ref id, value); }
        }

        public bool Primary
        {
            get { return primary; }
            set { this.RaiseAndSetIfChanged(ref primary, value); }
        }

        public bool Cast
        {
            get { return cast; }
            set { this.RaiseAndSetIfChanged(ref cast, value); }
        }
    }

    /// <summary>
    /// Root object of the scribble JSON file read by GetScribbleMediaFiles.
    /// </summary>
    public class ScribbleDataModel
    {
        /// <summary>
        /// Defaults for a new scribble: a 32-character hex Id (a GUID without hyphens), the current
        /// time as Created, and LastSheetId 0. Json.NET runs this constructor before filling
        /// properties, so values in the file replace these defaults, and Sheets stays null unless
        /// the file provides it.
        /// </summary>
        public ScribbleDataModel()
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            Created = DateTime.Now;
            LastSheetId = 0;
        }

        public string Name { get; set; }
        public double XPos { get; set; }
        public double YPos { get; set; }
        public double CanvasWidth { get; set; }
        public double CanvasHeight { get; set; }
        public double Scale { get; set; }
        public bool Pinned { get; set; }
        public string Thumb { get; set; }
        public string Id { get; set; }
        public int LastSheetId { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Created { get; set; }
        public List<ScribbleSheetModel> Sheets { get; set; }
    }

    /// <summary>
    /// Placement of one media file: position, scale on each axis, rotation and centre. Path is
    /// fixed by the constructor, while every other value can change later.
    /// </summary>
    public class MediaItem
    {
        public MediaItem(string path, double xPos, double yPos, double scaleX, double scaleY, double rotationAngle, double centerX, double centerY)
        {
            Path = path;
            Xpos = xPos;
            YPos = yPos;
            ScaleX = scaleX;
            ScaleY = scaleY;
            Rotation = rotationAngle;
            CenterX = centerX;
            CenterY = centerY;
        }

        public string Path { get; }
        public double Xpos { get; set; }
        public double YPos { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double Rotation { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    /// <summary>
    /// One sheet of scribble data. The helpers above read only the first sheet's MediaItems and
    /// return a null list as null.
    /// </summary>
    public class ScribbleSheetModel
    {
        public int Id { get; set; }
        public List<MediaItemViewModel> MediaItems { get; set; }
        public List<PaginationPageModel> PaginationPages { get; set; }
}

    /// <summary>
    /// Base for tree nodes: both flags start true, so a new node is expanded and selected until
    /// changed.
    /// </summary>
    public class TreeModelBase : ReactiveObject
    {
        private bool _IsExpanded = true;
        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set { this.RaiseAndSetIfChanged(ref _IsExpanded, value); }
        }

        private bool _IsSelected = true;
        public bool IsSelected
        {
            get { return _IsSelected; }
            set { this.RaiseAndSetIfChanged(ref _IsSelected, value); }
        }
    }

    /// <summary>
    /// Node in a tree of uploaded files: Items holds the children and Parent points back up, and
    /// both are set by whatever builds the tree. Selected is nullable, so it can hold a third state
    /// besides true and false.
    /// </summary>
    public class UploadedFilesModel : ReactiveObject
    {
        private string _Name;
        private string _FullName;
        private System.Windows.Media.Imaging.BitmapImage _ImageSource;
        private bool? _Selected;
        private UploadedFilesModel _Parent;
        private string _SortName;

        public UploadedFilesModel()
        {
            // Items starts empty, so a leaf still has a collection; replacing Items raises no
            // change notification.
            Items = new ObservableCollection<UploadedFilesModel>();
        }

        public string Name
        {
            get { return _Name; }
            set { this.RaiseAndSetIfChanged(ref _Name, value); }
        }

        public string FullName
        {
            get { return _FullName; }
            set { this.RaiseAndSetIfChanged(ref _FullName, value); }
        }

        public System.Windows.Media.Imaging.BitmapImage ImageSource
        {
            get { return _ImageSource; }
            set { this.RaiseAndSetIfChanged(ref _ImageSource, value); }
        }

        public ObservableCollection<UploadedFilesModel> Items
        {
            get;
            set;
        }

        public bool? Selected
        {
            get { return _Selected; }
            set { this.RaiseAndSetIfChanged(ref _Selected, value); }
        }

        public UploadedFilesModel Parent
        {
            get { return _Parent; }
            set { this.RaiseAndSetIfChanged(ref _Parent, value); }
        }

        public string SortName
        {
            get { return _SortName; }
            set { this.RaiseAndSetIfChanged(ref _SortName, value); }
        }

        /// <summary>
        /// Joins SortName and FullName; a null part adds nothing to the text.
        /// </summary>
        public override string ToString()
        {
            return SortName + ", Path: " + FullName;
        }
    }

    /// <summary>
    /// Plain data record without change notification: an id from UserTypeEnum, a name and an icon.
    /// </summary>
    public class ServiceProviderModel
    {
        public Fennedor.Reactiv.Enums.UserTypeEnum ID { get; set; }
        public string Name { get; set; }
        public System.Windows.Media.Imaging.BitmapImage Icon { get; set; }
    }

    /// <summary>
    /// Bindable avatar data: display name, image, initials and two colour strings, both of which
    /// start as "Transparent" until set.
    /// </summary>
    public class UserAvatarModel : ReactiveObject
    {
        private string displayName;
        private System.Windows.Media.Imaging.BitmapImage image;
        private string initials;
        private string background = "Transparent";
        private string foreground = "Transparent";

        public string DisplayName
        {
            get { return displayName; }
            set { this.RaiseAndSetIfChanged(ref displayName, value); }
        }

        public System.Windows.Media.Imaging.BitmapImage Image
        {
            get { return image; }
            set { this.RaiseAndSetIfChanged(ref image, value); }
        }

        public string Initials
        {
            get { return initials; }
            set { this.RaiseAndSetIfChanged(ref initials, value); }
        }

        public string Background
        {
            get { return background; }
            set { this.RaiseAndSetIfChanged(ref background, value); }
        }

        public string Foreground
        {
            get { return foreground; }
            set { this.RaiseAndSetIfChanged(ref foreground, value); }
        }
    }

}
