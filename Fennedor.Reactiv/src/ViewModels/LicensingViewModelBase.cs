using System;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Services.Licensing;

namespace Fennedor.Reactiv.Services.Licensing
{
    /// <summary>
    /// What the licence settings page (LicensingSettingsView) shows: the licence of one app as
    /// LicensingService last read it.
    /// </summary>
    public interface ILicensingSettingsViewModel
    {
        AppID App { get; }

        bool IsActivated { get; }

        bool CanRunSuite { get; }

        string LicensedTo { get; }

        DateTime? ExpiryDate { get; }

        ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    }
}

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A licence settings page: the settings entry (name and icon keys as every settings page) and
    /// the licence state of its app. RefreshCommand reads the licence again (App.CheckLicense runs
    /// it after the start-up check); it also follows LicensingService's refreshes.
    /// </summary>
    public class LicensingViewModel : SettingsSelectionBase, ILicensingSettingsViewModel
    {
        /// <summary>
        /// View contracts the licence pages are registered under.
        /// </summary>
        public static class Contract
        {
            public const string Online = "Online";
        }

        private readonly CompositeDisposable licensingDisposables = new CompositeDisposable();
        private readonly LicensingService licensingService;

        public LicensingViewModel(PlayerSettings playerSettings, AppID app, string nameKey, string iconKey, bool customIcon)
            : base(playerSettings, nameKey, iconKey, customIcon)
        {
            App = app;
            licensingService = Locator.Current.GetService<LicensingService>() ?? LicensingService.Instance;

            RefreshCommand = ReactiveCommand.Create(Refresh).DisposeWith(licensingDisposables);
            licensingService.LicenseRefreshed.Subscribe(_ => ReadState()).DisposeWith(licensingDisposables);
            ReadState();
        }

        public AppID App { get; }

        public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

        private bool _IsActivated;

        public bool IsActivated
        {
            get => _IsActivated;
            private set => this.RaiseAndSetIfChanged(ref _IsActivated, value);
        }

        private bool _CanRunSuite;

        public bool CanRunSuite
        {
            get => _CanRunSuite;
            private set => this.RaiseAndSetIfChanged(ref _CanRunSuite, value);
        }

        private string _LicensedTo;

        public string LicensedTo
        {
            get => _LicensedTo;
            private set => this.RaiseAndSetIfChanged(ref _LicensedTo, value);
        }

        private DateTime? _ExpiryDate;

        public DateTime? ExpiryDate
        {
            get => _ExpiryDate;
            private set => this.RaiseAndSetIfChanged(ref _ExpiryDate, value);
        }

        private void Refresh()
        {
            licensingService.IsActivatedCheck();
            ReadState();
        }

        private void ReadState()
        {
            var keyData = licensingService.SuiteKeyData;
            IsActivated = licensingService.IsLicenseValidSuite;
            CanRunSuite = licensingService.CanRunSuite;
            LicensedTo = keyData?.UserName;
            ExpiryDate = keyData != null && keyData.HasExpiry ? keyData.ActivationEndDate : (DateTime?)null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                licensingDisposables.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The licence page of the settings: the suite's licence.
    /// </summary>
    public class LicensingMasterViewModel : LicensingViewModel
    {
        public LicensingMasterViewModel(PlayerSettings playerSettings)
            : base(playerSettings, AppID.Suite, "ProductLicense", "KeyVariant", false)
        {
        }
    }
}
