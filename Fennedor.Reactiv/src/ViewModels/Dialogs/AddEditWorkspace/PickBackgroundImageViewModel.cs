/*
 * Drives a wizard dialog where the user picks a workspace's background image and an optional
 * branding image, along with the background's brightness and blur and the branding image's
 * position and size. Init must run first, because it creates every command and the disposables
 * that own them. RefreshPath then loads the workspace's stored image paths and metadata under
 * impersonation into a FolderModel, and InitBackground and InitBrandingImage copy those values
 * into the bindable properties. The file-picking commands go through LoadImageFromFolder and only
 * replace paths in this view model's state. AcceptChangesCommand sets KeepChanges and
 * SectionComplete, which the caller reads afterwards.
 */
using DynamicData.Kernel;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using SimpleImpersonation;
using Splat;
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Fennedor.Helpers;
using IO = Fennedor.Helpers.IO;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    public class PickBackgroundImageViewModel : WizardViewModelBase, IBackgroundPicker
    {
        /// <summary>
        /// Holds the subscription that maps BrightnessPercent onto Brightness; RefreshPath replaces
        /// it and Dispose ends it.
        /// </summary>
        private IDisposable brightnessDisp;

        public static double CanvasWidth = 646;
        public static double CanvasHeight = 365;
        public static double DefaultBrandingImageTop = 50;
        public static double DefaultBrandingImageLeft = 550;
        public static double DefaultBrandingImageSize = 40;
        /// <summary>
        /// Chooses where InitBackground and InitBrandingImage read stored values: true means
        /// Folder.WorkspaceFolderDataModel, false means Folder.BackgroundViewModel. Nothing in this
        /// class assigns it after this initializer.
        /// </summary>
        private bool saveBackground = true;


        public PickBackgroundImageViewModel()
        {
            ShowNavButtons = false;
        }

        private bool _IsBusy;
        public bool IsBusy
        {
            get => _IsBusy;
            set => this.RaiseAndSetIfChanged(ref _IsBusy, value);
        }

        private IFolderInfo _Folder;
        public IFolderInfo Folder
        {
            get => _Folder;
            set => this.RaiseAndSetIfChanged(ref _Folder, value);
        }

        private FolderViewModel _ParentFolder;

        public FolderViewModel ParentFolder
        {
            get => _ParentFolder;
            set => this.RaiseAndSetIfChanged(ref _ParentFolder, value);
        }


        private bool _HasBrandingImage;

        public bool HasBrandingImage
        {
            get => _HasBrandingImage;
            set => this.RaiseAndSetIfChanged(ref _HasBrandingImage, value);

        }


        /// <summary>
        /// Set to true only when AcceptChangesCommand completes with a confirmed result;
        /// CancelChangesCommand and RefreshPath set it back to false.
        /// </summary>
        public bool KeepChanges { get; private set; }

        /// <summary>
        /// A one-shot suppression flag: when it is true, the next GetBrandingImageFromFile run only
        /// clears it and opens no picker.
        /// </summary>
        public bool CancelAddBrandingImage { get; set; }
        public bool InPitch { get; private set; }


        private bool _ParentHasBackground;
        public bool ParentHasBackground
        {
            get => _ParentHasBackground;
            set => this.RaiseAndSetIfChanged(ref _ParentHasBackground, value);
        }

        private bool _DisableAddDelete;
        public bool DisableAddDelete
        {
            get => _DisableAddDelete;
            set => this.RaiseAndSetIfChanged(ref _DisableAddDelete, value);
        }

        private double _Blur;

        /// <summary>
        /// Blur strength bound to the editor; it comes from stored metadata and is reset to 0 when
        /// there is no background or ResetBlur runs.
        /// </summary>
        public double Blur
        {
            get => _Blur;
            set => this.RaiseAndSetIfChanged(ref _Blur, value);
        }

        private string _BackgroundPath;

        public string BackgroundPath
        {
            get => _BackgroundPath;
            set => this.RaiseAndSetIfChanged(ref _BackgroundPath, value);
        }

        private double _Brightness;

        /// <summary>
        /// Fractional brightness derived from BrightnessPercent by the brightnessDisp subscription,
        /// so 50 percent becomes 0.5; it is not set directly anywhere else in this class.
        /// </summary>
        public double Brightness
        {
            get => _Brightness;
            set => this.RaiseAndSetIfChanged(ref _Brightness, value);
        }

        private string _BrandingImagePath;

        public string BrandingImagePath
        {
            get => _BrandingImagePath;
            set => this.RaiseAndSetIfChanged(ref _BrandingImagePath, value);
        }

        private double _BrandingImageWidth;

        public double BrandingImageWidth
        {
            get => _BrandingImageWidth;
            set => this.RaiseAndSetIfChanged(ref _BrandingImageWidth, value);
        }

        private double _BrandingImageHeight;

        public double BrandingImageHeight
        {
            get => _BrandingImageHeight;
            set => this.RaiseAndSetIfChanged(ref _BrandingImageHeight, value);
        }

        private double _BrandingImageX;

        public double BrandingImageX
        {
            get => _BrandingImageX;
            set => this.RaiseAndSetIfChanged(ref _BrandingImageX, value);
        }

        private double _BrandingImageY;

        public double BrandingImageY
        {
            get => _BrandingImageY;
            set => this.RaiseAndSetIfChanged(ref _BrandingImageY, value);
        }

        private bool _HasBackground;

        /// <summary>
        /// True only when the current BackgroundPath names an image, either an existing file found
        /// in InitBackground or a path the user just picked.
        /// </summary>
        public bool HasBackground
        {
            get => _HasBackground;
            set => this.RaiseAndSetIfChanged(ref _HasBackground, value);
        }

        public ReactiveCommand<Unit, Unit> DeleteBackgroundImage { get; private set; }
        public ReactiveCommand<Unit, Unit> DeleteBrandingImage { get; private set; }
        public ReactiveCommand<Unit, Unit> GetBackgroundFromFile { get; private set; }
        public ReactiveCommand<Unit, Unit> GetBrandingImageFromFile { get; private set; }
        public ReactiveCommand<Unit, Unit> ResetBrightness { get; private set; }
        public ReactiveCommand<Unit, Unit> ResetBlur { get; private set; }
        public ReactiveCommand<Unit, Unit> AcceptChangesCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> CancelChangesCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> HelpVideoCommand_BGEditor { get; private set; }
        public Interaction<PickBackgroundFreemiumPopupOptions, Unit> ShowPickBackgroundFreemiumPopup => showPickBackgroundFreemiumPopup;
        readonly Interaction<PickBackgroundFreemiumPopupOptions, Unit> showPickBackgroundFreemiumPopup = new Interaction<PickBackgroundFreemiumPopupOptions, Unit>();

        private int _BrightnessPercent;

        /// <summary>
        /// Whole-number brightness the editor binds to; stored fractions are multiplied by 100 and
        /// truncated, so 0.257 becomes 25.
        /// </summary>
        public int BrightnessPercent
        {
            get => _BrightnessPercent;
            set => this.RaiseAndSetIfChanged(ref _BrightnessPercent, value);
        }

        private bool _ShowNavButtons;

        public bool ShowNavButtons
        {
            get { return _ShowNavButtons; }
            set { this.RaiseAndSetIfChanged(ref _ShowNavButtons, value); }
        }

        /// <summary>
        /// Creates every command, so the command properties stay null until this runs; calling it
        /// again replaces the CompositeDisposable and the commands.
        /// </summary>
        public void Init()
        {
            disposables = new CompositeDisposable();

            // Resolved once and captured by the command lambdas; a null service means no freemium
            // check is made and picking goes ahead.
            LicensingService ls = Locator.Current.GetService<LicensingService>();

            GetBackgroundFromFile = ReactiveCommand.CreateFromTask(async () =>
            {
                // Freemium users only get the upsell popup; the picker never opens and IsBusy is
                // never raised.
                if (ls != null && !ls.CanRunSuite) //Freemium
                {
                    await ShowPickBackgroundFreemiumPopup.Handle(PickBackgroundFreemiumPopupOptions.Background);
                    return;
                }
                this.IsBusy = true;
                await this.ProcessAddBackgroundCommand();
                this.IsBusy = false;
            }).DisposeWith(this.disposables);

            GetBrandingImageFromFile = ReactiveCommand.CreateFromTask(async () =>
            {
                // If the flag was set, this run is swallowed and the flag is cleared, so only the
                // next invocation opens the picker again.
                if (!CancelAddBrandingImage)
                {
                    if (ls != null && !ls.CanRunSuite) //Freemium
                    {
                        await ShowPickBackgroundFreemiumPopup.Handle(PickBackgroundFreemiumPopupOptions.Branding);
                        return;
                    }
                    this.IsBusy = true;
                    await this.ProcessAddBrandingImageCommand();
                    this.IsBusy = false;
                }
                else
                {
                    CancelAddBrandingImage = false;
                }
            }).DisposeWith(this.disposables);

            // Only clears the bound state through DeleteBackgroundFile; no file on disk is
            // touched.
            DeleteBackgroundImage = ReactiveCommand.Create(() =>
            {
                this.IsBusy = true;
                this.DeleteBackgroundFile();
                this.IsBusy = false;
            }).DisposeWith(this.disposables);

            DeleteBrandingImage = ReactiveCommand.Create(() =>
            {
                this.IsBusy = true;
                this.DeleteBrandingImageFile();
                this.IsBusy = false;
            }).DisposeWith(this.disposables);

            ResetBrightness = ReactiveCommand.Create(() =>
            {
                BrightnessPercent = 0;
            }).DisposeWith(disposables);

            ResetBlur = ReactiveCommand.Create(() =>
            {
                Blur = 0;
            }).DisposeWith(disposables);

            AcceptChangesCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                bool result = true;
                IsBusy = true;
                // Confirmation is asked only for a branding image with no background while add and
                // delete are allowed; in every other case result stays true and the changes are
                // accepted at once.
                if (HasBrandingImage && !DisableAddDelete && !HasBackground)
                {
                    // The dialog defaults to No, and any answer other than Yes leaves KeepChanges
                    // and SectionComplete untouched, so the wizard section stays incomplete.
                    result = await Locator.Current.GetService<IStandardMessageBoxService>()
                                ?.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("Branding_Image_Warning"), LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                                StandardMessageBoxButton.YesNo, StandardMessageBoxImage.None, defaultResult: StandardMessageBoxResult.No) == StandardMessageBoxResult.Yes;
                }

                if (result)
                {
                    KeepChanges = true;
                    SectionComplete = true;
                }
                IsBusy = false;
            }).DisposeWith(disposables);

            CancelChangesCommand = ReactiveCommand.Create(() =>
            {
                // Clears only the flag; the edited properties keep their values until RefreshPath
                // or Dispose resets them.
                KeepChanges = false;
            }).DisposeWith(disposables);

            HelpVideoCommand_BGEditor = ReactiveCommand.CreateFromTask(async () =>
            {
                await Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(WebpageTutorialURLs.PITCH_Lobby_PickBG);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Loads stored values only while BackgroundPath is blank, so once a background is shown,
        /// later calls do nothing until DeleteBackgroundFile clears the path, as Dispose does.
        /// </summary>
        public async Task RefreshPath(string workspacePath)
        {
            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(BackgroundPath))
            {
                // The disk lookups and LoadMetadata run inside the workspace impersonation scope,
                // and the Init methods run after metadata loads so they read the stored
                // brightness, blur and branding layout.
                await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
                {
                    string bgImagePath = ReactivSuite.GetBackgroundImagePath(workspacePath);
                    // The logo file is looked up whether or not a background path was found.
                    string brandingImagePath = await ReactivSuite.GetBrandingImageFileAsync(workspacePath);
                    // A fresh WorkspaceFolderDataModel is supplied, and LoadMetadata is expected
                    // to fill it before InitBackground and InitBrandingImage read it.
                    Folder = new FolderModel
                    {
                        BackgroundFilePath = bgImagePath,
                        BrandingImagePath = brandingImagePath,
                        AbsolutePath = workspacePath,
                        WorkspaceFolderDataModel = new WorkspaceFolderDataModel()
                    };
                    await Folder.LoadMetadata();
                    CancelAddBrandingImage = false;
                    KeepChanges = false; //Make sure
                    InitBackground();
                    InitBrandingImage();
                });
                // The old subscription is disposed before a new one is made so that repeated loads
                // don't stack handlers. WhenAnyValue emits the current value at once, so
                // Brightness matches the BrightnessPercent that InitBackground just set.
                brightnessDisp?.Dispose();
                brightnessDisp = this.WhenAnyValue(x => x.BrightnessPercent)
                    .Subscribe(x => { Brightness = ((double)x) / 100.0; });
            }
        }

        /// <summary>
        /// Resets the bound state only; no file is removed from disk, and a blank BackgroundPath
        /// lets the next RefreshPath reload stored values.
        /// </summary>
        public void DeleteBackgroundFile()
        {
            BackgroundPath = "";
            HasBackground = false;
        }

        /// <summary>
        /// Shows the file picker as the active user and returns the chosen path only if
        /// Media.IsImageFile accepts it. A cancelled pick, a rejected file or any caught exception
        /// returns an empty string, and callers treat that as "no change".
        /// </summary>
        private Task<string> LoadImageFromFolder(string title, string lastPath = null)
        {
            return AppInfo.Instance.ActiveUser.Impersonate(async () =>
            {
                try
                {
                    IStandardMessageBoxService s = Locator.Current.GetService<IStandardMessageBoxService>();
                    // Removable drives are shown only for this picker and hidden again once the
                    // selection returns.
                    FileExplorer.ShowRemovableDrives = true;
                    string f = await FileExplorer.SelectFileAsync(this, lastPath, FileMasks.Images, title);
                    FileExplorer.ShowRemovableDrives = false;
                    if (f != null)
                    {
                        if (Media.IsImageFile(f))
                        {
                            return f;
                        }
                        else
                        {
                            // A file that is not an image gets a warning, and control falls
                            // through to the empty-string return.
                            await s?.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SelectedFileFormatNotSupported"),
                                LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                        }
                    }
                }
                catch (ImpersonationException)
                {
                    // if logged-out due unavailable user session, inform the user to expect logging out on the next check
                    await MessageHelper.ShowNetworkConnectionLostDialog();
                }
                catch (Exception e)
                {
                    // Other errors are logged under this method's name, and the empty path is
                    // returned.
                    LogHost.Default.Error(e, e.Message, "LoadImageFromFolder");
                }
                return "";
            });
        }

        /// <summary>
        /// Background state comes from whether the stored file exists rather than from the stored
        /// path alone, so a missing file yields HasBackground false, an empty path, and zero
        /// brightness and blur.
        /// </summary>
        private void InitBackground()
        {
            HasBackground = IO.File.Exists(Folder.BackgroundFilePath);
            if (HasBackground)
            {
                BackgroundPath = Folder.BackgroundFilePath;
            }
            else
            {
                BackgroundPath = "";
            }

            if (HasBackground)
            {
                // Brightness is stored as a fraction and shown as a truncated percent: a stored
                // 0.25 becomes BrightnessPercent 25, and then Brightness 0.25 again through the
                // subscription.
                BrightnessPercent = saveBackground ? (int)(Folder.WorkspaceFolderDataModel.BackgroundBrightness * 100.0) : (int)(Folder.BackgroundViewModel.Brightness * 100.0);
                Blur = saveBackground ? Folder.WorkspaceFolderDataModel.BackgroundBlur : Folder.BackgroundViewModel.Blur;
            }
            else
            {
                BrightnessPercent = 0;
                Blur = 0.0;
            }
        }

        /// <summary>
        /// BrandingImagePath is copied even when the file is missing, so the path can be non-empty
        /// while HasBrandingImage is false.
        /// </summary>
        private void InitBrandingImage()
        {
            HasBrandingImage = IO.File.Exists(Folder.BrandingImagePath);
            BrandingImagePath = Folder.BrandingImagePath;

            if (HasBrandingImage)
            {
                if (saveBackground)
                {
                    if (Folder != null && Folder.WorkspaceFolderDataModel != null)
                    {
                        BrandingImageX = Folder.WorkspaceFolderDataModel.BrandingImagePosX;
                        BrandingImageY = Folder.WorkspaceFolderDataModel.BrandingImagePosY;
                        BrandingImageWidth = Folder.WorkspaceFolderDataModel.BrandingImageWidth;
                        BrandingImageHeight = Folder.WorkspaceFolderDataModel.BrandingImageHeight;
                    }
                }
                else
                {
                    if (Folder != null && Folder.BackgroundViewModel != null)
                    {
                        BrandingImageX = Folder.BackgroundViewModel.BrandingImageX;
                        BrandingImageY = Folder.BackgroundViewModel.BrandingImageY;
                        BrandingImageWidth = Folder.BackgroundViewModel.BrandingImageWidth;
                        BrandingImageHeight = Folder.BackgroundViewModel.BrandingImageHeight;
                    }
                }
            }
            else //These are needed if the previous workspace had settings but the current one doesn't
            {
                // Defaults place a 40 by 40 image at left 550 and top 50 on the 646 by 365 canvas;
                // DeleteBrandingImageFile resets to the same values.
                BrandingImageX = DefaultBrandingImageLeft;
                BrandingImageY = DefaultBrandingImageTop;
                BrandingImageWidth = BrandingImageHeight = DefaultBrandingImageSize;
            }
        }

        /// <summary>
        /// The start folder comes from LocationsHelper, and the chosen folder is saved back only
        /// when Load succeeded, so a failed load doesn't overwrite the stored locations.
        /// </summary>
        private async Task ProcessAddBackgroundCommand()
        {
            try
            {
                LocationsHelper locations = new LocationsHelper();
                bool loaded = await locations.Load();
                string path = await LoadImageFromFolder(LocalizationProviderHelper.GetLocalizedValue<string>("SelectBackground"), locations.LastBackgroundFolder);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    if (loaded)
                    {
                        locations.LastBackgroundFolder = Path.GetDirectoryName(path);
                        await locations.Save();
                    }
                    BackgroundPath = path;
                    _ = Folder;
                    // A newly picked background takes the workspace's stored brightness and blur,
                    // so slider changes made before the pick are lost.
                    BrightnessPercent = (int)(Folder.WorkspaceFolderDataModel.BackgroundBrightness * 100.0);
                    Blur = Folder.WorkspaceFolderDataModel.BackgroundBlur;
                    // Exceptions from loading locations, picking or saving are logged, and then
                    // the previous background state stays as it was.
                    HasBackground = true;
                }
            }
            catch (Exception e)
            {
                LogHost.Default.Error(e, e.Message, "ProcessAddBackgroundCommand");
            }
        }

        /// <summary>
        /// Works like ProcessAddBackgroundCommand but remembers LastLogoFolder, and it leaves
        /// position and size unchanged, so a new image keeps the current or default layout.
        /// </summary>
        private async Task ProcessAddBrandingImageCommand()
        {
            try
            {
                LocationsHelper locations = new LocationsHelper();
                bool loaded = await locations.Load();
                string path = await LoadImageFromFolder(NonTranslatedStrings.SelectBrandingImage, locations.LastLogoFolder);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    if (loaded)
                    {
                        locations.LastLogoFolder = Path.GetDirectoryName(path);
                        await locations.Save();
                    }
                    HasBrandingImage = true;
                    BrandingImagePath = path;
                }
            }
            catch (Exception e)
            {
                LogHost.Default.Error(e, e.Message, "ProcessAddBrandingImageCommand");
            }
        }

        /// <summary>
        /// Clears the branding state and puts its layout back to the class defaults; like
        /// DeleteBackgroundFile, it touches no file on disk.
        /// </summary>
        public void DeleteBrandingImageFile()
        {
            HasBrandingImage = false;
            BrandingImagePath = "";
            BrandingImageX = DefaultBrandingImageLeft;
            BrandingImageY = DefaultBrandingImageTop;
            BrandingImageWidth = DefaultBrandingImageSize;
            BrandingImageHeight = DefaultBrandingImageSize;
        }

        /// <summary>
        /// Clearing both images here leaves BackgroundPath blank, so a later RefreshPath on this
        /// instance loads the workspace again.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            DeleteBackgroundFile();
            DeleteBrandingImageFile();
            brightnessDisp?.Dispose();
        }
    }
}
