/*
 * Backs a settings page where an admin password is set, changed, cleared or checked. Each edit to
 * Password or ConfirmPassword reruns UpdateErrorMessage, which shows either a mismatch notice or a
 * strength label from CheckStrength and decides whether submit is enabled. UpdatePasswordCommand
 * stores a matching password in ServiceManager.Reactiv.AdminPassword and reports it in a message
 * box. ValidatePasswordCommand checks ValidationPassword through UserServices and either sets
 * AppInfo.IsAdminUnlocked or shows an error. Both commands are held in a CompositeDisposable that
 * Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Reactive.Disposables;
using Splat;
using Fennedor.Reactiv.Services.UserManagement;
using Fennedor.Helpers;
using Fennedor.Services;
using Fennedor.Services.WindowsServices;
using Fennedor.Reactiv.Resources;

namespace Fennedor.Reactiv.ViewModels.Settings.Admin
{
    public class SystemSignInViewModel : SettingsSelectionBase
    {
        /// <summary>
        /// Strength labels in the order of the comma-separated source list, indexed by the integer
        /// value of a PasswordScore, so the list needs an entry for every value CheckStrength can
        /// return.
        /// </summary>
        private readonly List<string> passwordStrength = new List<string>();
        private readonly string passwordMismatchString;
        private readonly string passwordStrengthString;
        private readonly string passwordSetString;
        private readonly string passwordChangeString;

        public AppInfo AppInfo { get; } = AppInfo.Instance;
        public ADServices ADService { get; } = ADServices.Instance;

        private string _ValidationPassword;
        private string _Password;
        private string _ConfirmPassword;
        private string _ErrorMessage;
        private bool _EnableSubmitButton;
        private string _SetPasswordBoxTitle;

        /// <summary>
        /// Owns the two commands created in the constructor and is set to null once disposed.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed;

        public SystemSignInViewModel(PlayerSettings playerSettings) : base(playerSettings, "System_SignIn_Title", 
            "Login", false)
        {
            passwordMismatchString  = LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_PasswordMismatch");
            passwordStrengthString  = NonTranslatedStrings.System_SignIn_PasswordStrength;
            passwordSetString   = LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_PasswordSet");
            passwordChangeString = LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_PasswordChange");

            // Each entry is trimmed so spaces after the commas in the source list do not end up in
            // the label.
            foreach (var strength in NonTranslatedStrings.System_SignIn_PasswordStrengthList.Split(','))
                passwordStrength.Add(strength.Trim());

            // The title offers setting a password when none is stored and changing it otherwise;
            // it is recomputed after each successful update.
            SetPasswordBoxTitle = string.IsNullOrEmpty(ServiceManager.Reactiv.AdminPassword) ? passwordSetString : passwordChangeString;
            EnableSubmitButton = false;

            UpdatePasswordCommand = ReactiveCommand.CreateFromTask(async () =>
            {

                // The command is created without a canExecute observable, so this check is what
                // keeps a mismatched pair from being stored; on a mismatch the command does
                // nothing.
                if (Password == ConfirmPassword)
                {
                    ServiceManager.Reactiv.AdminPassword = Password;
                    SetPasswordBoxTitle = string.IsNullOrEmpty(Password) ? passwordSetString : passwordChangeString;
                    // Submit is disabled after saving because Password now equals the stored
                    // value, the same condition UpdateErrorMessage uses to disable it.
                    EnableSubmitButton = false;

                    string message = null;

                    // If clearing password
                    if (string.IsNullOrEmpty(Password))
                        message = LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_PasswordUpdated");
                    // If changing or setting
                    else
                        message = LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_PasswordUpdated") + "\n\n" +
                            LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_SettingsWillLock");

                    var msgService = Locator.Current.GetService<IStandardMessageBoxService>();

                    var svm = Locator.Current.GetService<SettingsViewModel>();
                    // Window closing is switched off while the awaited message box is open and
                    // switched back on once it is dismissed.
                    svm.SetWindowClosable(false);
                    await msgService.ShowMessageBoxAsync(message, StandardMessageBoxButton.OK, StandardMessageBoxImage.Information);
                    svm.SetWindowClosable(true);
                }
            }).DisposeWith(disposables);
            ValidatePasswordCommand = ReactiveCommand.CreateFromTask(async () =>
            {

                // A correct password unlocks admin settings and returns with no message box; only
                // a failed check reaches the dialog below.
                if (UserServices.Instance.ValidatePassword(ValidationPassword))
                {
                    AppInfo.IsAdminUnlocked = true;
                    return;
                }
                var msgService = Locator.Current.GetService<IStandardMessageBoxService>();
                var svm = Locator.Current.GetService<SettingsViewModel>();
                svm.SetWindowClosable(false);
                await msgService.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("System_SignIn_InvalidPassword"),
                    AppInfo.Instance.AppTitle, StandardMessageBoxButton.OK, StandardMessageBoxImage.Information);
                svm.SetWindowClosable(true);
            }).DisposeWith(disposables);


            this.WhenActivated((waDisposable) =>
            {
                // Have to do this so the activated scollviewer works correctly (no idea why at this stage, but the content gets cut off)
                Locator.Current.GetService<SystemSettingsViewModel>().ScrollBarVisibility = ScrollBarVisibility.Auto;

                Disposable.Create(() =>
                {

                }).DisposeWith(waDisposable);
            });
        }


        public string ValidationPassword
        {
            get => _ValidationPassword;
            set => this.RaiseAndSetIfChanged(ref _ValidationPassword, value);
        }

        public string Password
        {
            get => _Password;
            set
            {
                // UpdateErrorMessage runs after every assignment, even when RaiseAndSetIfChanged
                // finds the value unchanged.
                this.RaiseAndSetIfChanged(ref _Password, value);
                UpdateErrorMessage();
            }
        }

        public string ConfirmPassword
        {
            get => _ConfirmPassword;
            set 
            { 
                this.RaiseAndSetIfChanged(ref _ConfirmPassword, value);
                UpdateErrorMessage();
            }
        }

        public string ErrorMessage
        {
            get => _ErrorMessage;
            set => this.RaiseAndSetIfChanged(ref _ErrorMessage, value);

        }

        public bool EnableSubmitButton
        {
            get => _EnableSubmitButton;
            set => this.RaiseAndSetIfChanged(ref _EnableSubmitButton, value);
        }

        public string SetPasswordBoxTitle
        {
            get => _SetPasswordBoxTitle;
            set => this.RaiseAndSetIfChanged(ref _SetPasswordBoxTitle, value);
        }

        public ReactiveCommand<Unit, Unit> UpdatePasswordCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ValidatePasswordCommand { get; private set; }

        /// <summary>
        /// A mismatch shows the mismatch text and disables submit. A match shows the strength label
        /// and enables submit only when the password differs from the stored one, so resubmitting
        /// the current password stays disabled.
        /// </summary>
        private void UpdateErrorMessage()
        {
            if (Password != ConfirmPassword)
            {
                ErrorMessage = passwordMismatchString;
                EnableSubmitButton = false;
                return;
            }
            var strengthScore = CheckStrength(Password);

            var strengthMessage = passwordStrength[(int)strengthScore];

            ErrorMessage = passwordStrengthString + ": " + strengthMessage;
            EnableSubmitButton = Password != ServiceManager.Reactiv.AdminPassword;
        }
        /// <summary>
        /// Null or empty gives Blank and fewer than four characters gives VeryWeak. Otherwise there
        /// is one point each for length 8 or more, length 12 or more, a digit, both a lower- and an
        /// upper-case letter, and one of the listed symbols, for a total of 0 to 5 cast to
        /// PasswordScore. For example, "Abcdefgh1" (9 characters) earns points for length 8, the
        /// digit and mixed case, giving 3; "abcd" earns nothing, giving 0.
        /// </summary>
        static PasswordScore CheckStrength(string password)
        {
            int score = 0;

            if (password == null || password.Length == 0)
                return PasswordScore.Blank;

            if (password.Length < 4)
                return PasswordScore.VeryWeak;

            if (password.Length >= 8)
                score++; if (password.Length >= 12)
                score++;
            if (Regex.Match(password, @"[0-9]", RegexOptions.ECMAScript).Success)
                score++;
            if (Regex.Match(password, @"[a-z]", RegexOptions.ECMAScript).Success &&
              Regex.Match(password, @"[A-Z]", RegexOptions.ECMAScript).Success)
                score++;
            if (Regex.Match(password, @"[!,@,#,$,%,^,&,*,?,_,~,-,£,(,)]", RegexOptions.ECMAScript).Success)
                score++;

            return (PasswordScore)score;
        }

        /// <summary>
        /// The disposed flag makes the commands get released only once across repeated calls;
        /// base.Dispose is still called on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (disposables != null && !disposables.IsDisposed)
                        disposables.Dispose();

                    disposables = null;
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }

    }
}
