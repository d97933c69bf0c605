using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Services;
using File = Fennedor.Helpers.IO.File;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// Last step of "save pages as PDF" (PaginationService.CreatePDF): the PDF is already written
    /// to TempFilePath; the user confirms or changes the name, and Save copies the file to
    /// SaveDirectory\SaveFileName.pdf. Cancel drops the temporary file.
    /// </summary>
    public class PaginationSaveDialogViewModel : ReactiveObject<StandardMessageBoxResult>, IDialogHostSessionRequired, IEnableLogger, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private string saveFileName;
        private string errorMessage;

        public PaginationSaveDialogViewModel()
        {
            SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync).DisposeWith(disposables);
            CancelCommand = ReactiveCommand.CreateFromTask(CancelAsync).DisposeWith(disposables);
        }

        public IDialogHostSession Session { get; set; }

        /// <summary>The PDF as written by the pagination service, next to the target folder.</summary>
        public string TempFilePath { get; set; }

        /// <summary>File name without the .pdf extension.</summary>
        public string SaveFileName { get => saveFileName; set => this.RaiseAndSetIfChanged(ref saveFileName, value); }

        public string SaveDirectory { get; set; }

        /// <summary>Why the last Save did not go through; empty when nothing failed.</summary>
        public string ErrorMessage { get => errorMessage; set => this.RaiseAndSetIfChanged(ref errorMessage, value); }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        /// <summary>Full path Save writes to.</summary>
        public string TargetFilePath => Path.Combine(SaveDirectory ?? string.Empty, (SaveFileName ?? string.Empty).Trim() + ".pdf");

        private async Task SaveAsync()
        {
            var name = SaveFileName?.Trim();
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                ErrorMessage = LocalizationProviderHelper.GetLocalizedValue<string>("InvalidTitle");
                return;
            }

            var target = TargetFilePath;
            if (File.Exists(target))
            {
                ErrorMessage = LocalizationProviderHelper.GetLocalizedValue<string>("FileExists");
                return;
            }

            if (!await File.CopyAsync(TempFilePath, target, false))
            {
                ErrorMessage = LocalizationProviderHelper.GetLocalizedValue<string>("SaveFailed");
                return;
            }

            await File.DeleteAsync(TempFilePath);
            ErrorMessage = string.Empty;
            Session?.Close(StandardMessageBoxResult.OK);
        }

        private async Task CancelAsync()
        {
            await File.DeleteAsync(TempFilePath);
            Session?.Close(StandardMessageBoxResult.Cancel);
        }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
