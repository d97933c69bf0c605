using System.Threading.Tasks;
using System.Xml.Serialization;
using Fennedor.Reactiv.Models;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A library folder as the background settings see it: its background file and the settings kept
    /// for it in the folder's cache (read and written as BGFolderModel does), and its parent folder.
    /// </summary>
    public partial class FolderViewModel : IFolderInfo
    {
        private FolderViewModel parent;
        private MediaItemViewModel backgroundViewModel;

        /// <summary>The folder this one is listed in; null for a top folder.</summary>
        [XmlIgnore, JsonIgnore]
        public FolderViewModel Parent { get => parent; set => this.RaiseAndSetIfChanged(ref parent, value); }

        [XmlIgnore, JsonIgnore]
        public WorkspaceFolderDataModel WorkspaceFolderDataModel { get; set; }

        /// <summary>The item for the folder's background file; null when the folder has none.</summary>
        [XmlIgnore, JsonIgnore]
        public MediaItemViewModel BackgroundViewModel
        {
            get
            {
                var path = BackgroundFilePath;
                if (backgroundViewModel?.AbsolutePath != path)
                    backgroundViewModel = CreateFileObject(path);
                return backgroundViewModel;
            }
        }

        public async Task LoadMetadata()
        {
            var model = await BGFolderModel.CreateBGFolderModel(BackgroundViewModel);
            WorkspaceFolderDataModel = model.WorkspaceFolderDataModel;
        }

        public Task SaveMetadata() => new BGFolderModel
        {
            AbsolutePath = AbsolutePath,
            BackgroundFilePath = BackgroundFilePath,
            WorkspaceFolderDataModel = WorkspaceFolderDataModel,
        }.SaveMetadata();
    }
}
