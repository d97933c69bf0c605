using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers.UserManagement;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The home launcher's menu: one button per app (the lobby subscribes to their Selected), the
    /// browser app shortcuts (edited in the browser settings) and sign-in/sign-out.
    /// </summary>
    public class LauncherMainMenuViewModel : ReactiveObject, IDisposable
    {
        public LauncherMainMenuViewModel()
        {
            this.StageMenuButtonViewModel = new LauncherMenuBtnViewModel("Stage");
            this.ScribbleMenuButtonViewModel = new LauncherMenuBtnViewModel("Scribble");
            this.HuddleMenuButtonViewModel = new LauncherMenuBtnViewModel("Huddle");

            foreach (var webapp in Locator.Current.GetService<PlayerSettings>().HuddleSettingsModel.WebAppList)
            {
                this.BrowserAppShortcuts.Add(new WebAppMenuButtonViewModel(webapp.ThumbnailImage, webapp.WebLink, false));
            }
        }

        public LauncherMenuBtnViewModel StageMenuButtonViewModel { get; }

        public LauncherMenuBtnViewModel ScribbleMenuButtonViewModel { get; }

        public LauncherMenuBtnViewModel HuddleMenuButtonViewModel { get; }

        public ObservableCollection<WebAppMenuButtonViewModel> BrowserAppShortcuts { get; } = new ObservableCollection<WebAppMenuButtonViewModel>();

        /// <summary>
        /// Signs the account user out when one is signed in; otherwise asks for a network account
        /// (SignInDialogViewModel) and makes it the signed-in user.
        /// </summary>
        public async Task HandleUserSignIn()
        {
            var appInfo = AppInfo.Instance;
            if (appInfo.SignedInUser != null && !(appInfo.SignedInUser is GuestUser))
            {
                UserHelper.Instance.SignOutAllUsers();
                return;
            }

            var signIn = Locator.Current.GetService<SignInDialogViewModel>() ?? new SignInDialogViewModel();
            var dialogHost = Locator.Current.GetService<IDialogHostService>();
            if (dialogHost == null)
            {
                return;
            }
            var user = await dialogHost.ShowDialogAsync<NetworkUser>(signIn);
            if (user == null)
            {
                return;
            }
            appInfo.SignedInUsers[UserTypeEnum.Network] = user;
            appInfo.SignedInUser = user;
        }

        public void Dispose()
        {
            this.StageMenuButtonViewModel.Dispose();
            this.ScribbleMenuButtonViewModel.Dispose();
            this.HuddleMenuButtonViewModel.Dispose();
        }
    }
}
