/*
 * Signs a network user in through NetworkUser.GetUser and closes the dialog session with the
 * result. SignInCommand runs SignInAsync, which shows a busy flag around the call, turns the
 * returned status into the two entry-valid flags, and closes only on success; CancelCommand closes
 * with null. Dispose releases both commands.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using ReactiveUI;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Services.UserManagement;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// Network (domain) sign-in: user name and passcode; the dialog closes with the signed-in
    /// NetworkUser, or null when cancelled. A failed sign-in marks the entry that was wrong.
    /// </summary>
    public class SignInDialogViewModel : Fennedor.Services.ReactiveObject<NetworkUser>, IDialogHostSessionRequired, IActivatableViewModel, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public SignInDialogViewModel()
        {
            this.SignInCommand = ReactiveCommand.CreateFromTask(SignInAsync).DisposeWith(disposables);
            this.CancelCommand = ReactiveCommand.Create(() => this.Session?.Close(null)).DisposeWith(disposables);
        }

        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        public IDialogHostSession Session { get; set; }

        public ReactiveCommand<Unit, Unit> SignInCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        private string userName;
        public string UserName { get => userName; set => this.RaiseAndSetIfChanged(ref userName, value); }

        private string password;
        public string Password { get => password; set => this.RaiseAndSetIfChanged(ref password, value); }

        private bool showBusy;
        public bool ShowBusy { get => showBusy; set => this.RaiseAndSetIfChanged(ref showBusy, value); }

        private bool validUserNameEntry = true;
        public bool ValidUserNameEntry { get => validUserNameEntry; set => this.RaiseAndSetIfChanged(ref validUserNameEntry, value); }

        private bool validPassCodeEntry = true;
        public bool ValidPassCodeEntry { get => validPassCodeEntry; set => this.RaiseAndSetIfChanged(ref validPassCodeEntry, value); }

        private async Task SignInAsync()
        {
            this.ShowBusy = true;
            try
            {
                var (status, user) = await NetworkUser.GetUser(this.UserName, this.Password);
                // MissingUsername marks the user name entry and SignInFailed marks the passcode
                // entry. Any other status leaves both valid, so a retry clears an earlier mark.
                this.ValidUserNameEntry = status != UserSignInStatus.MissingUsername;
                this.ValidPassCodeEntry = status != UserSignInStatus.SignInFailed;
                // InvalidHDrive still closes with the returned user, as SignedIn does. Every other
                // status keeps the dialog open with the entries as typed.
                if (status == UserSignInStatus.SignedIn || status == UserSignInStatus.InvalidHDrive)
                {
                    // The passcode is cleared before closing, so the view model no longer holds
                    // it.
                    this.Password = null;
                    this.Session?.Close(user);
                }
            }
            finally
            {
                // The busy flag is reset even when GetUser throws; the exception then leaves
                // through the command.
                this.ShowBusy = false;
            }
        }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
