/*
 * Settings page for exit options that mirrors the kiosk mode state and can change it. The
 * constructor copies the tray app's kiosk state into KioskMode and AppInfo. It also registers a
 * shutdown callback that turns kiosk mode off when the shutdown state is PauseKioskMode. Setting
 * KioskMode updates AppInfo and starts the change on a background task.
 */
using System;
using System.Reactive.Disposables;
using Windows.Storage;
using ReactiveUI;
using Fennedor.Reactiv.Services;
using Splat;
using Fennedor.Reactiv.ViewModels.Settings;
using Fennedor.Services.WindowsServices;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    public class SystemExitApplicationViewModel : SettingsSelectionBase
    {
        public AppInfo AppInfo { get; } = Reactiv.AppInfo.Instance;

        public SystemExitApplicationViewModel(PlayerSettings playerSettings) : base(playerSettings, "System_ExitOptions_Title", "PowerSettings", false)
        {
            // _KioskMode starts as false, so a true value from the tray app passes the setter's
            // check. That also starts TrySetKioskMode(true) in the background.
            KioskMode = ServiceManager.TrayApp.KioskMode;
            AppInfo.Instance.IsInKioskMode = ServiceManager.TrayApp.KioskMode;
            // appShutdownService is already set here because field initializers run before the
            // constructor body.
            appShutdownService.RegisterShutdownCallbackAsync(async x => { if (x == ShutdownState.PauseKioskMode) { await ServiceManager.Reactiv.TrySetKioskMode(false); } });

            this.WhenActivated(waDisposable =>
            {
                Disposable.Create(() =>
                {
                }).DisposeWith(waDisposable);
            });
        }

        private bool _KioskMode;
        /// <summary>
        /// The outer inequality check skips both the AppInfo update and the background call when
        /// the value is unchanged. Task.Run is not awaited, so the setter returns before the mode
        /// change finishes.
        /// </summary>
        public bool KioskMode { get => _KioskMode; set { if(_KioskMode != value) { this.RaiseAndSetIfChanged(ref _KioskMode, value); AppInfo.Instance.IsInKioskMode = value; Task.Run(() => ServiceManager.Reactiv.TrySetKioskMode(value)); } } }// Do this async, we do a notification if this fails! 

        private readonly IApplicationShutdownService appShutdownService = Locator.Current.GetService<IApplicationShutdownService>();

    }
}
