/*
 * Keeps the list of conference camera combos for a settings page and offers commands to add,
 * remove and configure them. The list comes from the shared PlayerSettings, so filtering, adding
 * and removing change the stored settings. Collection and item handlers keep CanAddDeviceCombo
 * true only while every combo has HasSetting set, and that flag gates AddDeviceCombo. New cameras
 * go through ProcessOpenConfCamSettingsAsync, which shows the camera settings dialog. Callers then
 * append the combo with AddDeviceComboAsync only when the dialog reports a save. Dispose clears
 * Combos first, which detaches every handler.
 */
using DynamicData;
using GongSolutions.Wpf.DragDrop;
using ReactiveUI;
using Splat;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;
using Fennedor.Services;
using LocalResources = Fennedor.Reactiv.Resources.Translations;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Acts as a drag-and-drop target through IDropTarget and uses ReactiveUI activation to track
    /// InSettings.
    /// </summary>
    public class ConferenceDeviceSettingsViewModel : SettingsSelectionBase, IDropTarget, IActivatableViewModel
    {
        /// <summary>
        /// Holds the DefaultSpeaker subscription and all five commands; Dispose disposes it.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();
        bool disposed;
        IAudioVideoDeviceService service;
        SpeakerDevice testSpeaker;
        /// <summary>
        /// Backing value that gates AddDeviceCombo; RegisterItemsForPropertyChanged and
        /// item_PropertyChanged recompute it.
        /// </summary>
        bool canAddDeviceCombo;
        ObservableCollection<ConferenceDeviceCombo> combos;
        bool showDeleteIcon = true;
        bool inSettings;
        ConferenceDeviceCombo _SelectedConferenceCam;

        public ConferenceDeviceSettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, nameof(LocalResources.CameraInputs), "Video")
        {
            // The combos are read from the PlayerSettings resolved through Locator; the
            // playerSettings argument is used only by the base constructor.
            PlayerSettings playerSet = Locator.Current.GetService<PlayerSettings>();
            this.Service = Locator.Current.GetService<IAudioVideoDeviceService>();
            var collection = playerSet?.ConferenceDeviceCollection;
            // Walks backwards so a removal does not shift indexes still to be visited; with 3
            // items, removing index 2 leaves indexes 0 and 1 in place. This pass drops combos
            // whose video name is blank.
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                var item = collection[i];
                if (string.IsNullOrWhiteSpace(item.Video.Name))
                {
                    collection.Remove(item);
                }
            }
            // Assigning Combos attaches the collection and item handlers and computes
            // CanAddDeviceCombo, so the second pass's removals are already tracked.
            this.Combos = collection;
            // Second pass drops combos whose video has no Id.
            for (int i = Combos.Count - 1; i >= 0; i--)
            {
                var item = Combos[i];
                if (item.Video.Id == null)
                {
                    Combos.Remove(item);
                }
            }
            // TestSpeaker follows the service's DefaultSpeaker, and each update is moved to the
            // main thread.
            Service.WhenAnyValue(x => x.DefaultSpeaker).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(s => TestSpeaker = s)
                .DisposeWith(disposables);
            var canAddDeviceObservable = this.WhenAnyValue(x => x.CanAddDeviceCombo).ObserveOn(RxApp.MainThreadScheduler);
            // The command can only execute while CanAddDeviceCombo is true.
            AddDeviceCombo = ReactiveCommand.CreateFromTask(async () => await ProcessAddDeviceComboAsync(), canAddDeviceObservable).DisposeWith(disposables);
            RemoveDeviceCombo = ReactiveCommand.CreateFromTask(async (ConferenceDeviceCombo combo) => { await ProcessRemoveDeviceComboAsync(combo); }).DisposeWith(disposables);
            // Opens the options overlay of one combo; CloseAllContextMenus resets the overlay on
            // all of them.
            OpenOptionsCommand = ReactiveCommand.Create<ConferenceDeviceCombo>(combo => combo.ShowOverlays = true).DisposeWith(disposables);
            OpenConfCamSettings = ReactiveCommand.CreateFromTask(async (ConferenceDeviceCombo combo) => { await ProcessOpenConfCamSettingsAsync(combo, false); }).DisposeWith(disposables);
            // Pre-fills a new combo with the first camera in VideoCollection. With no cameras,
            // null is passed on, and ProcessOpenConfCamSettingsAsync then shows the disconnected
            // warning.
            AddNewCamera = ReactiveCommand.CreateFromTask((Unit x) => UIThreadHelper.RunAsync(async () =>
            {
                IAudioVideoDeviceService service = Locator.Current.GetService<IAudioVideoDeviceService>();

                ConferenceDeviceCombo newDevice = null;
                if (service.VideoCollection.Count > 0)
                {
                    newDevice = ConferenceDeviceCombo.Create();
                    var camera = service.VideoCollection[0];
                    newDevice.Video = new VideoDevice(service, camera.Id, camera.Moniker, camera.Name);
                }

                var added = await ProcessOpenConfCamSettingsAsync(newDevice, true);

                // The combo is appended only when the dialog reported SaveCameraSettings.
                if (added)
                {
                    await AddDeviceComboAsync(newDevice);
                }
                return Unit.Default;
            })).DisposeWith(disposables);

            // InSettings is true while the view is active, and the disposable resets it to false
            // when the view deactivates.
            this.WhenActivated(d =>
            {
                InSettings = true;
                Disposable.Create(() => {
                    InSettings = false;
                }).DisposeWith(d);
            });
        }

        public ConferenceDeviceCombo SelectedConferenceCam
        {
            get { return _SelectedConferenceCam; }
            set { this.RaiseAndSetIfChanged(ref _SelectedConferenceCam, value); }
        }

        public ReactiveCommand<Unit, Unit> AddDeviceCombo { get; private set; }
        public ReactiveCommand<ConferenceDeviceCombo, Unit> RemoveDeviceCombo { get; private set; }
        public ReactiveCommand<ConferenceDeviceCombo, Unit> OpenOptionsCommand { get; }
        public ReactiveCommand<ConferenceDeviceCombo, Unit> OpenConfCamSettings { get; }
        public ReactiveCommand<Unit, Unit> AddNewCamera { get; }
                     
        public bool ShowDeleteIcon
        {
            get { return showDeleteIcon; }
            set { this.RaiseAndSetIfChanged(ref showDeleteIcon, value); }
        }

        public IAudioVideoDeviceService Service
        {
            get { return service; }
            set { this.RaiseAndSetIfChanged(ref service, value); }
        }

        bool CanAddDeviceCombo
        {
            get { return canAddDeviceCombo; }
            set { this.RaiseAndSetIfChanged(ref canAddDeviceCombo, value); }
        }

        public ObservableCollection<ConferenceDeviceCombo> Combos
        {
            get { return combos; }
            set
            {
                // Returning early for the same instance keeps its handlers attached exactly once.
                if (EqualityComparer<ObservableCollection<ConferenceDeviceCombo>>.Default.Equals(combos, value))
                {
                    return;
                }
                // The old collection is detached before the swap and the new one attached after
                // it. RegisterItemsForPropertyChanged recomputes CanAddDeviceCombo from Combos, so
                // the new value must already be in place.
                UnregisterCollectionChanged(combos);
                this.RaiseAndSetIfChanged(ref combos, value);
                RegisterCollectionChanged(combos);
            }
        }

        public SpeakerDevice TestSpeaker
        {
            get { return testSpeaker; }
            private set { this.RaiseAndSetIfChanged(ref testSpeaker, value); }
        }

        public bool InSettings
        {
            get { return inSettings; }
            set { this.RaiseAndSetIfChanged(ref inSettings, value); }
        }

        /// <summary>
        /// Builds a combo from the given device, or from the first camera when device is null. It
        /// then runs the dialog and the append on the ConferenceDeviceSettingsViewModel resolved
        /// from Locator. Returns true only when the settings were saved and the combo appended.
        /// With no cameras the combo stays null.
        /// </summary>
        public async Task<bool> OpenCamSettingsDirectlyAndAddDevice(Boolean isNewCamera, VideoDevice device = null)
        {
            IAudioVideoDeviceService service = Locator.Current.GetService<IAudioVideoDeviceService>();

            ConferenceDeviceCombo newDevice = null;
            if (service.VideoCollection.Count > 0)
            {
                newDevice = ConferenceDeviceCombo.Create();
                if(device != null)
                {
                    newDevice.Video = new VideoDevice(service, device.Id, device.Moniker, device.Name);
                } else
                {
                    var camera = service.VideoCollection[0];
                    newDevice.Video = new VideoDevice(service, camera.Id, camera.Moniker, camera.Name);
                }
               
            }

            var cdsvm = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>();

            if (await cdsvm.ProcessOpenConfCamSettingsAsync(newDevice, isNewCamera))
            {
                await cdsvm.AddDeviceComboAsync(newDevice);
                return true;

            }
            return false;

        }

        /// <summary>
        /// Runs on the UI thread and closes every options overlay first. For a new camera, branding
        /// is seeded from LastCameraOverlays, and a null value becomes an empty string.
        /// </summary>
        public Task<bool> ProcessOpenConfCamSettingsAsync(ConferenceDeviceCombo deviceCombo, Boolean isNewCamera)
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                CloseAllContextMenus();

                PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();

                if (isNewCamera)
                {
                    if (deviceCombo == null)
                    {
                        await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("DeviceDisconnected"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning);
                    }
                    else
                    {
                        deviceCombo.ConfCamBranding.BrandingImagePath = settings.LastCameraOverlays.BrandingImagePath ?? string.Empty;
                        deviceCombo.ConfCamBranding.BrandingImageTitle1 = settings.LastCameraOverlays.BrandingImageTitle1 ?? string.Empty;
                        deviceCombo.ConfCamBranding.BrandingImageTitle2 = settings.LastCameraOverlays.BrandingImageTitle2 ?? string.Empty;
                    }
                }

                var confCamSettings = Locator.Current.GetService<ConferenceCamSettingsViewModel>();
                // New cameras get a dialog that cannot simply be closed; existing ones can be
                // closed.
                confCamSettings.SetWindowCloseable(!isNewCamera);
                var result = await confCamSettings.ShowDialog(this, deviceCombo);

                // After a true result, non-blank branding values are written back so the next new
                // camera starts with them. A blank value never overwrites a remembered one.
                if (result && deviceCombo.ConfCamBranding != null)
                {
                    if (!string.IsNullOrWhiteSpace(deviceCombo.ConfCamBranding.BrandingImagePath))
                    {
                        settings.LastCameraOverlays.BrandingImagePath = deviceCombo.ConfCamBranding.BrandingImagePath;
                    }

                    if (!string.IsNullOrWhiteSpace(deviceCombo.ConfCamBranding.BrandingImageTitle1))
                    {
                        settings.LastCameraOverlays.BrandingImageTitle1 = deviceCombo.ConfCamBranding.BrandingImageTitle1;
                    }

                    if (!string.IsNullOrWhiteSpace(deviceCombo.ConfCamBranding.BrandingImageTitle2))
                    {
                        settings.LastCameraOverlays.BrandingImageTitle2 = deviceCombo.ConfCamBranding.BrandingImageTitle2;
                    }
                }

                SelectedConferenceCam = null;

                // Returns the dialog's SaveCameraSettings flag, not the ShowDialog result.
                return confCamSettings.SaveCameraSettings;
            });
        }

        /// <summary>
        /// Hides the options overlay on every combo before a dialog opens.
        /// </summary>
        public void CloseAllContextMenus()
        {
            foreach (var item in Combos)
            {
                item.ShowOverlays = false;
            }
        }


        /// <summary>
        /// Subscribes the collection and each of its current items, then sets the flag.
        /// </summary>
        void RegisterCollectionChanged(ObservableCollection<ConferenceDeviceCombo> collection)
        {
            if (collection != null)
            {
                RegisterItemsForPropertyChanged(collection);

                collection.CollectionChanged += combos_CollectionChanged;
                // True when no non-null item has HasSetting false, so an empty collection gives
                // true. Items with HasSetting true and false give false; all true gives true.
                CanAddDeviceCombo = collection.FirstOrDefault(item => item != null && !item.HasSetting) == null;
            }
        }

        void UnregisterCollectionChanged(ObservableCollection<ConferenceDeviceCombo> collection)
        {
            if (collection != null)
            {

                collection.CollectionChanged -= combos_CollectionChanged;
                UnregisterItemsForPropertyChanged(collection);
                // After detaching, the flag stays false until a new collection is registered.
                CanAddDeviceCombo = false;
            }

        }

        /// <summary>
        /// Keeps item PropertyChanged subscriptions in step with Add, Remove and Replace changes;
        /// each path also recomputes CanAddDeviceCombo.
        /// </summary>
        protected void combos_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                RegisterItemsForPropertyChanged(e.NewItems);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                UnregisterItemsForPropertyChanged(e.OldItems);
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                UnregisterItemsForPropertyChanged(e.OldItems);
                RegisterItemsForPropertyChanged(e.NewItems);
            }
        }

        void RegisterItemsForPropertyChanged(IList items)
        {
            // The foreach casts each entry to INotifyPropertyChanged.
            foreach (INotifyPropertyChanged item in items)
            {
                if (item != null)
                {
                    item.PropertyChanged += item_PropertyChanged;
                }
            }
            // Recomputed after the loop from the whole current collection, not just the items
            // passed in.
            CanAddDeviceCombo = Combos.FirstOrDefault(item => item != null && !item.HasSetting) == null;
        }

        void UnregisterItemsForPropertyChanged(IList items)
        {
            foreach (INotifyPropertyChanged item in items)
            {
                if (item != null)
                {
                    item.PropertyChanged -= item_PropertyChanged;
                }
            }
            CanAddDeviceCombo = Combos.FirstOrDefault(item => item != null && !item.HasSetting) == null;
        }

        void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only HasSetting changes affect CanAddDeviceCombo, so every other property is
            // ignored.
            if (e.PropertyName.Equals("HasSetting"))
            {
                CanAddDeviceCombo = Combos.FirstOrDefault(item => item != null && !item.HasSetting) == null;
            }
        }

        Task<Unit> ProcessAddDeviceComboAsync()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                return Unit.Default;
            });
        }

        /// <summary>
        /// Marshals the append to the UI thread; the CollectionChanged handler then subscribes the
        /// new item.
        /// </summary>
        public Task AddDeviceComboAsync(ConferenceDeviceCombo newDevice)
        {
            return UIThreadHelper.RunAsync(() => Combos.Add(newDevice));
        }

        Task<Unit> ProcessRemoveDeviceComboAsync(ConferenceDeviceCombo deviceCombo)
        {
            // The null check runs before anything is queued on the UI thread.
            if (deviceCombo == null)
            {
                throw new ArgumentNullException(nameof(deviceCombo));
            }

            return UIThreadHelper.RunAsync(() =>
            {
                // Removal raises CollectionChanged, which unsubscribes the item and recomputes the
                // flag.
                Combos.Remove(deviceCombo);

                if (Combos.Count == 0)
                {
                    ProcessAddDeviceComboAsync();
                }

                return Unit.Default;
            });
        }

        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            // Every drag over this target is shown as a move.
            dropInfo.Effects = DragDropEffects.Move;
        }

        void IDropTarget.Drop(IDropInfo dropInfo)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The disposed flag makes the managed cleanup run once; base.Dispose still runs on
            // every call.
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose managed state (managed objects).
                    Combos = null;
                    // Combos was cleared just before this, which detached all collection and item
                    // handlers. Disposing here ends the DefaultSpeaker subscription and the
                    // commands.
                    disposables.Dispose();
                    disposables = null;
                    Service = null;
                    AddDeviceCombo = null;
                    RemoveDeviceCombo = null;
                }

                disposed = true;
            }

            // Call base implementation.
            base.Dispose(disposing);
        }
    }
}
