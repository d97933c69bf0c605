using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Fennedor.Reactiv.Models
{
    public class PresentationSheetModel
    {
        [XmlElement("Background")]
        public PresentationBackgroundModel Background { get; set; }

        [XmlArray("Items")]
        [XmlArrayItem("Library")]
        public List<PresentationLibraryModel> Items { get; set; } = new List<PresentationLibraryModel>();
    }

    public class PresentationBackgroundModel
    {
        [XmlElement("Background")]
        public PresentationImageModel Background { get; set; }
    }

    public class PresentationImageModel
    {
        [XmlAttribute]
        public string Source { get; set; }
    }

    public class PresentationLibraryModel
    {
        [XmlArray("Folders")]
        [XmlArrayItem("Folder")]
        public List<PresentationFolderModel> Folders { get; set; } = new List<PresentationFolderModel>();

        /// <summary>The library's own items; a new workspace has none (the element is still written, the reader expects it after Folders).</summary>
        [XmlArray("Items")]
        [XmlArrayItem("Item")]
        public List<PresentationFolderModel> Items { get; set; } = new List<PresentationFolderModel>();
    }

    public class PresentationFolderModel
    {
        [XmlAttribute]
        public string Path { get; set; }

        [XmlAttribute]
        public string Name { get; set; }
    }

    /// <summary>Whether a workspace is being created or edited (PresentationIOService.ProcessSavePresentation*).</summary>
    public enum AddEditMode
    {
        Add,
        Edit
    }

    public enum PresentationType
    {
        Normal,
        Quick,
        QuickStart,
        Usb,
        AddNew
    }

    /// <summary>What the event log stores about one open workspace (see EventLogHelper.LogPresentationEndAsync).</summary>
    public interface IPresentationStatistics
    {
    }

    /// <summary>
    /// Usage of one open workspace: its id, files uploaded to it, scribble files made, and the time
    /// spent in each app (Update is called with the app being left).
    /// </summary>
    public class PresentationStatistics : IPresentationStatistics, ICloneable
    {
        private DateTime lastUpdate;

        public PresentationStatistics()
        {
            StartDate = DateTime.Now;
            lastUpdate = StartDate;
        }

        public Guid PresentationID { get; set; } = Guid.NewGuid();

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public int NoFilesUploaded { get; set; }

        public int NoScribbleFIles { get; set; }

        /// <summary>Seconds spent in each app.</summary>
        public Dictionary<AppID, double> AppTimes { get; set; } = new Dictionary<AppID, double>();

        /// <summary>Adds the time since the last update to the app that was running.</summary>
        public void Update(AppID app)
        {
            var now = DateTime.Now;
            AppTimes.TryGetValue(app, out var seconds);
            AppTimes[app] = seconds + (now - lastUpdate).TotalSeconds;
            lastUpdate = now;
            EndDate = now;
        }

        public object Clone()
        {
            var copy = (PresentationStatistics)MemberwiseClone();
            copy.AppTimes = new Dictionary<AppID, double>(AppTimes);
            return copy;
        }
    }
}
