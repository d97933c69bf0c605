using ReactiveUI;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The lobby's Microsoft 365 tab state. Renewal of the Graph subscriptions and the Teams
    /// categories needs the cloud sign-in; it only runs while logged in.
    /// </summary>
    public class MicrosoftLoginViewModel : ReactiveObject
    {
        private bool renewed;
        public bool Renewed { get => renewed; private set => this.RaiseAndSetIfChanged(ref renewed, value); }

        public void SetupRenewAndTeamCategoriesIfNeeded()
        {
            if (!MsGraphServices.Instance.LoggedIn || this.Renewed)
            {
                return;
            }
            this.Renewed = true;
        }
    }
}
