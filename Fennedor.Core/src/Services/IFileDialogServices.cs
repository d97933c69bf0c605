/*
 * Contracts for an open-file dialog, a save-file dialog and a folder picker. Each has synchronous
 * Show overloads that return a bool and pass the chosen path through an out parameter. Each also
 * has ShowAsync overloads that return a result object instead, since async methods cannot have out
 * parameters. Longer overloads add a filter and then an initial path to the shorter ones.
 */
using System.Threading.Tasks;

namespace Fennedor.Services
{
    /// <summary>
    /// Single and multiple selection are chosen by the out parameter's type in Show, but by the
    /// multiselect flag in ShowAsync, since both ShowAsync forms return the same
    /// OpenFileDialogResult.
    /// </summary>
    public interface IOpenFileDialogService
    {
        bool Show(string caption, out string filePath);
        bool Show(string caption, string filter, out string filePath);
        bool Show(string caption, string filter, string initialPath, out string filePath);
        /// <summary>
        /// Differs from the string overload only in the out type, so the caller's variable picks
        /// the overload.
        /// </summary>
        bool Show(string caption, out string[] filePaths);
        bool Show(string caption, string filter, out string[] filePaths);
        bool Show(string caption, string filter, string initialPath, out string[] filePaths);
        Task<OpenFileDialogResult> ShowAsync(string caption);
        Task<OpenFileDialogResult> ShowAsync(string caption, string filter);
        Task<OpenFileDialogResult> ShowAsync(string caption, string filter, string initialPath);
        Task<OpenFileDialogResult> ShowAsync(string caption, bool multiselect);
        Task<OpenFileDialogResult> ShowAsync(string caption, string filter, bool multiselect);
        Task<OpenFileDialogResult> ShowAsync(string caption, string filter, string initialPath, bool multiselect);
    }

    /// <summary>
    /// Offers single-path overloads only.
    /// </summary>
    public interface ISaveFileDialogService
    {
        bool Show(string caption, out string filePath);
        bool Show(string caption, string filter, out string filePath);
        bool Show(string caption, string filter, string initialPath, out string filePath);
        Task<SaveFileDialogResult> ShowAsync(string caption);
        Task<SaveFileDialogResult> ShowAsync(string caption, string filter);
        Task<SaveFileDialogResult> ShowAsync(string caption, string filter, string initialPath);
    }

    /// <summary>
    /// Has no filter overloads, so initialPath is the second argument here.
    /// </summary>
    public interface IFolderBrowserDialogService
    {
        bool Show(string caption, out string directoryPath);
        bool Show(string caption, string initialPath, out string directoryPath);
        Task<FolderBrowserDialogResult> ShowAsync(string caption);
        Task<FolderBrowserDialogResult> ShowAsync(string caption, string initialPath);
    }
}
