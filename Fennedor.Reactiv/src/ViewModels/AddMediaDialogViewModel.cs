using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Interfaces;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The library's "add new" window (AddMediaDialogView): picks media files in the app's picker
    /// and copies them into the media tab's current folder, where the folder watcher lists them.
    /// AddSharedMediaDialogViewModel builds on it for the user's own media folders. Written from
    /// its callers.
    /// </summary>
    public class AddMediaDialogViewModel : ReactiveObject, IReactiveObject<CustomMessageBoxResult>, IActivatableViewModel, IDisposable
    {
        protected readonly CompositeDisposable disposables = new CompositeDisposable();
        protected readonly IStandardMessageBoxService dialogBox = Locator.Current.GetService<IStandardMessageBoxService>();
        private bool disposed;

        public AddMediaDialogViewModel()
        {
            AddFilesCommand = ReactiveCommand.CreateFromTask(AddFilesAsync).DisposeWith(disposables);
        }

        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        public AppInfo AppInfo { get; } = AppInfo.Instance;

        /// <summary>Picks files and copies them into the current library folder; yields the new paths.</summary>
        public ReactiveCommand<Unit, List<string>> AddFilesCommand { get; private set; }

        private async Task<List<string>> AddFilesAsync()
        {
            var target = LibraryViewModel.GetCurrentFolder();
            var picked = await Locator.Current.GetService<IFileExplorerService>().ShowFileDialogAsync(this, false, FileMasks.Supported, null);
            if (string.IsNullOrEmpty(target) || picked == null || picked.Count == 0)
                return new List<string>();

            return await CopyIntoFolderAsync(picked, target);
        }

        /// <summary>
        /// Copies the picked files into folder, each under a free name ("name (1).ext" when the
        /// name is taken); a file that fails to copy is logged and left out.
        /// </summary>
        internal static async Task<List<string>> CopyIntoFolderAsync(IEnumerable<BaseFSModel> files, string folder)
        {
            var copied = new List<string>();
            foreach (var file in files)
            {
                var source = string.IsNullOrEmpty(file.PhysicalPath) ? file.Path : file.PhysicalPath;
                if (!file.IsFile || string.IsNullOrEmpty(source))
                    continue;
                try
                {
                    var dest = await Fennedor.Helpers.IO.Util.CreateUniquePathAsync(Path.Combine(folder, Path.GetFileName(source)));
                    await Task.Run(() => System.IO.File.Copy(source, dest, false));
                    copied.Add(dest);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    LogHost.Default.Error(e, $"Could not copy {source} to {folder}");
                }
            }
            return copied;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                    disposables.Dispose();
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
