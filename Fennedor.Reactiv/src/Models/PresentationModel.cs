using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ReactiveUI;

namespace Fennedor.Reactiv.Models
{
    /// <summary>
    /// A workspace ("presentation") as the lobby lists it and as its .stage file stores it
    /// (Presentation.SaveToFileAsync / LoadFromFile): the attributes of Presentation plus the
    /// preview image and the sheets. The file reads
    /// &lt;Presentation ...&gt;&lt;Sheets&gt;&lt;Sheet&gt;&lt;Background&gt;&lt;Background Source=".."/&gt;&lt;/Background&gt;
    /// &lt;Items&gt;&lt;Library&gt;&lt;Folders&gt;&lt;Folder Path=".."/&gt;&lt;/Folders&gt;&lt;Items/&gt;&lt;/Library&gt;&lt;/Items&gt;&lt;/Sheet&gt;&lt;/Sheets&gt;&lt;/Presentation&gt;,
    /// the shape LoadFromFile walks (first sheet, its last child, the library's folder list).
    /// </summary>
    [XmlRoot("Presentation")]
    public class PresentationModel : Presentation
    {
        private string previewImage;
        private bool isWorkspaceAvailable = true;
        private bool showBusy;
        private bool initialStageEntry = true;
        private bool initialScribbleEntry = true;
        private Fennedor.Reactiv.ViewModels.FolderViewModel rootFolder;

        [XmlAttribute]
        public string PreviewImage
        {
            get { return previewImage; }
            set { this.RaiseAndSetIfChanged(ref previewImage, value); }
        }

        [XmlArray("Sheets")]
        [XmlArrayItem("Sheet")]
        public List<PresentationSheetModel> Sheets { get; set; } = new List<PresentationSheetModel>();

        /// <summary>False when the drive or share the workspace lies on is not reachable.</summary>
        [XmlIgnore]
        public bool IsWorkspaceAvailable
        {
            get { return isWorkspaceAvailable; }
            set { this.RaiseAndSetIfChanged(ref isWorkspaceAvailable, value); }
        }

        /// <summary>Shown on the workspace tile while it is being opened.</summary>
        [XmlIgnore]
        public bool ShowBusy
        {
            get { return showBusy; }
            set { this.RaiseAndSetIfChanged(ref showBusy, value); }
        }

        /// <summary>True until the Stage has loaded this workspace's stage data once.</summary>
        [XmlIgnore]
        public bool InitialStageEntry
        {
            get { return initialStageEntry; }
            set { this.RaiseAndSetIfChanged(ref initialStageEntry, value); }
        }

        /// <summary>True until the Scribble has loaded this workspace's scribble data once.</summary>
        [XmlIgnore]
        public bool InitialScribbleEntry
        {
            get { return initialScribbleEntry; }
            set { this.RaiseAndSetIfChanged(ref initialScribbleEntry, value); }
        }

        /// <summary>The library's first folder (the workspace folder) while the workspace is open; watched for changes.</summary>
        [XmlIgnore]
        public Fennedor.Reactiv.ViewModels.FolderViewModel RootFolder
        {
            get { return rootFolder; }
            set { this.RaiseAndSetIfChanged(ref rootFolder, value); }
        }
    }
}
