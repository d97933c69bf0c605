/*
 * Defines settings models: audio and combined input selections, Dropbox account details, licence
 * activation data, a serial-port OSD command configuration, and a translation/command pair. The
 * activation models raise ReactiveUI change notifications, and NewActivationModel serializes only
 * its nested Data. The OSD types nest as configuration, tab, group, command and lookup, and every
 * level below the configuration is a string-keyed dictionary. TranslationCommandPairModel
 * subscribes to culture changes so that its label follows the current culture, and it holds those
 * subscriptions until Dispose is called.
 */
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Models.Settings
{
    #region Settings

    [Serializable]
    public class AudioInputModel
    {
        public string Name { get; set; }= String.Empty;
        public string NameGuidString { get; set; } = String.Empty;
        public bool AudioState { get; set; }
        public bool IsHuddleSelected { get; set; }
    }

    [Serializable]
    public  class ComboInputModel
    {
        public string Alias { get; set; } = String.Empty;
        /// <summary>
        /// Guid.Empty means no id has been assigned; nothing here generates one.
        /// </summary>
        public Guid Id { get; set; } = Guid.Empty;
        public VideoInputModel ComboVideo { get; set; }
        public AudioInputModel ComboAudio { get; set; }
        /// <summary>
        /// The cached ids and names default to empty strings rather than null, so callers can
        /// compare them without null checks.
        /// </summary>
        public string CachedAudioID { get; set; }= String.Empty;
        public string CachedAudioName { get; set; }= String.Empty;
        public string CachedVideoID { get; set; } = String.Empty;
        public string CachedVideoName { get; set; } = String.Empty;
        public string CachedSpeakerID { get; set; } = String.Empty;
        public string CachedSpeakerName { get; set; } = String.Empty;
    }
    

    public class DropBoxData
    {
        public string Path { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// Json.NET matches property names case-insensitively when reading, so these underscore
        /// names can bind keys such as "is_team".
        /// </summary>
        public bool Is_team { get; set; }
        public string Subscription_type { get; set; }
    }

    public class ActivationModel : ReactiveUI.ReactiveObject
    {
        /// <summary>
        /// Each backing field starts empty, so an unset property serializes as "" rather than null.
        /// </summary>
        private string _IPAddress = String.Empty;
        [JsonProperty]
        public string IPAddress { get { return _IPAddress; } set { this.RaiseAndSetIfChanged(ref _IPAddress, value); } }

        private string _ComputerID = String.Empty;
        [JsonProperty]
        public string ComputerID { get { return _ComputerID; } set { this.RaiseAndSetIfChanged(ref _ComputerID, value); } }

        private string _CompanyName = String.Empty;
        [JsonProperty]
        public string CompanyName { get { return _CompanyName; } set { this.RaiseAndSetIfChanged(ref _CompanyName, value); } }

        private string _CompanyAddress = String.Empty;
        [JsonProperty]
        public string CompanyAddress { get { return _CompanyAddress; } set { this.RaiseAndSetIfChanged(ref _CompanyAddress, value); } }

        private string _ContactFirstName = String.Empty;
        [JsonProperty]
        public string ContactFirstName { get { return _ContactFirstName; } set { this.RaiseAndSetIfChanged(ref _ContactFirstName, value); } }

        private string _ContactLastName = String.Empty;
        [JsonProperty]
        public string ContactLastName { get { return _ContactLastName; } set { this.RaiseAndSetIfChanged(ref _ContactLastName, value); } }

        private string _ContactEmail = String.Empty;
        [JsonProperty]
        public string ContactEmail { get { return _ContactEmail; } set { this.RaiseAndSetIfChanged(ref _ContactEmail, value); } }

        private string _ContactPhone = String.Empty;
        [JsonProperty]
        public string ContactPhone { get { return _ContactPhone; } set { this.RaiseAndSetIfChanged(ref _ContactPhone, value); } }

        private string _ContactAddress = String.Empty;
        [JsonProperty]
        public string ContactAddress { get { return _ContactAddress; } set { this.RaiseAndSetIfChanged(ref _ContactAddress, value); } }

        private string _DealerName = String.Empty;
        [JsonProperty]
        public string DealerName { get { return _DealerName; } set { this.RaiseAndSetIfChanged(ref _DealerName, value); } }

        private string _DealerAddress = String.Empty;
        [JsonProperty]
        public string DealerAddress { get { return _DealerAddress; } set { this.RaiseAndSetIfChanged(ref _DealerAddress, value); } }

        private string _RepName = String.Empty;
        [JsonProperty]
        public string RepName { get { return _RepName; } set { this.RaiseAndSetIfChanged(ref _RepName, value); } }

        /// <summary>
        /// Unlike the fields above, this field and the three that follow start null rather than
        /// empty.
        /// </summary>
        private string _RepEmail;
        [JsonProperty]
        public string RepEmail { get { return _RepEmail; } set { this.RaiseAndSetIfChanged(ref _RepEmail, value); } }

        private string _RepPhone;
        [JsonProperty]
        public string RepPhone { get { return _RepPhone; } set { this.RaiseAndSetIfChanged(ref _RepPhone, value); } }

        private string _AccountNumber;
        [JsonProperty]
        public string AccountNumber { get { return _AccountNumber; } set { this.RaiseAndSetIfChanged(ref _AccountNumber, value); } }

        private string _AccountManager;
        [JsonProperty]
        public string AccountManager { get { return _AccountManager; } set { this.RaiseAndSetIfChanged(ref _AccountManager, value); } }


    }

    public class NewActivationModel : ReactiveUI.ReactiveObject
    {
        /// <summary>
        /// Data starts as a fresh ActivationModel, so it is non-null unless something assigns null
        /// to it.
        /// </summary>
        private ActivationModel _Data = new ActivationModel();

        [JsonProperty]
        public ActivationModel Data { get { return _Data; } set { this.RaiseAndSetIfChanged(ref _Data, value); } }


        private bool _IsTrialLicense;

        /// <summary>
        /// This and every other property below carry JsonIgnore, so the serialized form of
        /// NewActivationModel contains only Data.
        /// </summary>
        [JsonIgnore]
        public bool IsTrialLicense
        {
            get => _IsTrialLicense;
            set => this.RaiseAndSetIfChanged(ref _IsTrialLicense, value);
        }

        private bool _UseCoupon;

        [JsonIgnore]
        public bool UseCoupon
        {
            get => _UseCoupon;
            set => this.RaiseAndSetIfChanged(ref _UseCoupon, value);
        }

        private string _CouponCode;

        [JsonIgnore]
        public string CouponCode
        {
            get => _CouponCode;
            set => this.RaiseAndSetIfChanged(ref _CouponCode, value);
        }

        private string _ProductKey;

        [JsonIgnore]
        public string ProductKey
        {
            get => _ProductKey;
            set => this.RaiseAndSetIfChanged(ref _ProductKey, value);
        }

        private string _EDID;

        [JsonIgnore]
        public string EDID
        {
            get => _EDID;
            set => this.RaiseAndSetIfChanged(ref _EDID, value);
        }

        private string _HardwareSerialNumber;

        [JsonIgnore]
        public string HardwareSerialNumber
        {
            get => _HardwareSerialNumber;
            set => this.RaiseAndSetIfChanged(ref _HardwareSerialNumber, value);
        }

        private MachineConfig.DisplayModel _SelectedDisplay;

        [JsonIgnore]
        public MachineConfig.DisplayModel SelectedDisplay
        {
            get => _SelectedDisplay;
            set => this.RaiseAndSetIfChanged(ref _SelectedDisplay, value);
        }

    }
    #endregion

    #region Serial-Port OSD
    [JsonObject]
    public class OSDCommandModel
    {
        public Enums.CommandTypeEnums CommandType { get; set; }
        public string Icon { get; set; }
        public string Units { get; set; }
        public bool SnapToTick { get; set; }
        public double SliderMin { get; set; }
        public double SliderMax { get; set; }

        /// <summary>
        /// This dictionary has no initializer and stays null when the JSON omits it. OSDCommands
        /// and OSDCommandGroups behave the same way.
        /// </summary>
        public Dictionary<string, OSDCommandLookup> OSDCommandDictionary { get; set; }

    }

    public class OSDCommandLookup
    {

        public string QueryPrefix { get; set; }
        public string QueryCommand { get; set; }
        public string QuerySuffix { get; set; }
        public string QueryResponsePrefix { get; set; }
        public string QueryResponseSuffix { get; set; }
        /// <summary>
        /// These three dictionaries start empty, so a lookup read from JSON without them has empty
        /// collections rather than null.
        /// </summary>
        public Dictionary<string, string> QueryResponseCommands { get; set; } = new Dictionary<string, string>();

        public string SendCommandPrefix { get; set; }
        public string SendCommandSuffix { get; set; }
        public string SendCommandResponsePrefix { get; set; }
        public string SendCommandResponseSuffix { get; set; }
        public Dictionary<string, string> SendCommands { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> ResponseCommands { get; set; }= new Dictionary<string, string>();

        
    }


    [JsonObject]
    public class OSDCommandGroupModel
    {
        public string Icon { get; set; }

        public Dictionary<string, OSDCommandModel> OSDCommands { get; set; }
    }

    /// <summary>
    /// Root of the OSD configuration: the port settings, two command tabs, and the strings used for
    /// connection and firmware checks. ValidFirmwareDictionary has no initializer, so it is null
    /// when the JSON omits it.
    /// </summary>
    [JsonObject]
    public class OSDConfigurationModel
    {
        public PortConfigurationModel PortConfiguration { get; set; }
        public OSDCommandTabModel BasicCommands { get; set; }
        public OSDCommandTabModel AdvanceCommands { get; set; }

        public string CheckConnectionCommand { get; set; }
        public string CheckConnectionSuccessfullResponse { get; set; }
        public string CheckFirmwareCommand { get; set; }
        public string CheckFirmwareResponseHeader { get; set; }
        public Dictionary<string, string> ValidFirmwareDictionary { get; set; }
    }

    [JsonObject]
    public class OSDCommandTabModel
    {
        public Dictionary<string, OSDCommandGroupModel> OSDCommandGroups { get; set; }
    }


    [JsonObject]
    public class PortConfigurationModel
    {
        public Enums.PortIdEnums Port { get; set; }
        public bool PortEnable { get; set; }
        public ShadowSense.StopBits PortStopBits { get; set; }
        public ShadowSense.Parity PortParity { get; set; }
        public ShadowSense.DataBits PortDataBits { get; set; }
        public Enums.BaudRateEnums PortBaudRate { get; set; }
    }

    #endregion

    #region 880 settings

    public class TranslationCommandPairModel : ReactiveUI.ReactiveObject
    {
        /// <summary>
        /// Stays 0 when the translation has no '.', which formats the number with no decimal
        /// digits.
        /// </summary>
        int decimalPlaces;
        private double translationDouble;
        private string _translationString;
        private string commandString;

        global::System.Reactive.Disposables.CompositeDisposable disposables = new global::System.Reactive.Disposables.CompositeDisposable();

        public TranslationCommandPairModel(string translation, string command)
        {

            // Parsing uses en-US, so '.' is always the decimal separator in the input whatever the
            // current culture is. NumberStyles.Any also accepts thousands separators and signs.
            // For example, "12.50" parses to 12.5.
            if (double.TryParse(translation, global::System.Globalization.NumberStyles.Any, new global::System.Globalization.CultureInfo("en-US"), out translationDouble))
            {
                if (translation.Contains('.'))
                {
                    // This counts the characters after the first '.': "12.50" gives "50" and sets
                    // decimalPlaces to 2, which keeps the trailing zero when the number is
                    // displayed.
                    decimalPlaces = translation.Split('.')[1].Count();
                }
                


                // The label is rebuilt on each emission of the culture observable. The
                // subscription goes into disposables so that Dispose stops these updates.
                Fennedor.Helpers.LocalizationProviderHelper.Instance.CurrentCultureObservable.SubscribeOn(ReactiveUI.RxApp.MainThreadScheduler).Subscribe(x =>
                {
                    if (string.IsNullOrWhiteSpace(translation))
                    {
                        TranslationString = string.Empty;
                        return;
                    }

                    // "F" uses NumberDecimalDigits as its precision and the current culture's
                    // separator, without digit grouping. For example, 12.5 with 2 places under a
                    // culture that uses ',' shows as "12,50".
                    TranslationString = string.Format(new global::System.Globalization.NumberFormatInfo { NumberDecimalDigits = decimalPlaces, NumberDecimalSeparator = global::System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator }, "{0:F}", translationDouble);

                }).DisposeWith(disposables);
            }
            else
            {
                // Text that does not parse as a number is passed to GetTranslationSafely again on
                // each culture change, so the label is re-fetched for the new culture.
                Fennedor.Helpers.LocalizationProviderHelper.Instance.CurrentCultureObservable.SubscribeOn(ReactiveUI.RxApp.MainThreadScheduler).Subscribe(x =>
                {
                    TranslationString = SettingsSelectionBase.GetTranslationSafely(translation);
                }).DisposeWith(disposables);
            }

            // The setter is private, so CommandString is fixed once construction finishes.
            CommandString = command;
        }

        public string TranslationString { get => _translationString; set => this.RaiseAndSetIfChanged(ref _translationString, value); }
        public string CommandString { get => commandString; private set => this.RaiseAndSetIfChanged(ref commandString, value); }

        private bool disposed = false;

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Subscriptions are released only when
        /// disposing is true, because on the finalizer path other managed objects may already have
        /// been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {

                    disposables.Dispose();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was not called. It passes false, so the subscriptions are not
        /// touched here and only the flag is set.
        /// </summary>
        ~TranslationCommandPairModel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the culture subscriptions, then suppresses the finalizer because nothing
        /// remains for it to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    #endregion
}
