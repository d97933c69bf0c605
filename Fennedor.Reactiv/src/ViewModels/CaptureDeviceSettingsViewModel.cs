/*
 * Backs a settings page that lists capture device combos from the shared PlayerSettings, keeps a
 * CanAddDeviceCombo flag, and offers commands to add, remove and configure combos. The constructor
 * prunes combos whose video name is blank, binds the collection, mirrors the service's default
 * speaker into TestSpeaker and builds the commands, tying each to one CompositeDisposable.
 * Assigning Combos moves the CollectionChanged and per-item PropertyChanged handlers from the old
 * collection to the new one. Every add, remove or HasSetting change then recomputes
 * CanAddDeviceCombo, which gates AddDeviceCombo. Device dialogs run on the UI thread through
 * UIThreadHelper, and a new combo enters the list only after its dialog reports saved settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;

using GongSolutions.Wpf.DragDrop;

using ReactiveUI;

using Splat;

using Fennedor.Helpers;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Combines the settings page base with a drop target for the combo list; the activation hook
    /// set up in the constructor runs AddDeviceCombo each time the view activates.
    /// </summary>
    public class CaptureDeviceSettingsViewModel : SettingsSelectionBase, IDropTarget, IActivatableViewModel
    {
        #region Variables

        private bool disposed;
        private IAudioVideoDeviceService service;
        private SpeakerDevice testSpeaker;
        private bool canAddDeviceCombo;
        private ObservableCollection<CaptureDeviceCombo> combos;
        /// <summary>
        /// Backing field for SelectedCaptureDevice, which is reset to null after every device
        /// dialog closes.
        /// </summary>
        private CaptureDeviceCombo _SelectedCaptureDevice;
        private bool forceNativeCameraModes;

        /// <summary>
        /// Owns the DefaultSpeaker subscription and all five commands; it is disposed once in
        /// Dispose(bool) and then set to null.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private bool showDeleteIcon = true;

        #endregion

        #region Constructors

        public CaptureDeviceSettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, "AVInputs", "Import", false)
        {
            // Settings are read from the Locator rather than from the constructor argument; the
            // base class receives playerSettings, and ForceNativeCameraModes later writes to that
            // base PlayerSettings.
            var settings = Locator.Current.GetService<PlayerSettings>();
            Service = Locator.Current.GetService<IAudioVideoDeviceService>();

            var tempCombos = settings?.CaptureDeviceCollection;

            //clean up invalid camera entries, can't just unbind the important fields or else the save will fail due to keyed objects
            for (int i = tempCombos.Count - 1; i >= 0; i--)
            {
                // Walking backwards stops a removal from shifting entries not yet visited; with
                // three combos the loop checks indices 2, 1 and 0, and dropping index 1 leaves
                // index 0 where it was.
                var combo = tempCombos[i];
                if (string.IsNullOrWhiteSpace(combo.Video.Name))
                {
                    tempCombos.Remove(combo);
                }
            }

            // Assigning through the property hooks up the collection and its items and sets
            // CanAddDeviceCombo from the pruned list.
            Combos = tempCombos;

            // A missing settings or camera-mode object yields false; the setter also writes the
            // value back to PlayerSettings.AVCaptureCameraModes.
            ForceNativeCameraModes = settings?.AVCaptureCameraModes?.ShowAllCamModes ?? false;

            // Each DefaultSpeaker value, including the current one emitted on subscription, is
            // moved to the UI thread before it updates TestSpeaker.
            Service.WhenAnyValue(x => x.DefaultSpeaker).ObserveOn(RxApp.MainThreadScheduler).Subscribe(s =>
            {
                TestSpeaker = s;
            }).DisposeWith(disposables);

            // AddDeviceCombo can execute only while every combo has a setting; the flag is
            // recomputed in the register, unregister and item-change handlers.
            var addCanExecute = this.WhenAnyValue(x => x.CanAddDeviceCombo).ObserveOn(RxApp.MainThreadScheduler);

            AddDeviceCombo = ReactiveCommand.CreateFromTask(async () =>
            {
                return await ProcessAddDeviceComboAsync();
            }, addCanExecute).DisposeWith(disposables);

            RemoveDeviceCombo = ReactiveCommand.CreateFromTask(async (CaptureDeviceCombo combo) =>
            {
                await ProcessRemoveDeviceComboAsync(combo);
            }).DisposeWith(disposables);

            // Sets the combo's ShowOverlays flag; CloseAllContextMenus clears it again for every
            // combo.
            OpenOptionsCommand = ReactiveCommand.Create<CaptureDeviceCombo>((CaptureDeviceCombo combo) =>
            {
                combo.ShowOverlays = true;
            }).DisposeWith(disposables);

            OpenCaptureDeviceSettings = ReactiveCommand.CreateFromTask(async (CaptureDeviceCombo combo) =>
            {
                await ProcessOpenDeviceSettingsAsync(combo, false);
            }).DisposeWith(disposables);

            // Builds a candidate combo from the first listed video device and opens the dialog in
            // new-camera mode. It appends the combo only when the dialog's SaveCameraSettings
            // comes back true.
            AddNewDevice = ReactiveCommand.CreateFromTask((Unit x) =>
            {
                return UIThreadHelper.RunAsync(async () =>
                {
                    var service = Locator.Current.GetService<IAudioVideoDeviceService>();
                    CaptureDeviceCombo newDevice = null;

                    // With no video devices, newDevice stays null and is passed to the dialog as
                    // null.
                    if (service.VideoCollection.Count > 0)
                    {
                        newDevice = CaptureDeviceCombo.Create();
                        var video = service.VideoCollection[0];
                        newDevice.Video = new VideoDevice(service, video.Id, video.Moniker, video.Name);
                    }

                    var cancel = await ProcessOpenDeviceSettingsAsync(newDevice, true);
                    // we should only add or remove from the observable list if the settings don't get cancelled
                    if (cancel)
                    {
                        await AddDeviceComboAsync(newDevice);
                    }

                    return Unit.Default;
                });
            }).DisposeWith(disposables);

            // On every activation AddDeviceCombo runs once; the empty handlers subscribe so that
            // it executes, and they discard both its result and any error. The Disposable.Create
            // block registers an empty cleanup with the activation's disposables.
            this.WhenActivated((disposables) =>
            {
                AddDeviceCombo.Execute().Subscribe(_ => { }, _ => { });

                Disposable.Create(() =>
                {

                }).DisposeWith(disposables);
            });
        }

        #endregion

        #region Properties

        public CaptureDeviceCombo SelectedCaptureDevice
        {
            get
            {
                return _SelectedCaptureDevice;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedCaptureDevice, value);
            }
        }

        public ReactiveCommand<Unit, Unit> AddDeviceCombo { get; private set; }

        public ReactiveCommand<CaptureDeviceCombo, Unit> RemoveDeviceCombo { get; private set; }

        public ReactiveCommand<CaptureDeviceCombo, Unit> OpenOptionsCommand { get; }

        public ReactiveCommand<CaptureDeviceCombo, Unit> OpenCaptureDeviceSettings { get; }

        public ReactiveCommand<Unit, Unit> AddNewDevice { get; }

        public bool ShowDeleteIcon
        {
            get => showDeleteIcon;
            set => this.RaiseAndSetIfChanged(ref showDeleteIcon, value);
        }

        public IAudioVideoDeviceService Service
        {
            get
            {
                return service;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref service, value);
            }
        }

        private bool CanAddDeviceCombo
        {
            get
            {
                return canAddDeviceCombo;
            }
            set
            {

                this.RaiseAndSetIfChanged(ref canAddDeviceCombo, value);
            }
        }

        public ObservableCollection<CaptureDeviceCombo> Combos
        {
            get
            {
                return combos;
            }
            set
            {
                // Returning early on the same instance skips re-raising the change and leaves
                // handler registration untouched.
                if (EqualityComparer<ObservableCollection<CaptureDeviceCombo>>.Default.Equals(combos, value))
                {
                    return;
                }

                // Handlers come off the old collection before the swap and go onto the new one
                // after it, so new items are evaluated against the updated Combos; a null value,
                // as in Dispose, only detaches.
                UnregisterCollectionChanged(combos);
                this.RaiseAndSetIfChanged(ref combos, value);
                RegisterCollectionChanged(combos);
            }
        }

        public SpeakerDevice TestSpeaker
        {
            get => testSpeaker;
            private set => this.RaiseAndSetIfChanged(ref testSpeaker, value);
        }

        public bool ForceNativeCameraModes
        {
            get
            {
                return forceNativeCameraModes;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref forceNativeCameraModes, value);
                // The value is written through to the base PlayerSettings when its camera-mode
                // object exists, so toggling here changes the stored settings directly.
                if (this.PlayerSettings?.AVCaptureCameraModes != null)
                {
                    this.PlayerSettings.AVCaptureCameraModes.ShowAllCamModes = value;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the dialog's SaveCameraSettings after it closes, which AddNewDevice uses to
        /// decide whether to keep the new combo.
        /// </summary>
        private Task<bool> ProcessOpenDeviceSettingsAsync(CaptureDeviceCombo deviceCombo, bool isNewCamera)
        {
            return Fennedor.Helpers.UIThreadHelper.RunAsync(async () =>
            {
                // Overlays opened by OpenOptionsCommand are hidden before the dialog shows.
                CloseAllContextMenus();
                // The dialog view model is resolved from the Locator on each call and configured
                // before ShowDialog.
                var confCamSettings = Locator.Current.GetService<CaptureCamSettingsViewModel>();
                confCamSettings.IsNewCamera = isNewCamera;
                confCamSettings.SetSelectedAudioVideoIndex(deviceCombo);
                await confCamSettings.ShowDialog(this, deviceCombo);
                this.SelectedCaptureDevice = null;

                return confCamSettings.SaveCameraSettings;
            });
        }

        public void CloseAllContextMenus()
        {
            foreach (CaptureDeviceCombo combo in Combos)
            {
                combo.ShowOverlays = false;
            }
        }

        private void RegisterCollectionChanged(ObservableCollection<CaptureDeviceCombo> collection)
        {
            if (collection != null)
            {
                RegisterItemsForPropertyChanged(collection);
                collection.CollectionChanged += combos_CollectionChanged;
                // True when no non-null combo lacks a setting: an empty list gives true, while a
                // list [A with HasSetting, B without] finds B and gives false.
                CanAddDeviceCombo = collection.FirstOrDefault((item) => (item != null && !item.HasSetting)) == null;
            }
        }

        private void UnregisterCollectionChanged(ObservableCollection<CaptureDeviceCombo> collection)
        {
            if (collection != null)
            {
                collection.CollectionChanged -= combos_CollectionChanged;
                UnregisterItemsForPropertyChanged(collection);
                // With no collection attached, adding stays disabled until
                // RegisterCollectionChanged recomputes the flag.
                CanAddDeviceCombo = false;
            }
        }

        /// <summary>
        /// Only Add, Remove and Replace change handler subscriptions; Move and Reset leave them as
        /// they are.
        /// </summary>
        protected void combos_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    RegisterItemsForPropertyChanged(e.NewItems);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    UnregisterItemsForPropertyChanged(e.OldItems);
                    break;

                case NotifyCollectionChangedAction.Replace:
                    UnregisterItemsForPropertyChanged(e.OldItems);
                    RegisterItemsForPropertyChanged(e.NewItems);
                    break;
            }
        }

        private void RegisterItemsForPropertyChanged(IList items)
        {
            foreach (INotifyPropertyChanged item in items)
            {
                if (item != null)
                {
                    item.PropertyChanged += item_PropertyChanged;
                }
            }

            // Recomputed from the whole Combos list rather than only the items passed in, so it
            // reflects the state after the change.
            CanAddDeviceCombo = Combos.FirstOrDefault((item) => (item != null && !item.HasSetting)) == null;
        }

        private void UnregisterItemsForPropertyChanged(IList items)
        {
            foreach (INotifyPropertyChanged item in items)
            {
                if (item != null)
                {
                    item.PropertyChanged -= item_PropertyChanged;
                }
            }

            CanAddDeviceCombo = Combos.FirstOrDefault((item) => (item != null && !item.HasSetting)) == null;
        }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to other properties of a combo leave CanAddDeviceCombo alone.
            if (e.PropertyName.Equals("HasSetting"))
            {
                CanAddDeviceCombo = Combos.FirstOrDefault((item) => (item != null && !item.HasSetting)) == null;
            }
        }

        private Task<Unit> ProcessAddDeviceComboAsync()
        {
            return Fennedor.Helpers.UIThreadHelper.RunAsync(() =>
            {
                return Unit.Default;
            });
        }

        public Task AddDeviceComboAsync(CaptureDeviceCombo newDevice)
        {
            return Fennedor.Helpers.UIThreadHelper.RunAsync(() =>
            {
                Combos.Add(newDevice);
            });
        }

        private Task<Unit> ProcessRemoveDeviceComboAsync(CaptureDeviceCombo deviceCombo)
        {
            // The null check throws before any UI-thread work is queued.
            if (deviceCombo == null)
            {
                throw new ArgumentNullException(nameof(deviceCombo));
            }

            return Fennedor.Helpers.UIThreadHelper.RunAsync(() =>
            {
                bool removed = Combos.Remove(deviceCombo);

                // Removing the last combo starts ProcessAddDeviceComboAsync without awaiting its
                // task.
                if (Combos.Count == 0)
                {
                    _ = ProcessAddDeviceComboAsync();
                }

                return Unit.Default;
            });
        }

        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            // Every drag over the target shows the move effect, whatever data it carries.
            dropInfo.Effects = DragDropEffects.Move;
        }

        void IDropTarget.Drop(IDropInfo dropInfo)
        {
        }
        #endregion

        #region IDisposable implementation

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeat calls skip this cleanup, while base.Dispose still runs each
            // time.
            if (!disposed)
            {
                if (disposing)
                {
                    // Setting Combos to null first detaches the collection and item handlers
                    // through the property setter, before the commands and subscription are
                    // disposed.
                    Combos = null;
                    disposables.Dispose();
                    disposables = null;
                    Service = null;
                    AddDeviceCombo = null;
                    RemoveDeviceCombo = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
