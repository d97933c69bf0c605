/*
 * Drives a dialog that edits a folder's stage background image, its brightness and blur, and a
 * branding image placed over it. ShowDialog stores the folder and flags, places the window near
 * the button that opened it and awaits the window host. Each activation loads state from the
 * folder, from WorkspaceFolderDataModel or BackgroundViewModel depending on saveBackground. The
 * commands then edit only this object's properties, apart from remembering the last picked folder.
 * When the activation ends after AcceptChangesCommand has set KeepChanges, SaveChanges copies the
 * chosen files into the folder, writes the values back and saves metadata, and
 * RequestStageBGUpdate fires. Closing turns any close not approved by KeepChanges into a
 * confirm-discard prompt.
 */
using ReactiveUI;
using Splat;
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Helpers;
using Fennedor.Reactiv;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Speech;
using Fennedor.Reactiv.Views;
using Fennedor.Services;
using IO = Fennedor.Helpers.IO;

namespace Fennedor.Reactiv.ViewModels;

public class StageBackgroundSettingsViewModel : ReactiveObject, IBackgroundPicker, IWindowHostSessionRequired, IWindowHostCanClose, IWindowHostClosing, IWindowHostClosed, IActivatableViewModel, IDisposable, IReactiveObject<bool>, IEnableLogger
{
    /// <summary>
    /// Folder being edited. ShowDialog sets it, and the end of an activation clears it again unless
    /// InPitch is true.
    /// </summary>
    private IFolderInfo folder;

    /// <summary>
    /// Nearest ancestor whose BackgroundViewModel is non-null, as found by FindParentFolder. It is
    /// null when no ancestor has one.
    /// </summary>
    private FolderViewModel parentFolder;

    private bool isBusy;

    private bool hasBackground;

    private bool parentHasBackground;

    private string? backgroundPath;

    /// <summary>
    /// Fraction derived from BrightnessPercent by the activation subscription, so a value of 35
    /// becomes 0.35. This fraction is what gets saved.
    /// </summary>
    private double brightness;

    private int brightnessPercent;

    private double blur;

    private bool hasBrandingImage;

    private string? brandingImagePath;

    private double brandingImageX;

    private double brandingImageY;

    private double brandingImageWidth;

    private double brandingImageHeight;

    /// <summary>
    /// Holds the commands built in the constructor, so that Dispose can release them together.
    /// </summary>
    CompositeDisposable disposables = new CompositeDisposable();

    /// <summary>
    /// Set by ShowDialog. When true, initial values come from WorkspaceFolderDataModel and changes
    /// are saved when the activation ends. When false, values come from BackgroundViewModel and
    /// nothing is saved.
    /// </summary>
    bool saveBackground = true;

    /// <summary>
    /// Emits once after each save attempt at the end of an activation, whether or not the save
    /// threw.
    /// </summary>
    Subject<Unit> requestStageBGUpdate = new Subject<Unit>();

    public static double CanvasWidth = 646;

    public static double CanvasHeight = 365;

    /// <summary>
    /// Branding image placement used when the folder has no branding image and after
    /// DeleteBrandingImageFile.
    /// </summary>
    public static double DefaultBrandingImageTop = 50;
    public static double DefaultBrandingImageLeft = 550;
    public static double DefaultBrandingImageSize = 40;

    private bool _ShowNavButtons = true;

    /// <summary>
    /// closePending lets the next Closing call through after the user confirms a discard.
    /// closeDialogOpen blocks a second prompt while the first one is still open.
    /// </summary>
    bool closePending = false;
    bool closeDialogOpen = false;

    public StageBackgroundSettingsViewModel()
    {
        this.Activator = new ViewModelActivator();

        LicensingService licensingService = Locator.Current.GetService<LicensingService>();

        GetBackgroundFromFile = ReactiveCommand.CreateFromTask(
                async () =>
                {
                    // IsBusy is not reset in a finally block. This works because
                    // ProcessAddBackgroundCommand catches its own exceptions, so the line after
                    // the await is still reached.
                    IsBusy = true;
                    await this.ProcessAddBackgroundCommand();
                    IsBusy = false;
                }).DisposeWith(disposables);

        GetBrandingImageFromFile = ReactiveCommand.CreateFromTask(
              async () =>
              {
                  // A caller can set CancelAddBrandingImage to swallow exactly one invocation. The
                  // flag is cleared here, so the next invocation opens the picker.
                  if (CancelAddBrandingImage)
                  {
                      CancelAddBrandingImage = false;
                  }
                  else
                  {
                      IsBusy = true;
                      await this.ProcessAddBrandingImageCommand();
                      IsBusy = false;
                  }

              }).DisposeWith(disposables);

        // Only clears properties. The background file itself is removed by
        // ClearBackgroundImageAsync during the save, and only if the changes are accepted.
        DeleteBackgroundImage = ReactiveCommand.Create(
                 () =>
                 {
                     IsBusy = true;
                     DeleteBackgroundFile();
                     IsBusy = false;
                 }).DisposeWith(disposables);

        DeleteBrandingImage = ReactiveCommand.Create(
                 () =>
                 {
                     IsBusy = true;
                     DeleteBrandingImageFile();
                     IsBusy = false;
                 }).DisposeWith(disposables);

        // Setting the percent to 0 also sets Brightness to 0, through the WhenAnyValue
        // subscription in the activation.
        ResetBrightness = ReactiveCommand.Create(
                () =>
                {
                    BrightnessPercent = 0;
                }).DisposeWith(disposables);

        ResetBlur = ReactiveCommand.Create(
                () =>
                {
                    Blur = 0;
                }).DisposeWith(disposables);

        AcceptChangesCommand = ReactiveCommand.CreateFromTask(
            async () =>
            {
                IsBusy = true;

                bool result = true;
                // Warns in this case because SaveChanges drops the branding image whenever
                // HasBackground is false.
                if (HasBrandingImage && !HasBackground)
                {
                    // The default button is No. Any answer other than Yes leaves KeepChanges
                    // unchanged and keeps the dialog open.
                    result = await Locator.Current.GetService<IStandardMessageBoxService>()?.ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("Branding_Image_Warning"),
                        LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                        StandardMessageBoxButton.YesNo,
                        StandardMessageBoxImage.Question,
                        StandardMessageBoxResult.No) == StandardMessageBoxResult.Yes;
                }
                else
                {
                    result = true;
                }
                if (result)
                {
                    // KeepChanges must be set before Close. Closing then returns true without a
                    // prompt, and the end of the activation saves.
                    KeepChanges = true;
                    Session.Close();
                }

                IsBusy = false;
            }).DisposeWith(disposables);

        CancelChangesCommand = ReactiveCommand.Create(
            () =>
            {
                // With KeepChanges false, Closing shows the discard prompt and returns false. The
                // window closes only if the user answers Yes.
                KeepChanges = false;
                Session.Close();
            }).DisposeWith(disposables);

        HelpVideoCommand_BGEditor = ReactiveCommand.CreateFromTask(

            async () =>
            {
                await Locator.Current.GetService<WebHelpLaunchService>().ShowHelp(WebpageTutorialURLs.BG_Setup, null);
            }).DisposeWith(disposables);

        // Runs on every activation, so the flags and the loaded state are reset each time the
        // dialog opens on this instance.
        this.WhenActivated(
        waDisposables =>
        {
            CancelAddBrandingImage = false;
            KeepChanges = false;
            // Both init steps run inside Workspace.Impersonate, the same wrapper SaveChanges uses
            // for its file work.
            Fennedor.Helpers.IO.Workspace.Impersonate(() =>
            {
                this.InitBackground();
                this.InitBrandingImage();
            });

            // WhenAnyValue emits the current value at once. Brightness therefore follows the
            // percent that InitBackground loaded, and then every later edit.
            this.WhenAnyValue(x => x.BrightnessPercent)
            .Subscribe(x =>
            {
                Brightness = x / 100.0;
            }).DisposeWith(waDisposables);

            // Runs when the activation is disposed. The async lambda is not awaited by the
            // disposal, so the save finishes later. Its exceptions are logged here rather than
            // thrown.
            Disposable.Create(async () =>
            {
                if (saveBackground && KeepChanges)
                {
                    try
                    {
                        await SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        LogHost.Default.Error(ex, ex.Message, "SaveChanges");
                    }
                    requestStageBGUpdate?.OnNext(Unit.Default);

                }

                // Outside pitch mode the folder reference is dropped. The next ShowDialog sets it
                // again, and it throws if the folder passed is null.
                if (!InPitch) Folder = null;

            }).DisposeWith(waDisposables);
        });
    }

    /// <summary>
    /// False at the start of each activation and after cancel. Only AcceptChangesCommand sets it to
    /// true.
    /// </summary>
    public bool KeepChanges
    {
        get;
        private set;
    }

    /// <summary>
    /// Comes from ShowDialog. When true, an existing folder background path is reused as the save
    /// target and Folder is kept after the activation ends.
    /// </summary>
    public bool InPitch
    {
        get;
        private set;
    }

    /// <summary>
    /// Stored from the disableAddEdit argument of ShowDialog and exposed read-only.
    /// </summary>
    public bool DisableAddDelete
    {
        get;
        private set;
    }

    /// <summary>
    /// Public switch that skips one run of GetBrandingImageFromFile.
    /// </summary>
    public bool CancelAddBrandingImage
    {
        get;
        set;
    }

    /// <summary>
    /// Exposes the update subject as an observable only, so subscribers cannot push values into it.
    /// </summary>
    public IObservable<Unit> RequestStageBGUpdate
    {
        get { return requestStageBGUpdate; }
    }

    public IFolderInfo Folder
    {
        get { return folder; }
        set { this.RaiseAndSetIfChanged(ref folder, value); }
    }

    public FolderViewModel ParentFolder
    {
        get { return parentFolder; }
        set { this.RaiseAndSetIfChanged(ref parentFolder, value); }
    }

    public bool ShowNavButtons
    {
        get { return _ShowNavButtons; }
        set { this.RaiseAndSetIfChanged(ref _ShowNavButtons, value); }
    }

    public bool IsBusy
    {
        get { return isBusy; }
        set { this.RaiseAndSetIfChanged(ref isBusy, value); }
    }


    public bool HasBackground
    {
        get { return hasBackground; }
        set { this.RaiseAndSetIfChanged(ref hasBackground, value); }
    }

    /// <summary>
    /// True only when ParentFolder's BackgroundFilePath exists on disk.
    /// </summary>
    public bool ParentHasBackground
    {
        get { return parentHasBackground; }
        set { this.RaiseAndSetIfChanged(ref parentHasBackground, value); }
    }

    public bool HasBrandingImage
    {
        get { return hasBrandingImage; }
        set { this.RaiseAndSetIfChanged(ref hasBrandingImage, value); }
    }

    public string? BrandingImagePath
    {
        get { return brandingImagePath; }
        set { this.RaiseAndSetIfChanged(ref brandingImagePath, value); }
    }

    /// <summary>
    /// Branding placement values. InitBrandingImage loads them, and SaveChanges writes them to both
    /// the data model and the background view model.
    /// </summary>
    public double BrandingImageX
    {
        get { return brandingImageX; }
        set { this.RaiseAndSetIfChanged(ref brandingImageX, value); }
    }

    public double BrandingImageY
    {
        get { return brandingImageY; }
        set { this.RaiseAndSetIfChanged(ref brandingImageY, value); }
    }

    public double BrandingImageWidth
    {
        get { return brandingImageWidth; }
        set { this.RaiseAndSetIfChanged(ref brandingImageWidth, value); }
    }

    public double BrandingImageHeight
    {
        get { return brandingImageHeight; }
        set { this.RaiseAndSetIfChanged(ref brandingImageHeight, value); }
    }

    public string? BackgroundPath
    {
        get { return backgroundPath; }
        set { this.RaiseAndSetIfChanged(ref backgroundPath, value); }
    }

    public double Brightness
    {
        get { return brightness; }
        set { this.RaiseAndSetIfChanged(ref brightness, value); }
    }

    public int BrightnessPercent
    {
        get { return brightnessPercent; }
        set { this.RaiseAndSetIfChanged(ref brightnessPercent, value); }
    }

    public double Blur
    {
        get { return blur; }
        set { this.RaiseAndSetIfChanged(ref blur, value); }
    }

    /// <summary>
    /// Starts as true, and nothing in this class pushes another value. CanClose therefore replays
    /// true to each subscriber.
    /// </summary>
    private BehaviorSubject<bool> canCloseWindow = new BehaviorSubject<bool>(true);

    public IObservable<bool> CanClose => canCloseWindow;

    /// <summary>
    /// ReactiveUI calls the WhenActivated block in the constructor through this activator.
    /// </summary>
    public ViewModelActivator Activator { get; set; }

    /// <summary>
    /// Supplied by the window host. The accept, cancel, Closing and HandleClose paths all call
    /// Close on it.
    /// </summary>
    public IWindowHostSession Session { get; set; }

    public double WindowWidth
    {
        get; private set;
    }

    public double WindowHeight
    {
        get; private set;
    }

    public double WindowTop
    {
        get; private set;
    }

    public double WindowLeft
    {
        get; private set;
    }

    public ReactiveCommand<Unit, Unit> DeleteBackgroundImage
    {
        get; private set;
    }

    public ReactiveCommand<Unit, Unit> DeleteBrandingImage
    {
        get; private set;
    }

    public ReactiveCommand<Unit, Unit> GetBackgroundFromFile
    {
        get; private set;
    }

    public ReactiveCommand<Unit, Unit> GetBrandingImageFromFile
    {
        get; private set;
    }

    public ReactiveCommand<Unit, Unit> ResetBrightness
    {
        get; private set;
    }

    public ReactiveCommand<Unit, Unit> ResetBlur
    {
        get; private set;
    }

    public ReactiveCommand<Unit, Unit> AcceptChangesCommand
    {
        get; private set;
    }

    public ReactiveCommand<Unit, Unit> CancelChangesCommand
    {
        get; private set;
    }

    public ReactiveCommand<Unit,Unit> HelpVideoCommand_BGEditor { get; }

    /// <summary>
    /// Returns a task that completes when the dialog closes. The outcome is not returned; it shows
    /// only through KeepChanges and the save that follows.
    /// </summary>
    public Task ShowDialog(
            ReactiveObject ownerViewModel,
            IFolderInfo folder,
            bool saveBackground = true,
            bool inPitch = false,
            bool disableAddEdit = false)
    {
        return UIThreadHelper.RunAsync(async () =>
        {
            // The fields are assigned before the window is shown because the activation reads
            // saveBackground, InPitch and Folder.
            this.saveBackground = saveBackground;
            this.InPitch = inPitch;
            this.DisableAddDelete = disableAddEdit;
            this.Folder = folder;
            if (this.Folder == null)
            {
                // The throw happens inside the lambda passed to RunAsync, before the try block
                // below, so the local catch does not log it.
                throw new ArgumentNullException("Folder");
            }

            var settings = new WindowHostSettings
            {
                ShowMaxRestoreButton = false,
                ShowMinButton = false,
                ShowFullScreenButton = false,
                Height = 600,
                Width = 620,
                WindowStartupLocation = WindowStartupLocation.Manual,
                UseAbsoluteScreenPositioning = true,
            };

            UIThreadHelper.Run(() =>
            {
                // The 620 by 600 size passed here matches the Width and Height in the settings, so
                // the placement uses the window's real size.
                PositionDialogNearCaller(ownerViewModel, folder, settings, 620, 600);
            });
            try
            {
                var wh = Locator.Current.GetService<IWindowHostService>();
                // The bool result is discarded. Any exception raised while showing the window is
                // logged and not rethrown.
                await wh.ShowDialogAsync<bool>(settings, ownerViewModel, this);
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "ShowDialog");
            }
        });
    }

    /// <summary>
    /// Looks for an anchor in a fixed order: the button bound to the owner with the expected
    /// command, then a matching speech background tile, then the button named
    /// BackgroundSettingsButton. If none is found, settings is left as it was.
    /// </summary>
    private static void PositionDialogNearCaller(
        ReactiveObject ownerViewModel,
        IFolderInfo folder,
        WindowHostSettings settings,
        double width,
        double height)
    {
        try
        {
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow == null)
            {
                return;
            }

            FrameworkElement? anchor = null;
            ICommand? expectedCommand = null;

            // Best-known caller command for this viewmodel type
            if (ownerViewModel is AnnotationViewModel av)
            {
                expectedCommand = av.OpenBackgroundSettings;
            }
            else if (ownerViewModel is SpeechMenuViewModel smv)
            {
                expectedCommand = smv.SelectBackgroundCommand;
            }

            // 1) Try to find the exact button that triggered this editor (DataContext + Command)
            if (expectedCommand != null)
            {
                // Searches every open window, and the first visible button that matches wins.
                foreach (Window w in Application.Current.Windows)
                {
                    if (w == null) continue;

                    foreach (var b in VisualTreeLinq.FindVisualChildren<Button>(w))
                    {
                        // Hidden buttons are skipped so that an invisible copy of a control cannot
                        // become the anchor.
                        if (!b.IsVisible) continue;
                        if (b.DataContext != ownerViewModel) continue;
                        if (b.Command != expectedCommand) continue;

                        anchor = b;
                        break;
                    }

                    if (anchor != null)
                        break;
                }
            }

            // 1b) Speech background picker: Caption/Media/Audio selection can open the editor for images
            // other than the currently-selected background. Try to anchor on the specific image tile
            // whose ThumbnailPath matches the folder being edited.
            if (anchor == null && ownerViewModel is SpeechMenuViewModel && folder != null)
            {
                var folderBgPath = folder.BackgroundFilePath;
                if (!string.IsNullOrWhiteSpace(folderBgPath))
                {
                    foreach (Window w in Application.Current.Windows)
                    {
                        if (w == null) continue;

                        foreach (var b in VisualTreeLinq.FindVisualChildren<Button>(w))
                        {
                            if (!b.IsVisible) continue;

                            // The path comparison ignores case, so C:\A\Back.png matches
                            // c:\a\back.PNG. The tile must also be bound to its own
                            // EditBackgroundCommand.
                            if (b.DataContext is SpeechMenuViewModel.BackgroundImage bi &&
                                !string.IsNullOrWhiteSpace(bi.ThumbnailPath) &&
                                string.Equals(bi.ThumbnailPath, folderBgPath, StringComparison.OrdinalIgnoreCase) &&
                                b.Command == bi.EditBackgroundCommand)
                            {
                                anchor = b;
                                break;
                            }
                        }

                        if (anchor != null)
                            break;
                    }
                }
            }

            // 2) Fallback: pick the Background settings button
            if (anchor == null)
            {
                // The fallback searches only the main window, not the other open windows.
                foreach (var fe in VisualTreeLinq.FindVisualChildren<FrameworkElement>(mainWindow))
                {
                    if (fe.Name != "BackgroundSettingsButton") continue;

                    if (fe is Button btn && btn.IsVisible)
                    {
                        anchor = btn;
                        break;
                    }
                }
            }

            if (anchor != null)
            {
                WindowHelper.PositionDialogNearElement(settings, anchor, width, height);
            }
        }
        catch (Exception)
        {
            // If positioning fails, just leave the dialog's default placement.
        }
    }

    /// <summary>
    /// Steps run in order: drop the branding image if there is no background, copy the files, wait,
    /// then write the values and metadata. The values come after the file step because
    /// SaveBackgroundSettings can change BrandingImagePath to the path of the copied file.
    /// </summary>
    private Task SaveChanges()
    {
        return Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
        {
            // Keeps the rule behind the warning in AcceptChangesCommand: a branding image is never
            // saved without a background.
            if (!HasBackground)
            {
                this.DeleteBrandingImageFile();
            }

            await SaveBackgroundSettings();

            await Task.Delay(300);

            if (Folder != null)
            {
                if (Folder.WorkspaceFolderDataModel != null)
                {
                    // Brightness is stored as a fraction. InitBackground multiplies it by 100 and
                    // truncates, so 0.355 is read back as 35.
                    Folder.WorkspaceFolderDataModel.BackgroundBrightness = Brightness;
                    Folder.WorkspaceFolderDataModel.BackgroundBlur = Blur;
                    Folder.WorkspaceFolderDataModel.BrandingImagePath = BrandingImagePath;
                    Folder.WorkspaceFolderDataModel.BrandingImagePosX = BrandingImageX;
                    Folder.WorkspaceFolderDataModel.BrandingImagePosY = BrandingImageY;
                    Folder.WorkspaceFolderDataModel.BrandingImageWidth = BrandingImageWidth;
                    Folder.WorkspaceFolderDataModel.BrandingImageHeight = BrandingImageHeight;
                }

                if (Folder.BackgroundViewModel != null)
                {
                    Folder.BackgroundViewModel.Brightness = Brightness;
                    Folder.BackgroundViewModel.Blur = Blur;
                    Folder.BackgroundViewModel.BrandingImagePath = BrandingImagePath;
                    Folder.BackgroundViewModel.BrandingImageX = BrandingImageX;
                    Folder.BackgroundViewModel.BrandingImageY = BrandingImageY;
                    Folder.BackgroundViewModel.BrandingImageWidth = BrandingImageWidth;
                    Folder.BackgroundViewModel.BrandingImageHeight = BrandingImageHeight;
                }
            }

            await Folder.SaveMetadata();
        });
    }

    /// <summary>
    /// Runs as the active user. Errors are logged and swallowed here, so SaveChanges still writes
    /// the values and saves metadata.
    /// </summary>
    private async Task SaveBackgroundSettings()
    {
        await AppInfo.Instance.ActiveUser.Impersonate(async () =>
        {

            try
            {
                //if no file is used for the background
                if (string.IsNullOrWhiteSpace(BackgroundPath))
                {
                    //remove the branding image
                    if (IO.File.Exists(this.Folder?.WorkspaceFolderDataModel?.BrandingImagePath))
                    {
                        await ReactivSuite.ClearBrandingImageAsync(Folder.BackgroundFilePath);
                    }

                    //remove the background image
                    await ReactivSuite.ClearBackgroundImageAsync(Folder.AbsolutePath);

                    return;
                }

                //when annotations are selected and the the background is not updated we leave it as it is.
                string newBackgroundPath;
                // In pitch mode the target is the folder's existing background path, or an empty
                // string when the folder has none.
                if (InPitch)
                {
                    newBackgroundPath = string.IsNullOrWhiteSpace(Folder.BackgroundFilePath) ? "" : Folder.BackgroundFilePath;
                }
                else
                {
                    // For example, a picked file D:\pics\sky.jpg and the folder W:\stage1 give the
                    // target W:\stage1\background.jpg.
                    newBackgroundPath = Path.Combine(Folder.AbsolutePath, "background" + Path.GetExtension(BackgroundPath));
                }

                //update stage/folder background image settings
                if (!BackgroundPath.Equals(newBackgroundPath))
                {
                    // The old background is cleared first, and the copy then overwrites any file
                    // already at the target.
                    await ReactivSuite.ClearBackgroundImageAsync(Folder.AbsolutePath);

                    if (IO.File.Exists(BackgroundPath))
                    {
                        //save the new background image file
                        await IO.File.CopyAsync(BackgroundPath, newBackgroundPath, true);
                    }
                }


                //no Branding image, clear settings
                if (string.IsNullOrWhiteSpace(BrandingImagePath))
                {
                    await ReactivSuite.ClearBrandingImageAsync(newBackgroundPath);
                    return;
                }

                // ChangeExtension with null strips the extension. With the target
                // W:\stage1\background.jpg and a logo named logo.png, the result is
                // W:\stage1\background, then the suffix, then .png.
                var newBrandingImagePath = Path.ChangeExtension(newBackgroundPath, null) + ReactivSuite.BrandingImageSuffix + Path.GetExtension(BrandingImagePath);
                if (!BrandingImagePath.Equals(newBrandingImagePath))
                {
                    await ReactivSuite.ClearBrandingImageAsync(newBackgroundPath);

                    if (IO.File.Exists(BrandingImagePath))
                    {
                        //save the new branding image file
                        await IO.File.CopyAsync(BrandingImagePath, newBrandingImagePath, true);
                        // BrandingImagePath changes only when a source file existed and was
                        // copied, so the path later written to the folder points at that copy.
                        BrandingImagePath = newBrandingImagePath;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "SaveBackgroundSettings");
            }

        });
    }

    /// <summary>
    /// Walks up the Parent chain and skips ancestors whose BackgroundViewModel is null. For a chain
    /// Folder, A with no view model, B with one, the result is ParentFolder B. Folder must be
    /// non-null.
    /// </summary>
    private void FindParentFolder()
    {
        bool found = false;

        var currentFolder = Folder;
        do
        {
            var parent = currentFolder.Parent;

            if (parent != null)
            {
                if (parent.BackgroundViewModel == null)
                {
                    currentFolder = parent;
                }
                else
                {
                    ParentFolder = parent;
                    ParentHasBackground = IO.File.Exists(ParentFolder.BackgroundFilePath);

                    found = true;
                }
            }
            else
            {
                found = true;
                ParentFolder = null;
                ParentHasBackground = false;
            }
        } while (!found);
    }

    /// <summary>
    /// HasBackground depends only on whether the folder's background file exists on disk. Without
    /// the file, brightness and blur are reset to 0.
    /// </summary>
    private void InitBackground()
    {
        this.HasBackground = IO.File.Exists(Folder.BackgroundFilePath);

        if (HasBackground)
        {
            this.BackgroundPath = Folder.BackgroundFilePath;
        }
        else
        {
            this.BackgroundPath = "";
        }

        FindParentFolder();

        if (this.HasBackground)
        {
            // When saveBackground is false and BackgroundViewModel is null, brightness and blur
            // fall back to 0.
            BrightnessPercent = saveBackground ? (int)(Folder.WorkspaceFolderDataModel.BackgroundBrightness * 100) : (int)((Folder.BackgroundViewModel?.Brightness ?? 0) * 100);
            Blur = saveBackground ? Folder.WorkspaceFolderDataModel.BackgroundBlur : (Folder.BackgroundViewModel?.Blur ?? 0);
        }
        else
        {
            this.BrightnessPercent = 0;
            this.Blur = 0;
        }
    }

    /// <summary>
    /// The path always comes from BackgroundViewModel, whatever saveBackground is. If the chosen
    /// source object is null, the position values left from an earlier activation stay in place.
    /// </summary>
    private void InitBrandingImage()
    {
        this.BrandingImagePath = Folder.BackgroundViewModel == null ? "" : Folder.BackgroundViewModel.BrandingImagePath;
        this.HasBrandingImage = IO.File.Exists(this.BrandingImagePath);

        if (this.HasBrandingImage)
        {
            if (saveBackground)
            {
                if (Folder != null && Folder.WorkspaceFolderDataModel != null)
                {
                    this.BrandingImageX = Folder.WorkspaceFolderDataModel.BrandingImagePosX;
                    this.BrandingImageY = Folder.WorkspaceFolderDataModel.BrandingImagePosY;
                    this.BrandingImageWidth = Folder.WorkspaceFolderDataModel.BrandingImageWidth;
                    this.BrandingImageHeight = Folder.WorkspaceFolderDataModel.BrandingImageHeight;
                }
            }
            else
            {
                if (Folder != null && Folder.BackgroundViewModel != null)
                {
                    this.BrandingImageX = Folder.BackgroundViewModel.BrandingImageX;
                    this.BrandingImageY = Folder.BackgroundViewModel.BrandingImageY;
                    this.BrandingImageWidth = Folder.BackgroundViewModel.BrandingImageWidth;
                    this.BrandingImageHeight = Folder.BackgroundViewModel.BrandingImageHeight;
                }
            }
        }
        else
        {
            // No branding file was found, so placement gets the defaults: X 550, Y 50, and 40 for
            // both width and height.
            this.BrandingImageX = DefaultBrandingImageLeft;
            this.BrandingImageY = DefaultBrandingImageTop;
            this.BrandingImageWidth = this.BrandingImageHeight = DefaultBrandingImageSize;
        }

    }

    /// <summary>
    /// The last-used folder is saved only when Load returned true. Picking a background reloads
    /// brightness and blur from the data model, which discards unsaved slider edits. An empty
    /// result changes nothing.
    /// </summary>
    private Task ProcessAddBackgroundCommand()
    {
        return AppInfo.Instance.ActiveUser.Impersonate(async () =>
        {
            try
            {
                LocationsHelper locations = new LocationsHelper();
                var loaded = await locations.Load();
                string? path = await LoadImageFromFolder(LocalizationProviderHelper.GetLocalizedValue<string>("SelectBackground"), locations.LastBackgroundFolder);

                if (!string.IsNullOrWhiteSpace(path))
                {
                    if (loaded)
                    {
                        locations.LastBackgroundFolder = Path.GetDirectoryName(path);
                        await locations.Save();
                    }

                    this.BackgroundPath = path;
                    this.BrightnessPercent = (int)(Folder.WorkspaceFolderDataModel.BackgroundBrightness * 100);
                    this.Blur = Folder.WorkspaceFolderDataModel.BackgroundBlur;
                    this.HasBackground = true;

                }
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "ProcessAddBackgroundCommand");
            }
        });
    }

    /// <summary>
    /// Picking a branding image does not reset its position or size, so the current or default
    /// placement is kept.
    /// </summary>
    private Task ProcessAddBrandingImageCommand()
    {
        return AppInfo.Instance.ActiveUser.Impersonate(async () =>
        {
            try
            {
                LocationsHelper locations = new LocationsHelper();
                var loaded = await locations.Load();
                string? path = await LoadImageFromFolder(NonTranslatedStrings.SelectBrandingImage, locations.LastLogoFolder);

                if (!string.IsNullOrWhiteSpace(path))
                {
                    if (loaded)
                    {
                        locations.LastLogoFolder = Path.GetDirectoryName(path);
                        await locations.Save();
                    }

                    this.HasBrandingImage = true;
                    this.BrandingImagePath = path;

                }
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "ProcessAddBrandingImageCommand");
            }

        });
    }

    /// <summary>
    /// Returns the chosen path only if it is an image file. Returns an empty string on cancel, on
    /// an unsupported format or on any error.
    /// </summary>
    private Task<string> LoadImageFromFolder(string title, string lastPath)
    {
        return AppInfo.Instance.ActiveUser.Impersonate(async () =>
        {
            try
            {
                var messageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();

                FileExplorer.ShowRemovableDrives = true;

                // With no remembered folder, the picker opens at the assets path.
                if (string.IsNullOrWhiteSpace(lastPath))
                {
                    lastPath = ReactivSuite.REACTIV_ASSETS_PATH;
                }

                // ShowRemovableDrives is set to true only for the duration of this picker call.
                string? path = await FileExplorer.SelectFileAsync(this, lastPath, FileMasks.Images, title);

                FileExplorer.ShowRemovableDrives = false;

                if (path != null)
                {
                    //check format
                    if (Media.IsImageFile(path))
                    {
                        return path;
                    }
                    // The user is told the format is unsupported, and the method then falls
                    // through to return an empty string.
                    await messageBoxService?.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SelectedFileFormatNotSupported"), LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"));

                }
            }
            catch (SimpleImpersonation.ImpersonationException)
            {
                await MessageHelper.ShowNetworkConnectionLostDialog();
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "LoadImageFromFolder");
            }

            return "";
        });
    }

    /// <summary>
    /// Only clears state. The file on disk is removed by SaveBackgroundSettings when the changes
    /// are accepted.
    /// </summary>
    public void DeleteBackgroundFile()
    {
        this.BackgroundPath = "";
        HasBackground = false;
    }

    /// <summary>
    /// Restores the default placement, so a branding image added later starts at 550, 50 with size
    /// 40.
    /// </summary>
    public void DeleteBrandingImageFile()
    {
        this.HasBrandingImage = false;
        this.BrandingImagePath = "";
        this.BrandingImageX = DefaultBrandingImageLeft;
        this.BrandingImageY = DefaultBrandingImageTop;
        this.BrandingImageWidth = DefaultBrandingImageSize;
        this.BrandingImageHeight = DefaultBrandingImageSize;

    }

    #region IWindowHostCanClose

    public bool IsSaveBackupImages
    {
        get; private set;
    }

    /// <summary>
    /// Returning false vetoes the close. The first unapproved call posts a confirm prompt and
    /// returns false. If the user answers Yes, closePending is set, and the next Closing call, such
    /// as the one after Session.Close below, clears it and returns true.
    /// </summary>
    public bool Closing()
    {
        if (closeDialogOpen)
            return false;
        if (closePending) { closePending = false; return true; }
        if (KeepChanges) return true;

        closeDialogOpen = true;
        IsBusy = true;

        // The prompt is posted with BeginInvoke so that Closing can return its veto at once,
        // without waiting for the user.
        Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                // Capture caller trigger rect (center of host window) so the inline dialog
                // can place itself near the original window/button, not the whole screen.
                Window? host = null;

                // Best-effort: find a Window whose DataContext exposes this VM through its ViewModel property.
                try
                {
                    foreach (Window w in Application.Current.Windows)
                    {
                        var dc = w?.DataContext;
                        if (dc == null) continue;

                        // Matches a window by reflection: a property named ViewModel on its
                        // DataContext that holds this instance.
                        var pi = dc.GetType().GetProperty("ViewModel");
                        if (pi == null) continue;

                        if (ReferenceEquals(pi.GetValue(dc), this))
                        {
                            host = w;
                            break;
                        }
                    }

                    // Falls back to the active window, and then to the main window.
                    host = host ?? Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w != null && w.IsActive) ?? Application.Current.MainWindow;
                }
                catch
                {
                    host = Application.Current.MainWindow;
                }

                try
                {
                    if (host != null)
                    {
                        // Uses the host's centre, at least 1 pixel in from the corner. A 620 by
                        // 600 host gives the point (310, 300), which is then converted to screen
                        // coordinates.
                        var centerInHost = new Point(Math.Max(1, host.ActualWidth * 0.5), Math.Max(1, host.ActualHeight * 0.5));
                        var topLeft = host.PointToScreen(centerInHost);
                        UiPlacement.SetLastTriggerRectScreen(new Rect(topLeft, new Size(1, 1)), host);
                    }
                }
                catch
                {
                }

                var result = await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                    LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"),
                    LocalizationProviderHelper.GetLocalizedValue<string>("DiscardChanges"),
                    StandardMessageBoxButton.YesNo,
                    StandardMessageBoxImage.Question,
                    StandardMessageBoxResult.No);

                if (result == StandardMessageBoxResult.Yes)
                {
                    closePending = true;
                    // Close is posted rather than called directly, so it runs after this handler's
                    // finally block has cleared closeDialogOpen.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { Session?.Close(); }));
                }
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, "Closing");
            }
            finally
            {
                closeDialogOpen = false;
                IsBusy = false;
            }
        }));

        return false;
    }
    #endregion

    #region IWindowHostClosed

    public void HandleClose()
    {

        // Closes the session if there is one, and does nothing when Session is null.
        Session?.Close();
    }

    public void Closed()
    {
        // Points CurrentWindowHandle back at the main window handle once this dialog has closed.
        AppInfo.Instance.CurrentWindowHandle = AppInfo.Instance.ReactivWindowHandle;
    }

    #endregion

    #region IDisposable

    private bool disposedValue;

    /// <summary>
    /// Runs its body at most once because of disposedValue. Only the disposing path clears the
    /// commands and disposes the composite, and the finalizer path only marks the object disposed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                DeleteBackgroundImage = null;
                DeleteBrandingImage = null;
                GetBackgroundFromFile = null;
                GetBrandingImageFromFile = null;
                ResetBrightness = null;
                ResetBlur = null;
                AcceptChangesCommand = null;
                CancelChangesCommand = null;
                disposables?.Dispose();
                disposables = null;
            }
            disposedValue = true;
        }
    }

    ~StageBackgroundSettingsViewModel()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(false);
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion


}
