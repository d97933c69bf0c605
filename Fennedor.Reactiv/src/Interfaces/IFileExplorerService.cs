using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ReactiveUI;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Interfaces
{
    /// <summary>
    /// Lets the user pick folders or files in the app's own picker dialog (ReactivFilePickerService).
    /// An empty list (or null for a folder) means nothing was picked.
    /// </summary>
    public interface IFileExplorerService
    {
        /// <summary>The extensions offered by the last dialog.</summary>
        HashSet<string> FileMasks { get; }

        /// <summary>The mode of the last dialog.</summary>
        FileSelectionEnum SelectionMode { get; }

        Task<BaseFSModel> ShowFolderDialogAsync(ReactiveObject ownerViewModel, string title);

        Task<BaseFSModel> ShowFolderDialogAsync(ReactiveObject ownerViewModel, BaseFSModel parentFolder, string title);

        Task<BaseFSModel> ShowFolderDialogAsync(ReactiveObject ownerViewModel, DirectoryInfo parentFolder, string title);

        Task<BaseFSModel> ShowFolderDialogAsync(ReactiveObject ownerViewModel, string parentFolder, string title);

        Task<List<BaseFSModel>> ShowFileDialogAsync(ReactiveObject ownerViewModel, bool singleSelect, FileMasks masks, string title);

        Task<List<BaseFSModel>> ShowFileDialogAsync(ReactiveObject ownerViewModel, bool singleSelect, DirectoryInfo parentFolder, FileMasks masks, string title);

        Task<List<BaseFSModel>> ShowDialogAsync(ReactiveObject ownerViewModel, DirectoryInfo parentFolder, FileSelectionEnum mode, FileMasks masks, string title);
    }
}
