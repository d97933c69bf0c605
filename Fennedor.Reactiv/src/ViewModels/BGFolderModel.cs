/*
 * Pairs a background image or video with per-folder display settings stored as JSON in a cache
 * folder beside it. The async factory sets the background, derives the folder path from the
 * background file, and then loads the settings file. The loaded brightness, blur and branding
 * values are copied onto the media item. SaveMetadata writes the current WorkspaceFolderDataModel
 * back to the same file, named after the background file with a ".fo" extension. Both load and
 * save run on a thread-pool task, and read, parse and write failures are logged or shown in a
 * message box rather than thrown.
 */
using ReactiveUI;
using Splat;
using System;
using System.IO;
using System.Threading.Tasks;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Resources;
using Fennedor.Services;


namespace Fennedor.Reactiv.ViewModels
{


  public class BGFolderModel : ReactiveObject, IFolderInfo
  {

    #region Folder Properties

    string absolutePath;
    public string AbsolutePath
    {
      get => absolutePath;
      set => this.RaiseAndSetIfChanged(ref absolutePath, value);
    }


    string backgroundFilePath;
    public string BackgroundFilePath
    {
      get => backgroundFilePath;
      set => this.RaiseAndSetIfChanged(ref backgroundFilePath, value);
    }

    string brandingImagePath;
    public string BrandingImagePath
    {
      get => brandingImagePath;
      set => this.RaiseAndSetIfChanged(ref brandingImagePath, value);
    }

    public MediaItemViewModel backgroundViewModel;
    public MediaItemViewModel BackgroundViewModel
    {
      get => backgroundViewModel;
      private set => this.RaiseAndSetIfChanged(ref backgroundViewModel, value);
    }

    public WorkspaceFolderDataModel WorkspaceFolderDataModel { get; set; }

    public FolderViewModel Parent { get; }
    #endregion


    public BGFolderModel() { }
    /// <summary>
    /// Use this factory rather than the parameterless constructor, so that paths and stored
    /// settings are in place before the instance is returned.
    /// </summary>
    public static async Task<BGFolderModel> CreateBGFolderModel(MediaItemViewModel background)
    {
      var bgModel = new BGFolderModel();
      await bgModel.InitBGFolderModel(background);
      return bgModel;
    }

    async Task InitBGFolderModel(MediaItemViewModel background)
    {
      BackgroundViewModel = background;
      BackgroundFilePath = BackgroundViewModel?.AbsolutePath;
      // For example, a background at "C:\Media\Lobby\bg.jpg" gives "C:\Media\Lobby". A null or
      // blank background gives "", which makes LoadMetadata skip the disk and use a default model.
      AbsolutePath = string.IsNullOrWhiteSpace(BackgroundFilePath) ? "" : Path.GetDirectoryName(BackgroundFilePath);
      // LoadMetadata needs both paths set first. It may overwrite
      // BackgroundViewModel.BrandingImagePath from the file, which is why BrandingImagePath is
      // read only afterwards.
      await LoadMetadata();
      BrandingImagePath = BackgroundViewModel?.BrandingImagePath;
    }


    #region IO

    public async Task SaveMetadata()
    {

      await Task.Run(async () =>
      {
        try
        {
          var cachePath = ReactivSuite.GetCacheFolderPath(AbsolutePath);
          var filename = Path.GetFileNameWithoutExtension(BackgroundFilePath);
          // Must build the same name as LoadMetadata, so "bg.jpg" maps to "bg.fo" in the cache
          // folder.
          var filepath = Path.Combine(cachePath, filename + ".fo");

          if (WorkspaceFolderDataModel != null)
          {
            var par = Newtonsoft.Json.JsonConvert.SerializeObject(WorkspaceFolderDataModel, Newtonsoft.Json.Formatting.Indented, new Newtonsoft.Json.JsonSerializerSettings
            {
              TypeNameHandling = Newtonsoft.Json.TypeNameHandling.All
            });
            if (par != null)
            {


              await Fennedor.Helpers.IO.File.WriteAllTextAsync(filepath, par);

            }
          }
          else
          {
            // With no model nothing is written, and the existing file on disk stays as it was.
            LogHost.Default.Error("Could not save workspace - WorkspaceFolderDataModel was null", "SaveMetadata");
          }
        }
        catch (Exception e)
        {
          LogHost.Default.Error(e, "Could not save workspace", "SaveMetadata");
        }

      });
    }


    /// <summary>
    /// Loads the settings for this folder and applies them to the background.
    /// </summary>
    /// <returns></returns>
    public Task LoadMetadata()
    {
      // The loading task is created inside the callback passed to ActiveUser.Impersonate, and the
      // task returned from that call is what callers await.
      return AppInfo.Instance.ActiveUser.Impersonate(() =>
      {


        return Task.Run(async () =>
        {
          // With no folder there is no file to look for, so a fresh default model is used.
          if (string.IsNullOrWhiteSpace(AbsolutePath))
          {
            WorkspaceFolderDataModel = new WorkspaceFolderDataModel();
            return;
          }

          var cachePath = ReactivSuite.GetCacheFolderPath(AbsolutePath);
          // The cache folder is created hidden on first load. SaveMetadata does not create it, so
          // a load must have run at least once for this folder before saving.
          if (!Fennedor.Helpers.IO.Directory.Exists(cachePath))
          {
            var dirInfo = await Fennedor.Helpers.IO.Directory.CreateDirectoryAsync(cachePath);
            dirInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
          }


          var filename = Path.GetFileNameWithoutExtension(BackgroundFilePath);
          var filepath = Path.Combine(cachePath, filename + ".fo");


          if (Fennedor.Helpers.IO.File.Exists(filepath))
          {

            try
            {
              var json = Fennedor.Helpers.IO.File.ReadAllText(filepath);
              WorkspaceFolderDataModel  = Newtonsoft.Json.JsonConvert.DeserializeObject<WorkspaceFolderDataModel>
                (json, new Newtonsoft.Json.JsonSerializerSettings
              {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None
              });
              // A file that parses to null, such as the text "null", is reported the same way as
              // one that fails to parse.
              if (WorkspaceFolderDataModel != null)
              {
                // Stored settings are pushed onto the media item only when both a background path
                // and a background view model exist.
                if (!string.IsNullOrWhiteSpace(BackgroundFilePath))
                {
                  if (BackgroundViewModel != null)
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
              }
              else
              {
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(NonTranslatedStrings.FolderDataFileCorrupted,
                  StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
              }
            }
            catch (Exception)
            {
              await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(NonTranslatedStrings.FolderDataFileCorrupted,
                StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
            }



          }
          else
          {
            LogHost.Default.Error("folderData.fo file does not exist", "LoadMetadata");

          }





          // After a missing, corrupt or null file this falls back to defaults, so later saves and
          // readers still get a model.
          if (WorkspaceFolderDataModel == null)
          {
            WorkspaceFolderDataModel = new WorkspaceFolderDataModel();
          }

        });
      });
    }

    #endregion


    /// <summary>
    /// Picks an image or video view model by file type. For any other type BackgroundViewModel
    /// becomes null while the path is still stored, and AbsolutePath and the loaded settings are
    /// left unchanged.
    /// </summary>
    public void SetBackgroundMedia(string path)
    {


      MediaItemViewModel itemVM = null;
      if (Media.IsImageFile(path))
      {
        itemVM = new ImageViewModel { AbsolutePath = path, IsPinned = true, DirectLoad = true };
      }
      else if (Media.IsVideoFile(path))
      {
        // Video backgrounds play muted and once, without looping.
        itemVM = new VideoItemViewModel { AbsolutePath = path, Loop = false, Volume = 0, IsPinned = true };
      }
      BackgroundViewModel = itemVM;
      BackgroundFilePath = path;
    }

  }
}
