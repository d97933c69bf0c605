using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using Fennedor.Helpers;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Services;
using ReactiveUI;


namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// The answer of the upload dialog. Cancel is the default value, so a dialog closed from
    /// outside counts as cancelled.
    /// </summary>
    public enum FileUploadDialogResult
    {
        Cancel,
        Ok,
        Launch
    }

    /// <summary>
    /// View model for the dialog shown when a remote device sends files (IsFileUpload) or a web
    /// link (WebQueryString). Items is the tree of the uploaded folder; the user ticks the files to
    /// keep, and the session closes with Ok (copy the ticked files), Launch (open the link) or
    /// Cancel.
    /// </summary>
    public class FileUploadDialogViewModel : ReactiveObject<FileUploadDialogResult>, IDialogHostSessionRequired, IDisposable
    {
        public IDialogHostSession Session { get; set; }

        public FileUploadDialogViewModel()
        {
            OkCommand = ReactiveCommand.CreateFromTask(async () =>
                await UIThreadHelper.RunAsync(() => Close(FileUploadDialogResult.Ok)));

            LaunchCommand = ReactiveCommand.CreateFromTask(async () =>
                await UIThreadHelper.RunAsync(() => Close(FileUploadDialogResult.Launch)));

            CancelCommand = ReactiveCommand.CreateFromTask(async () =>
                await UIThreadHelper.RunAsync(() => Close(FileUploadDialogResult.Cancel)));

            Disposables.Add(OkCommand);
            Disposables.Add(LaunchCommand);
            Disposables.Add(CancelCommand);
        }

        string _UserName;
        public string UserName
        {
            get => _UserName;
            set => this.RaiseAndSetIfChanged(ref _UserName, value);
        }

        string _UploadFolder;
        /// <summary>
        /// The folder the device uploaded into. Setting it fills Items with its supported files
        /// (all ticked); later uploads from the same device are merged in by the caller.
        /// </summary>
        public string UploadFolder
        {
            get => _UploadFolder;
            set
            {
                this.RaiseAndSetIfChanged(ref _UploadFolder, value);

                var items = new ObservableCollection<UploadedFilesModel>();
                if (!string.IsNullOrEmpty(value))
                    FileHelper.UpdateList(ref items, value, new HashSet<string>(ReactivSuite.SupportedFiles));
                Items = items;
            }
        }

        bool _IsFileUpload;
        public bool IsFileUpload
        {
            get => _IsFileUpload;
            set => this.RaiseAndSetIfChanged(ref _IsFileUpload, value);
        }

        string _WebQueryString;
        public string WebQueryString
        {
            get => _WebQueryString;
            set => this.RaiseAndSetIfChanged(ref _WebQueryString, value);
        }

        ObservableCollection<UploadedFilesModel> _Items = new ObservableCollection<UploadedFilesModel>();
        public ObservableCollection<UploadedFilesModel> Items
        {
            get => _Items;
            set => this.RaiseAndSetIfChanged(ref _Items, value);
        }

        public ReactiveCommand<Unit, Unit> OkCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> LaunchCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; private set; }

        /// <summary>
        /// Ticks or unticks a node with everything below it, then updates its parents: a parent
        /// is ticked when all its children are, unticked when none is, and undecided (null)
        /// otherwise.
        /// </summary>
        public void SetCheckedState(UploadedFilesModel node, bool isChecked)
        {
            if (node == null)
                return;

            SetDown(node, isChecked);

            for (var parent = node.Parent; parent != null; parent = parent.Parent)
            {
                bool? state = null;
                var first = true;
                foreach (var child in parent.Items)
                {
                    if (first)
                    {
                        state = child.Selected;
                        first = false;
                    }
                    else if (child.Selected != state)
                    {
                        state = null;
                        break;
                    }
                }
                parent.Selected = state;
            }
        }

        private static void SetDown(UploadedFilesModel node, bool isChecked)
        {
            node.Selected = isChecked;
            if (node.Items == null)
                return;
            foreach (var child in node.Items)
                SetDown(child, isChecked);
        }

        private void Close(FileUploadDialogResult result)
        {
            try
            {
                Session?.Close(result);
            }
            catch (Exception) { }
        }

        #region IDisposable Support

        bool disposedValue = default(bool);

        CompositeDisposable Disposables { get; } = new CompositeDisposable();

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disposables?.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
