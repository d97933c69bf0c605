using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Models.Settings;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels.Settings
{
    /// <summary>
    /// Settings page of the IWB display's own on-screen menu (brightness, input, …), driven over
    /// the serial line the ShadowSense bar passes through. The commands come from the OSD
    /// configuration file (OSDConfigurationModel as JSON); on activation the display's firmware is
    /// asked for (CheckFirmwareCommand), its reply mapped through ValidFirmwareDictionary, and the
    /// basic and advanced commands for that firmware become ReactiveOSDCommandModels, which query
    /// their current values and send changes themselves.
    /// </summary>
    public class OSDMenuViewModel : SettingsSelectionBase, IEnableLogger
    {
        public const string DefaultConfigurationFileName = "osdconfiguration.json";

        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private IDisposable firmwareReply;

        public OSDMenuViewModel(PlayerSettings playerSettings)
            : this(playerSettings, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultConfigurationFileName))
        {
        }

        public OSDMenuViewModel(PlayerSettings playerSettings, string configurationPath)
            : base(playerSettings, "OSDMenu", "OSD", false)
        {
            ConfigurationPath = configurationPath;
            Configuration = LoadConfiguration(configurationPath);

            this.WhenActivated((CompositeDisposable d) =>
            {
                if (BasicCommands.Count == 0 && AdvancedCommands.Count == 0)
                {
                    RequestFirmware();
                }
            });
        }

        public string ConfigurationPath { get; }

        public OSDConfigurationModel Configuration { get; }

        public ObservableCollection<ReactiveOSDCommandModel> BasicCommands { get; } = new ObservableCollection<ReactiveOSDCommandModel>();

        public ObservableCollection<ReactiveOSDCommandModel> AdvancedCommands { get; } = new ObservableCollection<ReactiveOSDCommandModel>();

        private string firmwareVersion;
        /// <summary>
        /// The configuration's key for the display firmware, once the display has answered.
        /// </summary>
        public string FirmwareVersion
        {
            get => firmwareVersion;
            private set => this.RaiseAndSetIfChanged(ref firmwareVersion, value);
        }

        public static OSDConfigurationModel LoadConfiguration(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return JsonConvert.DeserializeObject<OSDConfigurationModel>(File.ReadAllText(path));
                }
            }
            catch (Exception e)
            {
                LogHost.Default.Error(e, "OSD configuration could not be read: " + path);
            }
            return null;
        }

        /// <summary>
        /// Sends the firmware query; the first reply that starts with CheckFirmwareResponseHeader
        /// and names a known firmware builds the command lists.
        /// </summary>
        private void RequestFirmware()
        {
            var device = Locator.Current.GetService<IOSDCommunicationService>();
            if (Configuration == null || device == null || string.IsNullOrEmpty(Configuration.CheckFirmwareCommand))
                return;

            string header = Configuration.CheckFirmwareResponseHeader ?? string.Empty;
            firmwareReply?.Dispose();
            firmwareReply = device.Response
                .Select(r => MatchFirmware(Configuration, r))
                .Where(f => f != null)
                .Take(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(BuildCommands);
            firmwareReply.DisposeWith(disposables);

            device.AddToSendQueue(Configuration.CheckFirmwareCommand, header, header, true);
        }

        /// <summary>
        /// The configuration's firmware key for a display reply, or null: the text after the
        /// header (without the line end) is looked up in ValidFirmwareDictionary.
        /// </summary>
        public static string MatchFirmware(OSDConfigurationModel configuration, string reply)
        {
            if (configuration?.ValidFirmwareDictionary == null || reply == null)
                return null;

            string header = configuration.CheckFirmwareResponseHeader ?? string.Empty;
            if (!reply.StartsWith(header, StringComparison.Ordinal))
                return null;

            string reported = reply.Substring(header.Length).TrimEnd('\r', '\n');
            return configuration.ValidFirmwareDictionary.TryGetValue(reported, out string key) ? key : null;
        }

        private void BuildCommands(string firmware)
        {
            FirmwareVersion = firmware;
            Fill(BasicCommands, Configuration.BasicCommands, firmware);
            Fill(AdvancedCommands, Configuration.AdvanceCommands, firmware);
        }

        private void Fill(ObservableCollection<ReactiveOSDCommandModel> target, OSDCommandTabModel tab, string firmware)
        {
            target.Clear();
            if (tab?.OSDCommandGroups == null)
                return;

            foreach (var group in tab.OSDCommandGroups.Values.Where(g => g?.OSDCommands != null))
            {
                foreach (var command in group.OSDCommands)
                {
                    // Commands without an entry for this firmware are not offered.
                    if (command.Value?.OSDCommandDictionary != null && command.Value.OSDCommandDictionary.ContainsKey(firmware))
                    {
                        target.Add(new ReactiveOSDCommandModel(command.Key, command.Value, firmware));
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                disposables.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
