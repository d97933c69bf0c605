/*
 * Base view model for one wizard page. It exposes a localized description, an icon, and whether
 * the page is the wizard's current one. It shares the wizard's DeviceInfo. Subclasses decide
 * whether Exit, Back and Next can be pressed. The constructor sets up both reactive properties,
 * and disposing the page ends them.
 */
using FWInstaller.Helpers;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using static Splat.Locator;
using Fennedor.Helpers;
using System.ComponentModel;
using Splat;
using System.Windows;

namespace FWInstaller.ViewModels
{
    public abstract class WizardPageViewModel : ReactiveObject, IActivatableViewModel, IDisposable
    {
        #region Fields

        private bool disposed;
        private ObservableAsPropertyHelper<string> description;



        private ObservableAsPropertyHelper<bool> isSelected;
        /// <summary>
        /// Holds the Description and IsSelected subscriptions, so disposing it stops both
        /// properties from updating.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private bool canShowPage = true;

        #endregion


        #region Constructors

        public WizardPageViewModel(WizardViewModel wvm, PackIconKind icon, string descriptionKey)
        {
            Activator = new ViewModelActivator();
            Icon = icon;

            // With a wizard, the page reuses the wizard's DeviceInfo instance; without one, it
            // gets its own new instance.
            if (wvm != null)
            {
                DeviceInfo = wvm.DeviceInfo;
            }
            else
            {
                DeviceInfo = new DeviceInfoViewModel();
            }

            // Every culture emission re-reads the text for descriptionKey, so Description follows
            // language switches. ObserveOn keeps the property update on the UI thread.
            LocalizationProviderHelper.Instance.CurrentCultureObservable
                .Select(_ => LocalLocalizationHelper.GetText(descriptionKey))
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.Description, out description)
                .DisposeWith(disposables);

            (wvm != null
                ? wvm.WhenAnyValue(x => x.CurrentPage)
                : Observable.Return<WizardPageViewModel>(null))
                .Select(page => page == this)
                .ObserveOn(RxApp.MainThreadScheduler)               
                .ToProperty(this, x => x.IsSelected, out isSelected)
                .DisposeWith(disposables);
        }

        #endregion


        #region Properties

        /// <summary>
        /// Each page decides when its wizard buttons are enabled.
        /// </summary>
        public abstract bool CanPressExit { get; }

        public abstract bool CanPressBack { get; }

        public abstract bool CanPressNext { get; }

        public ViewModelActivator Activator { get; private set; }

        public DeviceInfoViewModel DeviceInfo { get; private set; }

        public PackIconKind Icon { get; private set; }

        public string Description { get { return description.Value; } }

        /// <summary>
        /// True only while the wizard's CurrentPage is this exact instance. Without a wizard, the
        /// source emits null once, so the value is false.
        /// </summary>
        public bool IsSelected { get { return isSelected.Value; } }

        /// <summary>
        /// Use this to show/hide the page. This instead of Visibility allow us to have a preloader/splash
        /// page before the UI is shown.
        /// </summary>
        public bool CanShowPage
        {
            get => canShowPage;
            set => this.RaiseAndSetIfChanged(ref canShowPage, value);
        }

        #endregion


        #region Disposable

        /// <summary>
        /// The disposed flag makes repeated calls no-ops. Subscriptions are released only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables?.Dispose();
                    // After disposal, Activator and DeviceInfo read as null.
                    Activator = null;
                    DeviceInfo = null;
                }
                disposed = true;
            }
        }

        ~WizardPageViewModel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done here, so the finalizer does not need to run.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
