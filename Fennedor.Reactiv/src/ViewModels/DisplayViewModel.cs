/*
 * Describes one display as a bindable object: identity strings, geometry, DPI and the slot it
 * fills among a DisplaySettingsViewModel's displays. Three constructors build three kinds of
 * instance: a sample for the designer, a localized None placeholder, and a live entry whose
 * Allocation tracks six display slots. Property setters are internal, so only this assembly fills
 * in the hardware data, and each one raises change notification only when the value differs.
 * Dispose(true) releases the slot-tracking subscription, while the finalizer only marks the object
 * disposed.
 */
using ReactiveUI;
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows;
using Splat;
using Fennedor.Reactiv.Services;
using Fennedor.Services;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.ViewModels
{
    public class DisplayViewModel : ReactiveUI.ReactiveObject, IScreenMatcher, IDisposable
    {
        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Utility use only
        /// </summary>
        [Obsolete("For designer use only")]
        public DisplayViewModel()
        {
            // These are fixed sample values so a designer surface has something to show. No real
            // display is queried.
            Id = 1;
            ManufacturerCode = "LGD";
            ManufacturerName = "LG Electronics";
            ModelNumber = "LG Ultra HD";
            SerialNumber = "1234567";
            Primary = true;
        }

        /// <summary>
        /// utility use only
        /// </summary>
        /// <param name="empty"></param>
        public DisplayViewModel(bool empty= true)
        {
            // The empty argument is never read, so any call of this constructor makes the None
            // entry. A call with no arguments binds to the parameterless designer constructor
            // instead, because C# prefers the overload that needs no default values. The
            // placeholder therefore needs an explicit argument, such as new
            // DisplayViewModel(true).
            IsNone = true;
            DisplayName = LocalizationProviderHelper.GetLocalizedValue<string>("NONE");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dsvm"></param>
        public DisplayViewModel(DisplaySettingsViewModel dsvm)
        {
            // Watches which display each of the six slots holds and maps that to this instance's
            // Allocation by reference comparison. Slots are tested in the fixed order Primary,
            // CastLeft, CastTopLeft, CastTop, CastTopRight, CastRight, and the first match wins.
            // For example, if this display sits in both Primary and CastRight, Allocation becomes
            // Primary, and it becomes None when no slot holds it. WhenAnyValue also fires with the
            // current values on subscribe. The result is assigned on RxApp's main thread
            // scheduler, and the subscription lives in disposables until Dispose(true).
            dsvm.WhenAnyValue(x => x.Primary.Display, x => x.CastLeft.Display, x => x.CastTopLeft.Display, x => x.CastTop.Display, x => x.CastTopRight.Display, x => x.CastRight.Display,
            (primary, left, topLeft, top, topRight, right) =>
            {
                if (primary == this)
                    return DisplayAllocation.Primary;
                if (left == this)
                    return DisplayAllocation.CastLeft;
                if (topLeft == this)
                    return DisplayAllocation.CastTopLeft;
                if (top == this)
                    return DisplayAllocation.CastTop;
                if (topRight == this)
                    return DisplayAllocation.CastTopRight;
                if (right == this)
                    return DisplayAllocation.CastRight;
                return DisplayAllocation.None;
            })
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(allocation => Allocation = allocation)
            .DisposeWith(disposables);

        }

        private bool isNone;
        public bool IsNone
        {
            get => this.isNone;
            set => this.RaiseAndSetIfChanged(ref this.isNone, value);
        }

        private int id;
        public int Id
        {
            get => id;
            internal set => this.RaiseAndSetIfChanged(ref this.id, value);
        }

        private string manufacturerCode = string.Empty;
        public string ManufacturerCode
        {
            get => manufacturerCode;
            internal set => this.RaiseAndSetIfChanged(ref this.manufacturerCode, value);
        }

        private string manufacturerName = string.Empty;
        public string ManufacturerName
        {
            get => manufacturerName;
            internal set => this.RaiseAndSetIfChanged(ref this.manufacturerName, value);
        }


        private string modelNumber = string.Empty;
        public string ModelNumber
        {
            get => modelNumber;
            internal set => this.RaiseAndSetIfChanged(ref this.modelNumber, value);
        }

        private string serialNumber = string.Empty;
        public string SerialNumber
        {
            get => serialNumber;
            internal set => this.RaiseAndSetIfChanged(ref this.serialNumber, value);
        }

        private bool primary;
        public bool Primary
        {
            get => primary;
            internal set => this.RaiseAndSetIfChanged(ref this.primary, value);
        }

        /// <summary>
        /// Physical, WorkingArea and Bounds start as Empty rather than zero-sized, so code can tell
        /// unset geometry apart with IsEmpty.
        /// </summary>
        private Size physical = Size.Empty;
        public Size Physical
        {
            get => physical;
            internal set => this.RaiseAndSetIfChanged(ref this.physical, value);
        }

        private Rect workingArea = Rect.Empty;
        public Rect WorkingArea
        {
            get => workingArea;
            internal set => this.RaiseAndSetIfChanged(ref this.workingArea, value);
        }

        private Rect bounds = Rect.Empty;
        public Rect Bounds
        {
            get => bounds;
            internal set => this.RaiseAndSetIfChanged(ref this.bounds, value);
        }

        private Point scalingFactor;
        public Point ScalingFactor
        {
            get => scalingFactor;
            internal set => this.RaiseAndSetIfChanged(ref this.scalingFactor, value);
        }

        private Point dpi;
        public Point Dpi
        {
            get => dpi;
            internal set => this.RaiseAndSetIfChanged(ref this.dpi, value);
        }

        /// <summary>
        /// Set by the slot subscription built in the DisplaySettingsViewModel constructor.
        /// Instances from the other constructors keep the enum's default unless other code in the
        /// assembly sets it.
        /// </summary>
        private DisplayAllocation allocation;
        public DisplayAllocation Allocation
        {
            get => allocation;
            internal set => this.RaiseAndSetIfChanged(ref this.allocation, value);
        }

        private string displayName = string.Empty;
        public string DisplayName
        {
            get => displayName;
            internal set => this.RaiseAndSetIfChanged(ref this.displayName, value);
        }

        private string uniqueCode = string.Empty;
        /// <summary>
        /// Unique Code for the display, intended to identify the model and serial number of the display. This can be a hash of the model and serial number
        /// </summary>
        public string UniqueCode
        {
            get => uniqueCode;
            internal set => this.RaiseAndSetIfChanged(ref this.uniqueCode, value);
        }

        private string manufacturerLabel = string.Empty;
        public string ManufacturerLabel
        {
            get => manufacturerLabel;
            internal set => this.RaiseAndSetIfChanged(ref this.manufacturerLabel, value);
        }

        private string manufacturerLabelShort = string.Empty;
        public string ManufacturerLabelShort
        {
            get => manufacturerLabelShort;
            internal set => this.RaiseAndSetIfChanged(ref this.manufacturerLabelShort, value);
        }

        private string manufacturerCode3 = string.Empty;
        public string ManufacturerCode3
        {
            get => manufacturerCode3;
            internal set => this.RaiseAndSetIfChanged(ref this.manufacturerCode3, value);
        }

        private string displayCompact = string.Empty;
        public string DisplayCompact
        {
            get => displayCompact;
            internal set => this.RaiseAndSetIfChanged(ref this.displayCompact, value);
        }

        #region IDisposable
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The null check covers a disposables field that was already cleared. After
                    // this block the field stays null.
                    if (disposables != null && !disposables.IsDisposed)
                    {
                        disposables.Dispose();
                    }

                    disposables = null;
                }

                disposed = true;
            }

        }

        /// <summary>
        /// On the finalizer path false is passed, so only the disposed flag is set and managed
        /// objects such as disposables are left alone.
        /// </summary>
        ~DisplayViewModel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so finalization is
            // suppressed.
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable

    }
}
