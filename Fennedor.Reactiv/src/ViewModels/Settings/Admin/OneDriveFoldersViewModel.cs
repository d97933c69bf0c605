/*
 * View model for the OneDrive folders settings page. It passes two fixed strings and false to
 * SettingsSelectionBase. For binding, it exposes the AppInfo, ADServices and UserServices
 * singletons. A message box service and a help dialog are resolved from the Splat locator in field
 * initializers, so they are in place before the constructor body runs. It also holds an error
 * title and error details that raise change notifications when set.
 */
using ReactiveUI;
using Splat;
using System.Reactive.Disposables;
using Fennedor.Reactiv.Services.UserManagement;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels.Settings;
using Fennedor.Reactiv.Resources;
using Fennedor.Services;
using Fennedor.Services.Tools;
using System.Security.Principal;
using System.IO;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    public class OneDriveFoldersViewModel : SettingsSelectionBase
    {
        private readonly IStandardMessageBoxService dialogBox = Locator.Current.GetService<IStandardMessageBoxService>();
        private readonly HelpDialogViewModel helpDialog = Locator.Current.GetService<HelpDialogViewModel>();

        public AppInfo AppInfo { get; } = Reactiv.AppInfo.Instance;

        public ADServices ADService { get; } = ADServices.Instance;

        public UserServices UserServices { get; } = UserServices.Instance;

        /// <summary>
        /// The activation hook only registers a cleanup action with an empty body, which is
        /// disposed on deactivation.
        /// </summary>
        public OneDriveFoldersViewModel(PlayerSettings playerSettings) : base(playerSettings, "Microsoft_Folders", "MicrosoftOffice", false)
        {

            this.WhenActivated(waDisposable =>
            {
                Disposable.Create(() =>
                {
                }).DisposeWith(waDisposable);
            });
                    
        }

        private string _ErrorMessageTitle;
        /// <summary>
        /// Set separately from ErrorMessageDetails, so a view can show the title and the details
        /// independently.
        /// </summary>
        public string ErrorMessageTitle { get => _ErrorMessageTitle; set => this.RaiseAndSetIfChanged(ref _ErrorMessageTitle, value); }
        private string _ErrorMessageDetails;
        public string ErrorMessageDetails { get => _ErrorMessageDetails; set => this.RaiseAndSetIfChanged(ref _ErrorMessageDetails, value); }
    }
}
