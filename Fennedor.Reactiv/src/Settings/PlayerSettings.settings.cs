using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Exit options: whether the exit menu of the IWB offers restarting the PC and signing out of
    /// Windows (ExitApplicationOptionsViewModel disables the entry while its setting is off).
    /// </summary>
    public partial class PlayerSettings
    {
        private bool _EnablePCRestart = true;

        [JsonProperty]
        public bool EnablePCRestart
        {
            get => _EnablePCRestart;
            set => this.RaiseAndSetIfChanged(ref _EnablePCRestart, value);
        }

        private bool _EnableWindowsSignOut = true;

        [JsonProperty]
        public bool EnableWindowsSignOut
        {
            get => _EnableWindowsSignOut;
            set => this.RaiseAndSetIfChanged(ref _EnableWindowsSignOut, value);
        }
    }
}
