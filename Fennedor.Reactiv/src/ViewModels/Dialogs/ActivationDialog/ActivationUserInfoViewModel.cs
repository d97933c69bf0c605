/*
 * Holds the contact and company details typed into the activation dialog, each raising a change
 * notification so bindings see every edit. No check here compares ContactEmail with VerifyEmail or
 * requires any field to be filled.
 */
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// The licensee's contact details entered during activation (ActivationUserInfoView); the
    /// trial key request sends the name and email.
    /// </summary>
    public class ActivationUserInfoViewModel : ReactiveObject
    {
        /// <summary>
        /// Every field starts null, not empty, until the view writes it.
        /// </summary>
        private string _ContactFirstName;
        private string _ContactLastName;
        private string _ContactEmail;
        private string _VerifyEmail;
        private string _ContactPhone;
        private string _ContactAddress;
        private string _CompanyName;
        private string _CompanyAddress;

        public string ContactFirstName { get => _ContactFirstName; set => this.RaiseAndSetIfChanged(ref _ContactFirstName, value); }
        public string ContactLastName { get => _ContactLastName; set => this.RaiseAndSetIfChanged(ref _ContactLastName, value); }
        public string ContactEmail { get => _ContactEmail; set => this.RaiseAndSetIfChanged(ref _ContactEmail, value); }
        public string VerifyEmail { get => _VerifyEmail; set => this.RaiseAndSetIfChanged(ref _VerifyEmail, value); }
        public string ContactPhone { get => _ContactPhone; set => this.RaiseAndSetIfChanged(ref _ContactPhone, value); }
        public string ContactAddress { get => _ContactAddress; set => this.RaiseAndSetIfChanged(ref _ContactAddress, value); }
        public string CompanyName { get => _CompanyName; set => this.RaiseAndSetIfChanged(ref _CompanyName, value); }
        public string CompanyAddress { get => _CompanyAddress; set => this.RaiseAndSetIfChanged(ref _CompanyAddress, value); }
    }
}
