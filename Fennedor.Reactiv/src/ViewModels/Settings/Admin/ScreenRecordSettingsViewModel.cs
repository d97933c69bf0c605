/*
 * A settings page for screen recording. It copies the frame rate, bitrate, quality, microphone and
 * three default save folders from PlayerSettings.RecordConfig into reactive properties. It keeps
 * three frame-rate check flags so that exactly one selection drives FrameRate. Folder commands let
 * the user pick each save folder. Each time the page deactivates, the frame rate, the microphone
 * (only if changed) and the folders are written back to RecordConfig. A separate routine, dmo,
 * compares quality, bitrate, frame rate and microphone against RecordConfig, writes any
 * differences, and then either offers a restart or reports that the settings were applied.
 */
using ReactiveUI;
using ScreenRecorderLib;
using Splat;
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Services;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    public class ScreenRecordSettingsViewModel : SettingsSelectionBase
    {
        private DefaultMicrophoneSelectionViewModel microphone;
        /// <summary>
        /// Holds the commands and the FPS subscription, which belong to this instance rather than
        /// to one activation; the write-back on deactivation goes into the activation's own
        /// disposable instead.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Stays FPS15 until a frame-rate flag changes, because the constructor's switch sets only
        /// the check flags and not SelectedFPS.
        /// </summary>
        private FPSEnum selectedFPS = FPSEnum.FPS15;

        /// <summary>
        /// The constructor replaces this default with RecordConfig.Fps.
        /// </summary>
        private int frameRate = 30;

        private bool isFPS15Checked;
        private bool isFPS30Checked;
        private bool isFPS60Checked;

        private int bitrate = 2500;

        private bool restartRequired;
        public AppInfo AppInfo { get; } = AppInfo.Instance;

        /// <summary>
        /// PITCH maps to RecordConfig.DefaultSaveFolder, STAGE to DefaultSaveFolderSTAGE and
        /// SCRIBBLE to DefaultSaveFolderSCRIBBLE, both when loading and when writing back.
        /// </summary>
        private string _DefaultSaveFolder_PITCH = string.Empty;
        private string _DefaultSaveFolder_STAGE = string.Empty;
        private string _DefaultSaveFolder_SCRIBBLE = string.Empty;

        private string _PITCH_DefaultSaveFolderHintText = string.Empty;
        /// <summary>
        /// STAGE and SCRIBBLE show the localized "Workspace" hint when their folder is empty; PITCH
        /// has no hint text.
        /// </summary>
        private string _STAGE_DefaultSaveFolderHintText = LocalizationProviderHelper.GetLocalizedValue<string>("Workspace");
        private string _SCRIBBLE_DefaultSaveFolderHintText = LocalizationProviderHelper.GetLocalizedValue<string>("Workspace");

        public ScreenRecordSettingsViewModel(PlayerSettings playerSettings)
          : base(playerSettings, "ScreenRecord", "RecordCircle", false)
        {
            // ProcessApplyCommand returns an already completed task, so this command finishes as
            // soon as it runs.
            ApplyCommand = ReactiveCommand.CreateFromTask(async () => await ProcessApplyCommand()).DisposeWith(disposables);

            // An empty or whitespace result, such as a cancelled folder dialog, leaves the current
            // folder unchanged.
            ChoosePITCHFolderCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var result = await FileExplorer.SelectFolderAsync(this);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    DefaultSaveFolder_PITCH = result;
                }
            })
            .DisposeWith(disposables);

            ChooseSTAGEFolderCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var result = await FileExplorer.SelectFolderAsync(this);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    DefaultSaveFolder_STAGE = result;
                }
            })
            .DisposeWith(disposables);

            ChooseSCRIBBLEFolderCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var result = await FileExplorer.SelectFolderAsync(this);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    DefaultSaveFolder_SCRIBBLE = result;
                }
            })
            .DisposeWith(disposables);
            Microphone = Locator.Current.GetService<DefaultMicrophoneSelectionViewModel>();

            // Loading happens before the FPS subscription is created, so these assignments cannot
            // trigger the frame-rate logic.
            FrameRate = playerSettings.RecordConfig.Fps;
            Bitrate = playerSettings.RecordConfig.Bitrate;
            Quality = playerSettings.RecordConfig.Quality;
            DefaultSaveFolder_PITCH = playerSettings.RecordConfig.DefaultSaveFolder;
            DefaultSaveFolder_STAGE = playerSettings.RecordConfig.DefaultSaveFolderSTAGE;
            DefaultSaveFolder_SCRIBBLE = playerSettings.RecordConfig.DefaultSaveFolderSCRIBBLE;
            // The cast assumes each FPSEnum member's numeric value is its frame rate, which is the
            // mapping the subscription uses when it converts back. A stored value with no matching
            // member, such as 25, checks the 15 FPS flag, but FrameRate stays 25 until the user
            // picks a rate.
            var fps = (FPSEnum)FrameRate;
            switch (fps)
            {
                case FPSEnum.FPS15:
                    IsFPS15Checked = true;
                    break;
                case FPSEnum.FPS30:
                    IsFPS30Checked = true;
                    break;
                case FPSEnum.FPS60:
                    IsFPS60Checked = true;
                    break;
                default:
                    IsFPS15Checked = true;
                    break;
            }
            // Emits a tuple of the three flags whenever any of them changes. Skip(1) drops the
            // emission that reflects the state set by the switch above. The filter passes only
            // tuples in which exactly one flag is true: (t,f,f), (f,t,f) and (f,f,t).
            this.WhenAnyValue(x => x.IsFPS15Checked, y => y.IsFPS30Checked, z => z.IsFPS60Checked)
            .Skip(1) // Ignore the initial value that occurs when subscribing
            .Where(info =>
            {
                // If the any combination is not the ONE that we need for this UserControl
                // all other combinations should be ignored by the .Subscribe below
                if (!info.Item1 && !info.Item2 && !info.Item3 ||  // ignore (false, false, false)
                    info.Item1 && info.Item2 && info.Item3 ||  // ignore (true, true, true)
                    info.Item1 && info.Item2 && !info.Item3 ||  // ignore (true, true, false)
                    info.Item1 && !info.Item2 && info.Item3 ||  // ignore (true, false, true)
                    !info.Item1 && info.Item2 && info.Item3)  // ignore (false, true, true)
                {
                    return false;
                }
                return true;
            })
            .Subscribe(fpsSelected =>
            {
                // The filter guarantees that exactly one item is true here. Clearing the other two
                // flags therefore sets values that are already false, and RaiseAndSetIfChanged
                // raises nothing for them, so this does not loop back into the subscription.
                if (fpsSelected.Item1)
                {
                    IsFPS60Checked = false;
                    IsFPS30Checked = false;
                    SelectedFPS = FPSEnum.FPS15;
                }
                else if (fpsSelected.Item2)
                {
                    IsFPS60Checked = false;
                    IsFPS15Checked = false;
                    SelectedFPS = FPSEnum.FPS30;
                }
                else if (fpsSelected.Item3)
                {
                    IsFPS30Checked = false;
                    IsFPS15Checked = false;
                    SelectedFPS = FPSEnum.FPS60;
                }
                // Converts the selected enum back to its numeric frame rate, for example FPS60
                // becomes its underlying value. This is the value written to RecordConfig.Fps on
                // deactivation.
                FrameRate = (int)SelectedFPS;
            })
            .DisposeWith(disposables);
            ChoosePITCHFolderCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var result = await FileExplorer.SelectFolderAsync(this);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    DefaultSaveFolder_PITCH = result;
                }
            })
            .DisposeWith(disposables);

            ChooseSTAGEFolderCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var result = await FileExplorer.SelectFolderAsync(this);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    DefaultSaveFolder_STAGE = result;
                }
            })
            .DisposeWith(disposables);

            ChooseSCRIBBLEFolderCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var result = await FileExplorer.SelectFolderAsync(this);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    DefaultSaveFolder_SCRIBBLE = result;
                }
            })
            .DisposeWith(disposables);
            // Runs on every activation. The UI-thread block resets Microphone.Dirty, so only
            // microphone changes made during this visit count. The disposable created below runs
            // on deactivation and saves the values.
            this.WhenActivated(d =>
            {
                UIThreadHelper.Run(() =>
                {
                    Locator.Current.GetService<SystemSettingsViewModel>().ScrollBarVisibility = ScrollBarVisibility.Auto;
                    Microphone.Dirty = false;
                });
                Disposable
                    .Create(() =>
                    {
                        // Only the frame rate, microphone and folders are saved here; Quality and
                        // Bitrate are written to RecordConfig only by dmo.
                        playerSettings.RecordConfig.Fps = FrameRate;

                        // Creates a new MicrophoneDevice only if the selection changed during this
                        // visit; otherwise the stored microphone is kept.
                        if (Microphone.Dirty)
                            playerSettings.RecordConfig.Microphone = new MicrophoneDevice(Microphone.DefaultMicrophone);

                        playerSettings.RecordConfig.DefaultSaveFolder = DefaultSaveFolder_PITCH;
                        playerSettings.RecordConfig.DefaultSaveFolderSTAGE = DefaultSaveFolder_STAGE;

                        playerSettings.RecordConfig.DefaultSaveFolderSCRIBBLE = DefaultSaveFolder_SCRIBBLE;
                        // The application-wide screen recording path follows the PITCH folder, not
                        // the STAGE or SCRIBBLE folders.
                        AppInfo.Instance.SetDefaultScreenRecPath(playerSettings.RecordConfig.DefaultSaveFolder);
                        UIThreadHelper.Run(() => Microphone.Dirty = false); // prevent double evaluation in dmo()
                    })
                    .DisposeWith(d);
            });

        }

        public ReactiveCommand<Unit, Unit> ApplyCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ChoosePITCHFolderCommand { get; }
        public ReactiveCommand<Unit, Unit> ChooseSTAGEFolderCommand { get; }
        public ReactiveCommand<Unit, Unit> ChooseSCRIBBLEFolderCommand { get; }
        public ReactiveCommand<Unit, Unit> DeleteSelection
        {
            get;
            private set;
        }

        /// <summary>
        /// RaiseAndSetIfChanged notifies only when the value differs. The FPS subscription depends
        /// on this, because setting an unchanged flag produces no new emission.
        /// </summary>
        public DefaultMicrophoneSelectionViewModel Microphone { get => microphone; set => this.RaiseAndSetIfChanged(ref microphone, value); }
        public FPSEnum SelectedFPS { get => selectedFPS; set => this.RaiseAndSetIfChanged(ref selectedFPS, value); }


        public int FrameRate { get => frameRate; set => this.RaiseAndSetIfChanged(ref frameRate, value); }

        //PITCH
        public string DefaultSaveFolder_PITCH
        {
            get => _DefaultSaveFolder_PITCH;
            set => this.RaiseAndSetIfChanged(ref _DefaultSaveFolder_PITCH, value);
        }
        // STAGE
        public string DefaultSaveFolder_STAGE
        {
            get => _DefaultSaveFolder_STAGE;
            set => this.RaiseAndSetIfChanged(ref _DefaultSaveFolder_STAGE, value);
        }
        // SCRIBBLE
        public string DefaultSaveFolder_SCRIBBLE
        {
            get => _DefaultSaveFolder_SCRIBBLE;
            set => this.RaiseAndSetIfChanged(ref _DefaultSaveFolder_SCRIBBLE, value);
        }

        public string PITCH_DefaultSaveFolderHintText
        {
            get => _PITCH_DefaultSaveFolderHintText;
            set => this.RaiseAndSetIfChanged(ref _PITCH_DefaultSaveFolderHintText, value);
        }
        public string STAGE_DefaultSaveFolderHintText
        {
            get => _STAGE_DefaultSaveFolderHintText;
            set => this.RaiseAndSetIfChanged(ref _STAGE_DefaultSaveFolderHintText, value);
        }
        public string SCRIBBLE_DefaultSaveFolderHintText
        {
            get => _SCRIBBLE_DefaultSaveFolderHintText;
            set => this.RaiseAndSetIfChanged(ref _SCRIBBLE_DefaultSaveFolderHintText, value);
        }
        private int _Quality;
        public int Quality { get => _Quality; set => this.RaiseAndSetIfChanged(ref _Quality, value); }

        public int Bitrate { get => bitrate; set => this.RaiseAndSetIfChanged(ref bitrate, value); }
        public bool RestartRequired { get => restartRequired; set => this.RaiseAndSetIfChanged(ref restartRequired, value); }
        public bool IsFPS15Checked { get => isFPS15Checked; set => this.RaiseAndSetIfChanged(ref isFPS15Checked, value); }
        public bool IsFPS30Checked { get => isFPS30Checked; set => this.RaiseAndSetIfChanged(ref isFPS30Checked, value); }
        public bool IsFPS60Checked { get => isFPS60Checked; set => this.RaiseAndSetIfChanged(ref isFPS60Checked, value); }

        private Task ProcessApplyCommand()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Validates a typed folder path through caller-supplied delegates, so one routine can
        /// serve any of the three folders. getCurrentFolder supplies the last accepted path;
        /// setViewModelFolder updates the bound property; setPlayerSettingsFolder updates the
        /// stored setting.
        /// </summary>
        private async Task ValidateAndSetDefaultSaveFolderAsync(
            string newPath,
            Func<string> getCurrentFolder,
            Action<string> setViewModelFolder,
            Action<string> setPlayerSettingsFolder,
            bool allowEmpty = false)
        {
            // If path is empty
            if (string.IsNullOrWhiteSpace(newPath))
            {
                // With allowEmpty, a blank entry clears both the view model and the setting.
                // Without it, only the view model reverts to the current folder and the setting is
                // left untouched.
                if (allowEmpty)
                {
                    // Explicitly clear this config
                    setViewModelFolder(string.Empty);
                    setPlayerSettingsFolder(string.Empty);
                }
                else
                {
                    // Revert to previous valid path
                    var currentFolder = getCurrentFolder();
                    setViewModelFolder(currentFolder);
                }
                return;
            }

            // The comparison is ordinal and ignores case, so "C:\Rec" typed over "c:\rec" returns
            // early with nothing changed. Because newPath is not trimmed before this check, "
            // C:\Rec " does not count as a match and goes on to the existence check.
            var currentValidFolder = getCurrentFolder();

            // No change — skip validation
            if (currentValidFolder.Equals(newPath, StringComparison.OrdinalIgnoreCase))
                return;

            // Check path validity
            bool exists = await Fennedor.Helpers.IO.Directory.ExistsAsync(newPath);
            // For a missing directory, the path is shown in the localized "InvalidPath" warning
            // and only the view model reverts; the setting keeps its previous value.
            if (!exists)
            {
                await Locator.Current.GetService<IStandardMessageBoxService>()
                    .ShowMessageBoxAsync(
                        string.Format(LocalizationProviderHelper.GetLocalizedValue<string>("InvalidPath"), newPath),
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning);

                // Revert to previous good value
                setViewModelFolder(currentValidFolder);
            }
            else
            {
                // Set both ViewModel and PlayerSettings
                var trimmedPath = newPath.Trim();
                // The trimmed path is written to both places, so the stored setting and the
                // displayed text match.
                setPlayerSettingsFolder(trimmedPath);
                setViewModelFolder(trimmedPath); // Ensure XAML reflects what was accepted
            }
        }


        /// <summary>
        /// Applies recording settings. It stops with a warning in kiosk mode. When any of frame
        /// rate, quality or bitrate differs from RecordConfig, or the microphone is dirty, it
        /// writes all four, with the microphone replaced even if only another value changed. It
        /// then blocks the settings window from closing while a message box is shown.
        /// </summary>
        private async Task dmo()
        {
            IStandardMessageBoxService mbs = Locator.Current.GetService<IStandardMessageBoxService>();

            // ⛔ Abort entirely if in Kiosk Mode
            if (AppInfo.Instance.IsInKioskMode)
            {
                await mbs.ShowMessageBoxAsync(
                    LocalizationProviderHelper.GetLocalizedValue<string>("System_KioskMode_ToggleText"),
                    LocalizationProviderHelper.GetLocalizedValue<string>("ReactivSUITERestartRequired"),
                    StandardMessageBoxButton.OK,
                    StandardMessageBoxImage.Warning);
                return;
            }

            // 🎯 SCREEN RECORD & MICROPHONE LOGIC
            // -----------------------------------
            PlayerSettings playerSettings = this.PlayerSettings;
            var recordConfig = playerSettings.RecordConfig;

            // If nothing differs and the microphone is not dirty, no message is shown and the
            // window's closable state is not touched.
            if (recordConfig.Fps != FrameRate ||
                recordConfig.Quality != Quality ||
                recordConfig.Bitrate != Bitrate ||
                Microphone.Dirty)
            {
                // Update config
                recordConfig.Fps = FrameRate;
                recordConfig.Quality = Quality;
                recordConfig.Bitrate = Bitrate;
                recordConfig.Microphone = new MicrophoneDevice(Microphone.DefaultMicrophone);

                SettingsViewModel settingsViewModel = Locator.Current.GetService<SettingsViewModel>();
                // Closing is disabled before the prompt and enabled again after it, so the window
                // cannot close while the message box is still being awaited.
                settingsViewModel.SetWindowClosable(false);

                // 🔄 RESTART REQUIRED PROMPT
                if (RestartRequired)
                {
                    var result = await mbs.ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("ExitApplication"),
                        LocalizationProviderHelper.GetLocalizedValue<string>("ReactivSUITERestartRequired"),
                        StandardMessageBoxButton.YesNo,
                        StandardMessageBoxImage.Warning);

                    // Any answer other than Yes leaves the new values in RecordConfig without
                    // restarting.
                    if (result == StandardMessageBoxResult.Yes)
                    {
                        Splat.Locator.Current
                            .GetService<Fennedor.Reactiv.Services.IApplicationShutdownService>()
                            .RequestShutDown(Fennedor.Reactiv.Services.ShutdownState.Normal);
                    }
                }
                else
                {
                    // Shown when RestartRequired is false; the new values are already in
                    // RecordConfig by this point.
                    await mbs.ShowMessageBoxAsync(
                        string.Empty,
                        LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"),
                        StandardMessageBoxButton.OK);
                }

                settingsViewModel.SetWindowClosable(true);
            }
        }
    }
}
