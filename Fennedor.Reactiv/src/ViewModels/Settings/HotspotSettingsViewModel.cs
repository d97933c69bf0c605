using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels.Settings.HuddleSettings
{
    /// <summary>
    /// Settings page for the hosted network (hotspot), through the Windows-services facade: its
    /// name, its password and whether it shares the PC's connection. The configuration service
    /// sets them; the name and sharing are read back from netsh.
    /// </summary>
    public class HotspotSettingsViewModel : SettingsSelectionBase
    {
        public HotspotSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Hotspot", "HotspotIcon", true)
        {
            SetPasswordCommand = ReactiveCommand.CreateFromTask<string, bool>(password => Task.Run(() => ServiceManager.Hotspot.SetPassword(password)));
        }

        public string HotspotName
        {
            get => ServiceManager.Hotspot.HotspotName;
            set => ServiceManager.Hotspot.HotspotName = value;
        }

        public bool ShareConnection
        {
            get => ServiceManager.Hotspot.ShareConnection;
            set => ServiceManager.Hotspot.ShareConnection = value;
        }

        public ReactiveCommand<string, bool> SetPasswordCommand { get; }
    }
}
