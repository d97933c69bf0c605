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
            var folder = Locator.Current.GetService<IShellContentViewModel>()?.StageViewModel?.PitchBackgroundFolderInfo;
            if (folder != null)
            {
                await Locator.Current.GetService<StageBackgroundSettingsViewModel>().ShowDialog(this, folder);
            }
        });
    }
}
