/*
 * Wizard page that lets the user pick a capture device from a local copy of the current library's
 * device list. It also offers commands to add a camera-based device, open settings for an existing
 * one, or run the library device tab's help command. The constructor wires everything: three
 * commands, a subscription that rebuilds DeviceCollection when the library's device count changes,
 * and a subscription that marks the section complete once SelectedDevice is set. The navigation
 * view model passed in reads SectionComplete to enable Next and reads SelectedDevice when
 * finishing. Services are looked up through Splat's Locator when a command runs, not injected.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Dialogs.WizardBase;

namespace Fennedor.Reactiv.ViewModels.Dialogs.PITCHEnterWorkspaceWizard
{
    public class DeviceSelectViewModel : WizardViewModelBase
    {
        #region Constructors

        /// <summary>
        /// Wires no commands or subscriptions, so the command properties stay null on instances
        /// built this way.
        /// </summary>
        [Obsolete("Designer Only")]
        public DeviceSelectViewModel()
        {
        }

        public DeviceSelectViewModel(WizardNavigationBase wizardNavigationBase)
        {
            WizardNavigationBase = wizardNavigationBase;

            // The first video device reported by the audio/video service becomes the new combo's
            // video; with none, newDevice stays null and is passed on as is. The combo is
            // registered with the capture device settings view model only when the settings dialog
            // returns true, and NewlyAdded is set after that registration completes.
            AddDevice = ReactiveCommand.CreateFromTask(async () =>
            {
                var avService = Locator.Current.GetService<IAudioVideoDeviceService>();
                CaptureDeviceCombo newDevice = null;

                if (avService.VideoCollection.Count > 0)
                {
                    var videoCam = avService.VideoCollection[0];
                    newDevice = CaptureDeviceCombo.Create();
                    newDevice.Video = new VideoDevice(avService, videoCam.Id, videoCam.Moniker, videoCam.Name);
                }

                var result = await CaptureDeviceCombo.ProcessOpenConfCamSettingsAsync(this, newDevice, true);

                if (result)
                {
                    var captureDeviceSettingsvm = Locator.Current.GetService<CaptureDeviceSettingsViewModel>();
                    await captureDeviceSettingsvm.AddDeviceComboAsync(newDevice);
                    newDevice.NewlyAdded = true;
                }
            }).DisposeWith(disposables);

            OpenAVDeviceSettings = ReactiveCommand.CreateFromTask<BaseThumbnailViewModel, System.Reactive.Unit>(async (deviceThumb) =>
            {
                var captureDeviceSettingsvm = Locator.Current.GetService<CaptureDeviceSettingsViewModel>();
                // Matches by substring: the first combo whose Id contains the thumbnail's
                // ConnectionId text is used. With no match the command does nothing and still
                // returns Unit.
                var existingDevice = captureDeviceSettingsvm.Combos.FirstOrDefault(x => x.Id.Contains(deviceThumb.ConnectionId.ToString()));

                if (existingDevice != null)
                {
                    await CaptureDeviceCombo.ProcessOpenConfCamSettingsAsync(this, existingDevice, false);
                }

                return System.Reactive.Unit.Default;
            }).DisposeWith(disposables);

            AddScreenMirrorDevice = ReactiveCommand.Create(() =>
            {
                // The null-conditional makes this a no-op when no LibraryDeviceTabViewModel is
                // registered with the locator.
                var tab = Locator.Current.GetService<LibraryDeviceTabViewModel>();
                tab?.ProcessHelpCommand();
            }).DisposeWith(disposables);

            // CurrentLibraryVM is read once here; the observable then follows
            // DeviceTab.DeviceCollection.Count through that view model, emitting the current count
            // first and again on each change.
            AppInfo.Instance.CurrentLibraryVM
                .WhenAnyValue(x => x.DeviceTab.DeviceCollection.Count)
                .Subscribe(x =>
                {
                    // Only a positive count rebuilds the list; when the count drops to zero the
                    // local copy keeps its previous entries. Rebuilding clears and re-adds every
                    // item, so DeviceCollection is a snapshot, and a source change that keeps the
                    // count the same is not picked up.
                    if (x > 0)
                    {
                        DeviceCollection.Clear();
                        var source = AppInfo.Instance.CurrentLibraryVM?.DeviceTab?.DeviceCollection;

                        if (source != null)
                        {
                            if (source.Count == 0)
                            {
                                SectionComplete = false;
                                NoDevices = true;
                            }

                            foreach (var device in source)
                            {
                                DeviceCollection.Add(device);
                            }
                        }
                        else
                        {
                            LogHost.Default.Error("DeviceSelect - DeviceSource was null", "...WhenAnyValue(x => x.DeviceTab.DeviceCollection.Count)");
                        }
                    }
                })
                .DisposeWith(disposables);

            // Only a non-null selection changes SectionComplete; clearing the selection leaves it
            // unchanged.
            this.WhenAnyValue(x => x.SelectedDevice)
                .Subscribe(x =>
                {
                    if (x != null)
                    {
                        SectionComplete = true;
                    }
                })
                .DisposeWith(disposables);
        }

        #endregion Constructors

        #region Properties

        private bool _NoDevices;

        public bool NoDevices
        {
            get => _NoDevices;
            set => this.RaiseAndSetIfChanged(ref _NoDevices, value);
        }

        private BaseThumbnailViewModel _SelectedDevice;

        public BaseThumbnailViewModel SelectedDevice
        {
            get => _SelectedDevice;
            set => this.RaiseAndSetIfChanged(ref _SelectedDevice, value);
        }

        /// <summary>
        /// Holds the same thumbnail instances as the library's device collection, copied in by the
        /// count subscription; the items are shared, the list itself is not.
        /// </summary>
        private ObservableCollection<BaseThumbnailViewModel> _DeviceCollection = new ObservableCollection<BaseThumbnailViewModel>();

        public ObservableCollection<BaseThumbnailViewModel> DeviceCollection
        {
            get => _DeviceCollection;
            set => this.RaiseAndSetIfChanged(ref _DeviceCollection, value);
        }

        private WizardNavigationBase _WizardNavigationBase;

        public WizardNavigationBase WizardNavigationBase
        {
            get => _WizardNavigationBase;
            set => this.RaiseAndSetIfChanged(ref _WizardNavigationBase, value);
        }

        #endregion Properties

        #region Commands

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddDevice { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddScreenMirrorDevice { get; }

        public ReactiveCommand<BaseThumbnailViewModel, System.Reactive.Unit> OpenAVDeviceSettings { get; }

        #endregion Commands
    }
}
