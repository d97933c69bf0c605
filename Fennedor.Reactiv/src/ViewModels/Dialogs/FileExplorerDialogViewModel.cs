/*
 * Backs a file explorer dialog that pairs a folder tree with a FileExplorerPanelViewModel and
 * changes the disk directly. AddFolderCommand creates a folder under the panel's current folder,
 * RenameFolderCommand moves the item chosen through ShowRenameFolderDialog, and DeleteFolder
 * removes an item after a Yes/No prompt. The in-memory models change only after the disk call
 * succeeds. IO and access errors become ErrorMessage with ShowErrorDialog raised. The add, rename
 * and error pop-ups are flags the view shows, and the view model opens and closes them by setting
 * those flags.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.ViewModels.Settings.Admin;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// The explorer dialog (FileExplorerDialogView): a folder tree beside the file panel
    /// (FileExplorerPanelViewModel), with new folder, rename and delete on the disk. A double
    /// press on a file closes it with OK. Written from its callers.
    /// </summary>
    public class FileExplorerDialogViewModel : ReactiveObject, IReactiveObject<StandardMessageBoxResult>, IWindowHostSessionRequired, IActivatableViewModel, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Resolved once, when the view model is constructed.
        /// </summary>
        private readonly IStandardMessageBoxService dialogBox = Locator.Current.GetService<IStandardMessageBoxService>();
        private bool showDirTree = true;
        private bool showAddFolderDialog;
        private bool showErrorDialog;
        private bool showRenameFolderDialog;
        private string newFolderName;
        private string errorMessage;
        private BaseFSModel folderToRename;
        private bool disposed;

        public FileExplorerDialogViewModel()
        {
            // A registered panel is reused; otherwise the dialog makes its own.
            FileExplorerPanel = Locator.Current.GetService<FileExplorerPanelViewModel>() ?? new FileExplorerPanelViewModel();

            // Enabled only while NewFolderName has non-whitespace text, so AddFolder can trim it
            // without a null check.
            AddFolderCommand = ReactiveCommand.Create(AddFolder,
                this.WhenAnyValue(x => x.NewFolderName).Select(x => !string.IsNullOrWhiteSpace(x))).DisposeWith(disposables);
            // Has no can-execute condition; RenameFolder itself rejects bad names.
            RenameFolderCommand = ReactiveCommand.Create<string>(RenameFolder).DisposeWith(disposables);
        }

        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        public IWindowHostSession Session { get; set; }

        public FileExplorerPanelViewModel FileExplorerPanel { get; }

        public FloatingKeyboardViewModel FloatingKeyboardViewModel { get; } = new FloatingKeyboardViewModel();

        public bool ShowDirTree { get => showDirTree; set => this.RaiseAndSetIfChanged(ref showDirTree, value); }

        public bool ShowAddFolderDialog { get => showAddFolderDialog; set => this.RaiseAndSetIfChanged(ref showAddFolderDialog, value); }

        public bool ShowErrorDialog { get => showErrorDialog; set => this.RaiseAndSetIfChanged(ref showErrorDialog, value); }

        public bool IsRenameFolderDialogOpen { get => showRenameFolderDialog; set => this.RaiseAndSetIfChanged(ref showRenameFolderDialog, value); }

        public string NewFolderName { get => newFolderName; set => this.RaiseAndSetIfChanged(ref newFolderName, value); }

        public string ErrorMessage { get => errorMessage; set => this.RaiseAndSetIfChanged(ref errorMessage, value); }

        public BaseFSModel FolderToRename { get => folderToRename; private set => this.RaiseAndSetIfChanged(ref folderToRename, value); }

        /// <summary>Creates NewFolderName in the panel's current folder.</summary>
        public ReactiveCommand<Unit, Unit> AddFolderCommand { get; }

        /// <summary>Renames FolderToRename to the given name.</summary>
        public ReactiveCommand<string, Unit> RenameFolderCommand { get; }

        public void ShowRenameFolderDialog(BaseFSModel folder)
        {
            // A null folder leaves the rename pop-up closed.
            if (folder == null)
                return;
            FolderToRename = folder;
            IsRenameFolderDialogOpen = true;
        }

        /// <summary>Deletes the folder (or file) from disk after the user confirms, and drops it from its parent.</summary>
        public async void DeleteFolder(BaseFSModel folder)
        {
            // Items without a path are skipped without a prompt.
            if (folder == null || string.IsNullOrEmpty(folder.Path))
                return;

            // The prompt shows the item's alias; any answer but Yes stops here.
            var answer = await dialogBox.ShowMessageBoxAsync(folder.Alias, StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Question, true);
            if (answer != StandardMessageBoxResult.Yes)
                return;

            try
            {
                // The disk work runs off the calling thread. Directories are removed recursively
                // with everything in them.
                await Task.Run(() =>
                {
                    if (folder.IsFile)
                        System.IO.File.Delete(folder.Path);
                    else
                        System.IO.Directory.Delete(folder.Path, true);
                });
                // The item leaves both its tree parent and the panel list, only after the delete
                // succeeded.
                folder.Parent?.Items.Remove(folder);
                FileExplorerPanel.ItemList?.Remove(folder);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Only IO and access errors are caught here.
                ShowError(e.Message);
            }
        }

        private void AddFolder()
        {
            var parent = FileExplorerPanel.CurrentFolder;
            // PhysicalPath wins over Path when set. A parent with only Path uses Path, and with
            // neither, or no current folder, nothing happens.
            var parentPath = parent == null ? null : (string.IsNullOrEmpty(parent.PhysicalPath) ? parent.Path : parent.PhysicalPath);
            if (string.IsNullOrEmpty(parentPath))
                return;

            // Surrounding spaces go, so "  Clips " becomes "Clips".
            var name = NewFolderName.Trim();
            // A name containing a character such as '/' is refused, and the name itself is shown
            // as the error text.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                ShowError(name);
                return;
            }

            var path = Path.Combine(parentPath, name);
            // An existing folder or file with that name is refused the same way instead of being
            // reused.
            if (System.IO.Directory.Exists(path) || System.IO.File.Exists(path))
            {
                ShowError(name);
                return;
            }

            try
            {
                System.IO.Directory.CreateDirectory(path);
                // The new model is given full read, write and create permissions for the folder
                // just made.
                var model = new FolderFSModel { ID = name, Alias = name, Parent = parent, Path = path, HasReadPermission = true, HasWritePermission = true, CanCreateFolder = true };
                // Insertion into the tree is not awaited. The name is cleared at once, which also
                // disables AddFolderCommand.
                parent.InsertFolder(model).Forget();
                NewFolderName = null;
                ShowAddFolderDialog = false;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                ShowError(e.Message);
            }
        }

        private void RenameFolder(string name)
        {
            var folder = FolderToRename;
            // The pop-up closes first, so an empty or invalid name simply closes it with nothing
            // changed.
            IsRenameFolderDialogOpen = false;
            if (folder == null || string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return;

            try
            {
                // Trailing separators are trimmed so GetDirectoryName gives the parent, not the
                // folder itself. Example: "C:\A\B\" gives "C:\A", and renaming to "New" targets
                // "C:\A\New".
                var target = Path.Combine(Path.GetDirectoryName(folder.Path.TrimEnd('\\', '/')), name.Trim());
                if (folder.IsFile)
                    System.IO.File.Move(folder.Path, target);
                else
                    System.IO.Directory.Move(folder.Path, target);
                // The model's path and alias change only after the move succeeded.
                folder.Path = target;
                folder.Alias = name.Trim();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                ShowError(e.Message);
            }
        }

        private void ShowError(string message)
        {
            ErrorMessage = message;
            ShowErrorDialog = true;
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposables.Dispose();
                disposed = true;
            }
        }
    }
}
