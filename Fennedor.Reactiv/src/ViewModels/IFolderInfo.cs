using System.Threading.Tasks;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A folder with a background (a workspace folder, FolderModel, or the Speech/PITCH background
    /// folder, BGFolderModel) and its folder data (background brightness/blur, branding image),
    /// kept in the folder's cache as a .fo file.
    /// </summary>
    public interface IFolderInfo
    {
        string AbsolutePath { get; set; }

        string BackgroundFilePath { get; set; }

        string BrandingImagePath { get; set; }

        WorkspaceFolderDataModel WorkspaceFolderDataModel { get; set; }

        MediaItemViewModel BackgroundViewModel { get; }

        FolderViewModel Parent { get; }

        Task LoadMetadata();

        Task SaveMetadata();
    }
}
