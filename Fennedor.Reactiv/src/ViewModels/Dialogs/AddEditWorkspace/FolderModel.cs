/*
 * Loads a workspace folder's saved settings from a JSON file in its cache folder into
 * WorkspaceFolderDataModel, next to the folder's paths and its background view model. LoadMetadata
 * does the work on a thread-pool task started through the active user's Impersonate. It reads and
 * deserializes the file, copies the background and branding values onto BackgroundViewModel when
 * there is one, and warns the user when the file cannot be used. Callers should await LoadMetadata
 * before reading WorkspaceFolderDataModel, because that property is replaced on the background
 * task.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using IO = Fennedor.Helpers.IO;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Services;
using Fennedor.Reactiv.Models;


namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    public class FolderModel : IFolderInfo
    {
 
        public string AbsolutePath { get; set; }
        public string BackgroundFilePath { get; set; }
        public string BrandingImagePath { get; set; }
        public WorkspaceFolderDataModel WorkspaceFolderDataModel { get; set; }
        public MediaItemViewModel BackgroundViewModel { get; }
        public FolderViewModel Parent { get; }
        public Task LoadMetadata()
        {
            // Task.Run keeps the cache-folder lookup and the file read off the calling thread, and
            // the whole task is started through the active user's impersonation.
            return AppInfo.Instance.ActiveUser.Impersonate(() => Task.Run(async () =>
            {
                var metaData = Path.Combine(ReactivSuite.GetCacheFolderPath(AbsolutePath), "folderData.fo");
                if (IO.File.Exists(metaData))
                {
                    try
                    {
                        var tmpMetaData = IO.File.ReadAllText(metaData);
                        // TypeNameHandling.None makes the deserializer ignore any $type entries in
                        // the file, so only a WorkspaceFolderDataModel is built. If the file holds
                        // the JSON literal null, this yields null and leads to the corrupted-file
                        // warning below.
                        WorkspaceFolderDataModel = JsonConvert.DeserializeObject<WorkspaceFolderDataModel>(tmpMetaData, new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.None
                        });
                        if (WorkspaceFolderDataModel != null)
                        {
                            // The saved brightness, blur and branding layout are copied only when
                            // a background file is set and a background view model exists.
                            // Otherwise the values stay on WorkspaceFolderDataModel only.
                            if (!string.IsNullOrWhiteSpace(BackgroundFilePath) && BackgroundViewModel != null)
                            {
                                BackgroundViewModel.Brightness = WorkspaceFolderDataModel.BackgroundBrightness;
                                BackgroundViewModel.Blur = WorkspaceFolderDataModel.BackgroundBlur;
                                BackgroundViewModel.BrandingImagePath = WorkspaceFolderDataModel.BrandingImagePath;
                                BackgroundViewModel.BrandingImageX = WorkspaceFolderDataModel.BrandingImagePosX;
                                BackgroundViewModel.BrandingImageY = WorkspaceFolderDataModel.BrandingImagePosY;
                                BackgroundViewModel.BrandingImageWidth = WorkspaceFolderDataModel.BrandingImageWidth;
                                BackgroundViewModel.BrandingImageHeight = WorkspaceFolderDataModel.BrandingImageHeight;
                            }
                        }
                        else
                        {
                            await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                            NonTranslatedStrings.FolderDataFileCorrupted,
                            StandardMessageBoxButton.OK,
                            StandardMessageBoxImage.Warning,
                            true);
                        }
                    }
                    catch (Exception)
                    {
                        await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                        NonTranslatedStrings.FolderDataFileCorrupted,
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning,
                        true);
                    }
                }
                else
                {
                    // A missing file is only logged, with no message box, and then falls through
                    // to the default model below.
                    LogHost.Default.Error("folderData.fo file does not exist", nameof(LoadMetadata));
                }
                // After any of the paths above, a missing, null or unreadable file leaves callers
                // with an empty default model instead of null.
                if (WorkspaceFolderDataModel == null)
                {
                    WorkspaceFolderDataModel = new WorkspaceFolderDataModel();
                }
            }));

        }

        public Task SaveMetadata()
        {
            return Task.CompletedTask;
        }

    }
}
