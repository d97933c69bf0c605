namespace Fennedor.Reactiv.ViewModels
{
    using System.Reactive;
    using System.Reactive.Linq;
    using ReactiveUI;
    using Splat;
    using Fennedor.Reactiv.Services.Licensing;

    public partial class AnnotationViewModel
    {
        private ReactiveCommand<Unit, Unit> openBackgroundSettings;

        /// <summary>
        /// The background settings button: without a suite licence the freemium popup is shown at
        /// the button; otherwise the background settings dialog opens for the stage background.
        /// </summary>
        public ReactiveCommand<Unit, Unit> OpenBackgroundSettings => openBackgroundSettings ??= ReactiveCommand.CreateFromTask(async () =>
        {
            if (!Locator.Current.GetService<LicensingService>().CanRunSuite)
            {
                await ShowBackupFreemiumPopup.Handle(true);
                return;
            }
            // In Speech/PITCH the stage's background folder is the one the speech start set; in a
            // workspace it is the workspace's root folder (as ShellContentViewModel's Select sets it).
            IFolderInfo folder = AppInfo.Instance.CurrentApp == AppID.Speech
                ? Locator.Current.GetService<IShellContentViewModel>()?.StageViewModel?.PitchBackgroundFolderInfo
                : AppInfo.Instance.CurrentPresentation?.RootFolder;
            if (folder != null)
            {
                await Locator.Current.GetService<StageBackgroundSettingsViewModel>().ShowDialog(this, folder);
            }
        });
    }
}
