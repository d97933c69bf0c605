/*
 * Drives the wizard page where the user picks a firmware upgrade file, which is then checked
 * against the connected touch frame. On activation it makes sure DeviceInfo.CurrentDevice belongs
 * to the current touch frame, then validates the file path DeviceInfo already holds. The Browse
 * command, and any later change to that path or to the mismatch setting, runs the same validation.
 * Validation moves FileStatus through Opening to Success or Failure and sets ErrorMessageText, and
 * the Back, Next and Exit buttons are derived from FileStatus. Subscriptions made in the
 * constructor sit in one CompositeDisposable that is released in Dispose.
 */
using ReactiveUI;
using System;
using Splat;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Fennedor.Services;
using Fennedor.Helpers;
using ShadowSense;
using ShadowSense.Upgrade;
using ShadowSense.Services;
using FWInstaller.Helpers;
using MaterialDesignThemes.Wpf;

namespace FWInstaller.ViewModels
{
    public class FirmwareFileViewModel : WizardPageViewModel
    {
        private bool disposed;
        private ObservableAsPropertyHelper<bool> canPressExit;
        private ObservableAsPropertyHelper<bool> canPressBack;
        private ObservableAsPropertyHelper<bool> canPressNext;
        /// <summary>
        /// Holds the constructor's subscriptions and the Browse command so they are released
        /// together in Dispose; activation-scoped work uses the WhenActivated disposable instead.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        [Obsolete("Use only for designer support")]
        public FirmwareFileViewModel() : this(null) { }
        public FirmwareFileViewModel(WizardViewModel wvm) :
            base(wvm, PackIconKind.FileDocument, "TabName_SelectAnUpgradeFile")
        {
            var ofds = Splat.Locator.Current.GetService<IOpenFileDialogService>();

            // Back and Exit are disabled only while a file is being opened. Next, below, is
            // enabled only after a file passes validation, so both Initial and Failure block it.
            // ObserveOn delivers the derived values on the UI thread.
            canPressBack = this.WhenAnyValue(x => x.FileStatus, s => s != FirmwareFileStatus.Opening)
                               .ObserveOn(RxApp.MainThreadScheduler)
                               .ToProperty(this, x => x.CanPressBack)
                               .DisposeWith(disposables);
            canPressNext = this.WhenAnyValue(x => x.FileStatus, s => s == FirmwareFileStatus.Success)
                               .ObserveOn(RxApp.MainThreadScheduler)
                               .ToProperty(this, x => x.CanPressNext)
                               .DisposeWith(disposables);
            canPressExit = this.WhenAnyValue(x => x.FileStatus, s => s != FirmwareFileStatus.Opening)
                               .ObserveOn(RxApp.MainThreadScheduler)
                               .ToProperty(this, x => x.CanPressExit)
                               .DisposeWith(disposables);

            // WhenAnyValue emits the current values on subscription and again whenever the path or
            // AllowMismatch changes, so toggling AllowMismatch re-checks the same file. The
            // boolean result is discarded here because the outcome is carried by FileStatus.
            this.WhenAnyValue(x => x.DeviceInfo.UpgradeFilePath, x => x.DeviceInfo.UpgradeInfo.AllowMismatch)
                .Subscribe(async t => await OpenFirmwareFileAsync(t.Item1))
                .DisposeWith(disposables);

            // The dialog service is resolved once in the constructor and passed to every execution
            // of the command.
            BrowseButton = ReactiveCommand.CreateFromTask(async () => await ProcessBrowseCommand(ofds))
                .DisposeWith(disposables);
            // Every activation reopens the device if needed and revalidates the stored upgrade
            // file path.
            this.WhenActivated(async d =>
            {
                await OpenCurrentDeviceAsync();

                // Registers a no-op disposable with the activation scope, so nothing is torn down
                // on deactivation.
                Disposable.Create(() => { }).DisposeWith(d);
            });
        }

        public override bool CanPressExit => canPressExit.Value;
        public override bool CanPressBack => canPressBack.Value;
        public override bool CanPressNext => canPressNext.Value;

        public FirmwareFileStatus FileStatus
        {
            get => fileStatus;
            private set => this.RaiseAndSetIfChanged(ref fileStatus, value);
        }
        private FirmwareFileStatus fileStatus;

        public string ErrorMessageText
        {
            get => errorMessageText;
            private set => this.RaiseAndSetIfChanged(ref errorMessageText, value);
        }
        private string errorMessageText = string.Empty;

        public string BrowseDirectoryPath
        {
            get => browseDirectoryPath;
            private set => this.RaiseAndSetIfChanged(ref browseDirectoryPath, value);
        }
        private string browseDirectoryPath = string.Empty;

        public bool Reading
        {
            get => reading;
            private set => this.RaiseAndSetIfChanged(ref reading, value);
        }
        private bool reading;

        public ReactiveCommand<Unit, Unit> BrowseButton { get; private set; }

        /// <summary>
        /// Chooses a starting folder and shows the open-file dialog. The selection is stored in
        /// DeviceInfo.UpgradeFilePath, and the constructor's subscription then validates it.
        /// </summary>
        private Task ProcessBrowseCommand(IOpenFileDialogService ofds)
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                var options = Splat.Locator.Current.GetService<OptionsViewModel>();
                bool updatePath = true;
                // A configured FirmwarePath that exists as a directory takes precedence and is not
                // replaced by the chosen file's folder. Otherwise the last browsed folder is
                // reused, and on first use the folder of the entry executable is used.
                if (!string.IsNullOrEmpty(options?.FirmwarePath) && Directory.Exists(options.FirmwarePath))
                {
                    BrowseDirectoryPath = options.FirmwarePath;
                    updatePath = false;
                }
                else if (string.IsNullOrEmpty(BrowseDirectoryPath))
                {
                    BrowseDirectoryPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                }

                var dialogResult = await ofds.ShowAsync(LocalLocalizationHelper.GetText("SelectUpgradeFile_Caption"),
                                                        LocalLocalizationHelper.GetText("SelectUpgradeFile_Types"),
                                                        BrowseDirectoryPath,
                                                        false);
                // A cancelled dialog leaves both the upgrade path and the browse folder unchanged.
                if (dialogResult.Success)
                {
                    DeviceInfo.UpgradeFilePath = dialogResult.FilePath;
                    if (updatePath)
                    {
                        BrowseDirectoryPath = Path.GetDirectoryName(dialogResult.FilePath);
                    }
                }

                // The focus message is sent whether or not a file was chosen.
                MessageBus.Current.SendMessage(new FocusPageEvent(typeof(FirmwareFileViewModel)));
            });
        }

        /// <summary>
        /// Reuses DeviceInfo.CurrentDevice when its DevicePath matches the current touch frame's,
        /// compared ignoring case. Otherwise it closes that device, obtains the frame's device from
        /// the service and stores it back, then validates the current upgrade file path.
        /// </summary>
        private Task<IShadowSenseDevice> OpenCurrentDeviceAsync()
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                var sss = Splat.Locator.Current.GetService<IShadowSenseService>();
                Reading = true;
                // Resets the status so the buttons reflect a fresh check before the device is
                // opened.
                FileStatus = FirmwareFileStatus.Initial;

                // Open upgradable device
                var frame = DeviceInfo.CurrentTouchFrame;
                var device = DeviceInfo.CurrentDevice;
                if ((null != device) && !string.Equals(frame.DevicePath, device.DevicePath, StringComparison.OrdinalIgnoreCase))
                {
                    await device.CloseDeviceAsync();
                    device = null;
                }

                if (null == device)
                {
                    device = await sss.GetDeviceAsync(frame.DevicePath, true, ConnectionType.UB_100);
                    DeviceInfo.CurrentDevice = device;
                }

                await OpenFirmwareFileAsync(DeviceInfo.UpgradeFilePath);
                Reading = false;
                return device;
            });
        }

        /// <summary>
        /// Returns true only when the file opens and matches the device; every other branch ends in
        /// Failure with a message set.
        /// </summary>
        private Task<bool> OpenFirmwareFileAsync(string filePath)
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                // Clears the previous firmware name and version first, so a failed check leaves no
                // stale values behind.
                DeviceInfo.FirmwareName = string.Empty;
                DeviceInfo.FirmwareVersion = new ShadowSenseVersion();

                // A blank path and a path to a missing file produce the same prompt.
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    // Select file
                    ErrorMessageText = LocalLocalizationHelper.GetText("ErrorUpgradeFile_SelectUpgradeFile");
                }
                else if (!File.Exists(filePath))
                {
                    // Select valid file
                    ErrorMessageText = LocalLocalizationHelper.GetText("ErrorUpgradeFile_SelectUpgradeFile");
                }
                else
                {
                    var sssDfu = Splat.Locator.Current.GetService<IShadowSenseDeviceDFU>();
                    // Opening disables Back and Exit until the upgrade service returns.
                    FileStatus = FirmwareFileStatus.Opening;
                    Reading = true;
                    var result = await sssDfu.OpenUpgradeFileAsync(filePath);
                    Reading = false;
                    if (result.Successful)
                    {
                        DeviceInfo.FirmwareName = result.TargetName;
                        DeviceInfo.FirmwareVersion = new ShadowSenseVersion(result.TargetVersion);

                        // Check alignment
                        var mode = DeviceInfo.CurrentTouchFrame.DeviceMode;
                        // The file is accepted when the frame is in Recovery or Bootloader mode,
                        // when AllowMismatch is set, or when the frame's DeviceName equals the
                        // file's TargetName. Case is ignored in that comparison, so names
                        // differing only in letter case still pass.
                        if ((mode == DeviceMode.Recovery) ||
                            (mode == DeviceMode.Bootloader) ||
                            (DeviceInfo.UpgradeInfo.AllowMismatch) ||
                            string.Equals(DeviceInfo.CurrentTouchFrame.DeviceName, result.TargetName, StringComparison.OrdinalIgnoreCase))
                        {
                            FileStatus = FirmwareFileStatus.Success;
                            ErrorMessageText = "";
                            return true;
                        }
                        else
                        {
                            // The file opened successfully, but its target name does not match the
                            // frame and no exception applies.
                            ErrorMessageText = LocalLocalizationHelper.GetText("ErrorUpgradeFile_InvalidUpgradeFile");
                        }
                    }
                    else
                    {
                        // The upgrade service reported that the file was not opened successfully.
                        ErrorMessageText = LocalLocalizationHelper.GetText("ErrorUpgradeFile_BadUpgradeFile");
                    }
                }
                FileStatus = FirmwareFileStatus.Failure;
                return false;
            });
        }

        /// <summary>
        /// The disposed flag ensures the subscriptions are released only once. With disposing
        /// false, only the flag is set before the base call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposed = true;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Message published on the MessageBus that carries the type of the page that should receive
    /// focus. The firmware file page sends it with its own type after the browse dialog closes.
    /// </summary>
    public class FocusPageEvent
    {
        public FocusPageEvent(Type pageType)
        {
            PageType = pageType;
        }

        public Type PageType { get; private set; }
    }
}
