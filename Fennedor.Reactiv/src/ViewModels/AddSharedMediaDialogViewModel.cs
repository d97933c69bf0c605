/*
 * Lets the user edit a working list of personal media folders and commit it to the active user's
 * settings. Add, edit and delete change only PrivateMediaFolders and set CanSaveFoldersCommand,
 * which gates the Save and Reset commands. Save copies the list into MySettings.MyMediaFolders,
 * persists it, broadcasts SharedMediaUpdateEvent and shows a confirmation. Reset rebuilds the
 * working list from the stored settings. Both Save and Reset clear the flag, so they stay disabled
 * until the next change.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Disposables;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Services.FileIO;
using Splat;
using Fennedor.Helpers;
using System.Reactive;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Events;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    public class AddSharedMediaDialogViewModel : AddMediaDialogViewModel
    {
        /// <summary>
        /// Pending-changes flag: set after an add, edit or delete and cleared after a save or
        /// reset; it is the can-execute signal of Save and Reset.
        /// </summary>
        private bool _CanSaveFoldersCommand;
        public bool CanSaveFoldersCommand
        {
            get => _CanSaveFoldersCommand;
            set => this.RaiseAndSetIfChanged(ref _CanSaveFoldersCommand, value);
        }

        /// <summary>
        /// Working copy shown in the dialog; edits here reach the stored settings only when Save
        /// runs.
        /// </summary>
        public ObservableCollection<BaseFSModel> _PrivateMediaFolders = new ObservableCollection<BaseFSModel>();
        public ObservableCollection<BaseFSModel> PrivateMediaFolders
        {
            get => _PrivateMediaFolders;
            set => this.RaiseAndSetIfChanged(ref _PrivateMediaFolders, value);
        }

        public string _MyNetworkFoldersTitle;
        public string MyNetworkFoldersTitle
        {
            get => _MyNetworkFoldersTitle;
            set => this.RaiseAndSetIfChanged(ref _MyNetworkFoldersTitle, value);
        }

        [Reactive] public ReactiveCommand<Unit, Unit> AddPersonalMediaCommand { get; private set; }
        [Reactive] public ReactiveCommand<BaseFSModel, Unit> EditPersonalMediaCommand { get; private set; }
        [Reactive] public ReactiveCommand<Unit, Unit> SavePersonalMediaCommand { get; private set; }
        [Reactive] public ReactiveCommand<Unit, Unit> ResetPersonalMediaCommand { get; private set; }

        public AddSharedMediaDialogViewModel()
        {
            // The commands are created on activation; they notify, so bindings made before see them.
            this.WhenActivated(waDisposables =>
            {
                // command for adding a media library folder
                this.AddPersonalMediaCommand = ReactiveCommand.Create(() =>
                {
                    // A new entry gets a fresh ID but no Path; it stays pathless until the user
                    // picks a folder through the edit command.
                    var folder = new FolderFSModel
                    {
                        ID = Guid.NewGuid().ToString(),
                        Parent = null,
                        FileSystemType = FileSystemTypeEnum.CustomDir,
                        HasReadPermission = true,
                        HasWritePermission = true,
                        CanCreateFolder = true,
                        Icon = "FolderAdd"
                    };

                    PrivateMediaFolders.Add(folder);
                    CanSaveFoldersCommand = true;
                })
                .DisposeWith(this.disposables);

                // command for editing a media library folder
                this.EditPersonalMediaCommand = ReactiveCommand.CreateFromTask(async (BaseFSModel model) =>
                {
                    // The folder picker runs inside Workspace.Impersonate and starts at the
                    // entry's current path; a null result means nothing was picked, and the entry
                    // is left as it was.
                    var result = await Fennedor.Helpers.IO.Workspace.Impersonate(() => FileExplorer.SelectFolderAsync(this, model.Path));
                    if (result != null)
                    {
                        // A bare drive such as D: gets a trailing backslash, giving D:\, so it
                        // names the drive root rather than a drive-relative path.
                        model.Path = result.EndsWith(":") ? result + "\\" : result;
                        int index = PrivateMediaFolders.IndexOf(model);

                        // For the observable collection to raise its CollectionChanged event
                        // when the path value changes, the item has to be removed and inserted back;
                        // setting the path alone is not enough
                        if (index >= 0)
                        {
                            PrivateMediaFolders.Remove(model);
                            PrivateMediaFolders.Insert(index, model);
                        }
                        else
                        {
                            PrivateMediaFolders.Add(model);
                        }

                        try
                        {
                            // DirectoryInfo.Name gives the last path segment, for example media
                            // for \\server\share\media. An invalid path throws here; the exception
                            // is logged, Alias and Icon stay unchanged, and the flag below is
                            // still set.
                            model.Alias = new DirectoryInfo(model.Path).Name;
                            // Two leading backslashes mark a UNC network path, which gets the
                            // network folder icon.
                            model.Icon = model.Path.StartsWith("\\\\") ? "FolderNetwork" : "Folder";
                        }
                        catch (Exception ex)
                        {
                            LogHost.Default.Error(ex.Message, ".ctor");
                        }
                        CanSaveFoldersCommand = true;
                    }
                })
                .DisposeWith(this.disposables);

                // command for saving the chosen list of media library folders to the user settings
                this.SavePersonalMediaCommand = ReactiveCommand.CreateFromTask(
                    async () =>
                    {
                        // The body runs only when EnsureNetworkPathsAsync returns true. Otherwise
                        // nothing is stored and the flag stays set, so Save remains available for
                        // another try.
                        if (await FileSystemTools.EnsureNetworkPathsAsync(PrivateMediaFolders, true))
                        {
                            // Copy the local list to user settings
                            this.AppInfo.ActiveUser.MySettings.MyMediaFolders.Clear();
                            // Clear followed by AddRange replaces the stored list. The two
                            // collections stay separate, but they hold the same entry objects, so
                            // a later edit to an entry's Path or Alias also changes the object in
                            // the settings list.
                            this.AppInfo.ActiveUser.MySettings.MyMediaFolders.AddRange(PrivateMediaFolders);
                            await this.AppInfo.ActiveUser.MySettings.Save();

                            // Send message to page model that has subscribed to my media fs updated
                            MessageBus.Current.SendMessage(new SharedMediaUpdateEvent());

                            var svm = Locator.Current.GetService<SettingsViewModel>();
                            // The settings window is made non-closable for as long as the modal
                            // confirmation is open.
                            svm.SetWindowClosable(false);
                            await dialogBox.ShowMessageBoxAsync(
                                LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"),
                                icon: StandardMessageBoxImage.Done,
                                isModal: true);
                            svm.SetWindowClosable(true);
                            CanSaveFoldersCommand = false;
                        }
                    },
                    this.WhenAnyValue(x => x.CanSaveFoldersCommand))
                .DisposeWith(this.disposables);

                // command for resetting the chosen list of media library folders to before
                this.ResetPersonalMediaCommand = ReactiveCommand.Create(
                    () =>
                    {   
                        // The flag is cleared before reloading. If MySettings is null,
                        // LoadSettings changes nothing, yet the commands are still disabled.
                        CanSaveFoldersCommand = false;
                        LoadSettings();
                    },
                    this.WhenAnyValue(x => x.CanSaveFoldersCommand))
                .DisposeWith(this.disposables);

                // WhenAnyValue emits the current ActiveUser at once and again on each change, so
                // the title is correct from activation onward.
                this.AppInfo.WhenAnyValue(x => x.ActiveUser).Subscribe(activeUser =>
                {
                    if(activeUser.Avatar != null)
                        this.MyNetworkFoldersTitle = (NonTranslatedStrings.MyNetworkFolders + " (" + activeUser.Avatar.DisplayName + ")");
                    else
                        this.MyNetworkFoldersTitle = (NonTranslatedStrings.MyNetworkFolders);
                }).DisposeWith(this.disposables);

                Disposable.Create(() =>
                {

                })
                .DisposeWith(waDisposables);
            });
        }

        /// <summary>
        /// Method to load settings
        /// </summary>
        private void LoadSettings()
        {
            if (this.AppInfo.ActiveUser.MySettings != null)
            {
                // Reset swaps in a copy of the settings collection. The property change
                // tells bindings about the new collection.
                PrivateMediaFolders = new ObservableCollection<BaseFSModel>(this.AppInfo.ActiveUser.MySettings.MyMediaFolders);
            }
        }

        /// <summary>
        /// Removes the entry from the working list only. The flag is set even when the entry was
        /// not in the list and nothing was removed.
        /// </summary>
        public void DeleteCustomDirectory(BaseFSModel model)
        {
            PrivateMediaFolders.Remove(model);
            CanSaveFoldersCommand = true;
        }
    }
}
