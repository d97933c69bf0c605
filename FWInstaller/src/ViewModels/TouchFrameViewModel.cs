/*
 * Wizard page that keeps the device service's frame list in DeviceInfo and tracks which frame is
 * selected. While the page is active, inserting, removing or refreshing a frame rebuilds the list
 * and restores the selection, and CanPressNext follows whether a frame is selected.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Fennedor.Helpers;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using ShadowSense.Services;
using Splat;

namespace FWInstaller.ViewModels
{
    /// <summary>
    /// Wizard page to choose the touch frame to upgrade. The list follows frames being plugged
    /// in and out while the page is shown; Next needs a chosen frame.
    /// </summary>
    public class TouchFrameViewModel : WizardPageViewModel
    {
        private bool disposed;
        private ObservableAsPropertyHelper<bool> canPressNext;
        /// <summary>
        /// Holds subscriptions for the whole life of the view model, unlike the per-activation ones
        /// that WhenActivated disposes.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        [Obsolete("Use only for designer support")]
        public TouchFrameViewModel() : this(null) { }

        public TouchFrameViewModel(WizardViewModel wvm) :
            base(wvm, PackIconKind.Panorama, "TabName_SelectTouchFrame")
        {
            // Next is enabled only while a frame is selected, and the value is delivered on the
            // main thread.
            canPressNext = this.WhenAnyValue(x => x.DeviceInfo.CurrentTouchFrame).Select(f => f != null)
                               .ObserveOn(RxApp.MainThreadScheduler)
                               .ToProperty(this, x => x.CanPressNext)
                               .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                var service = Locator.Current.GetService<IShadowSenseService>();
                Refresh(service);
                // The three events are mapped to the same value so they merge into one stream, and
                // each event triggers a full refresh; the subscription ends when the page is
                // deactivated.
                service.DeviceInsertedObservable.Select(_ => 0)
                    .Merge(service.DeviceRemovedObservable.Select(_ => 0))
                    .Merge(service.DeviceRefreshObservable.Select(_ => 0))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => Refresh(service))
                    .DisposeWith(d);
            });
        }

        public override bool CanPressExit => true;
        public override bool CanPressBack => true;
        public override bool CanPressNext => canPressNext.Value;

        private void Refresh(IShadowSenseService service)
        {
            // Run blocks until the list and selection are updated on the UI thread.
            UIThreadHelper.Run(() =>
            {
                // Keeps the selection across refreshes by matching DevicePath case-insensitively;
                // if that frame is gone, a lone frame is picked, otherwise nothing is. With frames
                // A and B and A selected, unplugging B keeps A, while unplugging A selects B as
                // the only frame left.
                var selected = DeviceInfo.CurrentTouchFrame?.DevicePath;
                DeviceInfo.TouchFrames = new ObservableCollection<ShadowSenseDeviceInfo>(service.AllDevices);
                DeviceInfo.CurrentTouchFrame = DeviceInfo.TouchFrames.FirstOrDefault(f => string.Equals(f.DevicePath, selected, StringComparison.OrdinalIgnoreCase))
                    ?? (DeviceInfo.TouchFrames.Count == 1 ? DeviceInfo.TouchFrames[0] : null);
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Its own disposables are released only on an explicit Dispose, and the base class
                // is called either way.
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
