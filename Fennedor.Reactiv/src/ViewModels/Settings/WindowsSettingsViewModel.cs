using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels.Settings.HuddleSettings
{
    /// <summary>
    /// Settings page for Windows itself, through the Windows-services facade (config service):
    /// the machine id, whether the signed-in user is a local administrator, sign the user out,
    /// restart the computer.
    /// </summary>
    public class WindowsSettingsViewModel : SettingsSelectionBase, IEnableLogger
    {
        public WindowsSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Windows_Settings", "Windows", false)
        {
            SignOutCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                LastCommandSucceeded = await Task.Run(() => ServiceManager.Windows.Signout(Environment.UserName));
            });
            RestartCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                LastCommandSucceeded = await Task.Run(() => ServiceManager.Windows.Restart());
            });
        }

        public string WindowsID => ServiceManager.Windows.WindowsID;

        public bool IsLocalAdmin => ServiceManager.Windows.IsLocalAdmin;

        public ReactiveCommand<Unit, Unit> SignOutCommand { get; }

        public ReactiveCommand<Unit, Unit> RestartCommand { get; }

        private bool lastCommandSucceeded = true;
        public bool LastCommandSucceeded
        {
            get => lastCommandSucceeded;
            private set => this.RaiseAndSetIfChanged(ref lastCommandSucceeded, value);
        }
    }
}
