using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Subjects;
using ReactiveUI;
using Splat;
using wyDay.TurboActivate;

namespace Fennedor.Reactiv.Services.Licensing
{
    /// <summary>
    /// What the activation of the suite holds: the licensee and, for a time-limited licence, its
    /// last day.
    /// </summary>
    public class LicenseKeyData
    {
        public string UserName { get; set; }

        public bool HasExpiry { get; set; }

        /// <summary>
        /// The end of the licence; DateTime.MinValue when there is none (not activated).
        /// </summary>
        public DateTime ActivationEndDate { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// The suite licence: whether this machine is activated (IsActivatedCheck, which App.CheckLicense
    /// gates the start on) and may run the paid features (CanRunSuite, behind the freemium gates).
    /// Both are read from the licensing library on every check.
    /// </summary>
    public partial class LicensingService : ReactiveObject, IEnableLogger
    {
        /// <summary>
        /// The product the licensing library checks the activation of.
        /// </summary>
        public const string SuiteProductId = "Reactiv.Suite";

        private static readonly Lazy<LicensingService> instance = new Lazy<LicensingService>(() => new LicensingService());

        public static LicensingService Instance => instance.Value;

        private readonly Subject<Unit> licenseRefreshed = new Subject<Unit>();

        public LicensingService()
        {
            TurboActivateSuite = new TurboActivate(SuiteProductId);
        }

        public TurboActivate TurboActivateSuite { get; }

        private LicenseKeyData _SuiteKeyData = new LicenseKeyData();

        public LicenseKeyData SuiteKeyData
        {
            get => _SuiteKeyData;
            private set => this.RaiseAndSetIfChanged(ref _SuiteKeyData, value);
        }

        private bool _IsLicenseValidSuite;

        /// <summary>
        /// The suite is activated and the activation is genuine.
        /// </summary>
        public bool IsLicenseValidSuite
        {
            get => _IsLicenseValidSuite;
            private set => this.RaiseAndSetIfChanged(ref _IsLicenseValidSuite, value);
        }

        private bool _CanRunSuite;

        /// <summary>
        /// A valid licence that has not run out.
        /// </summary>
        public bool CanRunSuite
        {
            get => _CanRunSuite;
            private set => this.RaiseAndSetIfChanged(ref _CanRunSuite, value);
        }

        /// <summary>
        /// Fires after the licence was read again (a check, an expiry update, the portal's plan).
        /// </summary>
        public IObservable<Unit> LicenseRefreshed => licenseRefreshed;

        public void FireLicenseRefreshedObservable()
        {
            licenseRefreshed.OnNext(Unit.Default);
        }

        /// <summary>
        /// Reads the activation from the licensing library and updates IsLicenseValidSuite,
        /// SuiteKeyData and CanRunSuite. Returns whether the suite is activated.
        /// </summary>
        public bool IsActivatedCheck()
        {
            bool activated;
            try
            {
                activated = TurboActivateSuite.IsActivated() && TurboActivateSuite.IsGenuine();
            }
            catch (TurboActivateException ex)
            {
                this.Log().Warn(ex, "Licence check failed");
                activated = false;
            }

            SuiteKeyData = activated ? ReadKeyData() : new LicenseKeyData();
            IsLicenseValidSuite = activated;
            CanRunSuite = activated && (!SuiteKeyData.HasExpiry || SuiteKeyData.ActivationEndDate > DateTime.Now);
            return activated;
        }

        public DateTime GetExpiryDate()
        {
            return SuiteKeyData.ActivationEndDate;
        }

        /// <summary>
        /// Activates the saved key again so that a changed expiry reaches this machine, then reads
        /// the licence again.
        /// </summary>
        public void UpdateExpiryViaActivation()
        {
            try
            {
                TurboActivateSuite.Activate();
            }
            catch (TurboActivateException ex)
            {
                this.Log().Warn(ex, "Expiry update through activation failed");
            }
            IsActivatedCheck();
            FireLicenseRefreshedObservable();
        }

        /// <summary>
        /// Offline deactivation: saves the key and produces the request code the user sends in.
        /// Returns false for a key of the wrong form; the library's exceptions (not activated,
        /// invalid key, …) reach the caller.
        /// </summary>
        public bool GenerateOfflineCode(AppID app, string productKey, string extraData, out string code)
        {
            code = string.Empty;
            if (!TurboActivateSuite.CheckAndSavePKey(productKey))
                return false;
            code = TurboActivateSuite.DeactivationRequestToString(extraData);
            return !string.IsNullOrEmpty(code);
        }

        private LicenseKeyData ReadKeyData()
        {
            var data = new LicenseKeyData { UserName = TurboActivateSuite.GetFeatureValue("UserName") };
            string expiry = TurboActivateSuite.GetFeatureValue("ExpiryDate");
            if (DateTime.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
            {
                data.HasExpiry = true;
                data.ActivationEndDate = end;
            }
            return data;
        }
    }

    /// <summary>
    /// Product key formatting for the key boxes: groups of four characters joined by dashes.
    /// </summary>
    public static class LicensingTools
    {
        public const int KeyLength = 34;

        /// <summary>
        /// Puts a dash after every fourth character of a key given without dashes ("ABCD1234" gives
        /// "ABCD-1234-"); the callers drop the trailing dash.
        /// </summary>
        public static string FormatKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            var sb = new System.Text.StringBuilder(key.Length + key.Length / 4);
            for (int i = 0; i < key.Length; i++)
            {
                sb.Append(key[i]);
                if ((i + 1) % 4 == 0)
                    sb.Append('-');
            }
            return sb.ToString();
        }

        /// <summary>
        /// A typed or pasted key as it is shown: dashes regrouped, no trailing dash, at most
        /// KeyLength characters.
        /// </summary>
        public static string FormatTextChangedText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            string key = FormatKey(text.Replace("-", ""));
            if (key.Length > 0 && key[key.Length - 1] == '-')
                key = key.Remove(key.Length - 1, 1);
            return key.Length <= KeyLength ? key : key.Substring(0, KeyLength);
        }
    }
}
