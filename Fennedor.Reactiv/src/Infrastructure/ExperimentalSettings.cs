/*
 * Holds experimental feature switches as single shared instances with private constructors, so
 * ExperimentalSettings.Instance.Explorer starts as ExplorerSettings.Instance. Explorer is
 * serialised under the JSON name "FileExplorer". ShowMenu stores whatever is assigned but reads as
 * false unless AppInfo reports a test SKU.
 */
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.Infrastructure
{
    public class ExperimentalSettings : ReactiveObject
    {
        public static ExperimentalSettings Instance { get; } = new ExperimentalSettings();

        private ExplorerSettings _Explorer = ExplorerSettings.Instance;

        private ExperimentalSettings()
        {
        }

        [JsonProperty("FileExplorer")]
        public ExplorerSettings Explorer { get => _Explorer; set => this.RaiseAndSetIfChanged(ref _Explorer, value); }
    }

    public class ExplorerSettings : ReactiveObject
    {
        public static ExplorerSettings Instance { get; } = new ExplorerSettings();

        private bool _ShowMenu;

        private ExplorerSettings()
        {

        }

        [JsonProperty]
        public bool ShowMenu { get => AppInfo.Instance.IsTestSku ? _ShowMenu : false; set => this.RaiseAndSetIfChanged(ref _ShowMenu, value); }
    }
}
