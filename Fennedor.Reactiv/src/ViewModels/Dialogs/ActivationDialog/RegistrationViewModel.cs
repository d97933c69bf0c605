/*
 * Collects the contact details and an optional licence key for activation, and revalidates the
 * whole form whenever any field changes. Once every required field passes, it writes the values
 * both into the shared activation data and into the persisted PlayerSettings. The data-taking
 * constructor wires one subscription per input property, then prefills the fields from previously
 * saved settings, which itself triggers validation. CheckIfAllFieldsAreValid sets the per-field
 * flags and SectionComplete; WaitForKey later sends the collected activation data to request a
 * trial key. Company name and address are optional and never affect completeness.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Fennedor.Reactiv.ProxyClasses;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    using Splat;

    public class RegistrationViewModel : WizardViewModelBase
    {
        /// <summary>
        /// Shared activation data; its UserInfo is filled only when the form is complete, and it is
        /// what WaitForKey sends.
        /// </summary>
        private ActivationDialogViewModel.ActivationModels updatedActivationData;

        /// <summary>
        /// When true, a valid licence key becomes an extra requirement for completeness; otherwise
        /// the key is checked but has no effect on SectionComplete.
        /// </summary>
        private bool _UserHasLicenseKey = false;

        public bool UserHasLicenseKey
        {
            get => _UserHasLicenseKey;

            set
            {
                this.RaiseAndSetIfChanged(ref _UserHasLicenseKey, value);
            }
        }

        private bool _UserRedeemingOffer = false;

        public bool UserRedeemingOffer
        {
            get => _UserRedeemingOffer;

            set
            {
                this.RaiseAndSetIfChanged(ref _UserRedeemingOffer, value);
            }
        }

        /// <summary>
        /// Lets the view force revalidation when a field loses focus.
        /// </summary>
        public ReactiveCommand<Unit, Unit> LostFocusCommand { get; }

        private bool _LicenseIsValid = false;

        public bool LicenseIsValid
        {
            get => _LicenseIsValid;

            set
            {
                this.RaiseAndSetIfChanged(ref _LicenseIsValid, value);
            }
        }

        private string _LicenseKey;

        public string LicenseKey
        {
            get => _LicenseKey;

            set
            {
                this.RaiseAndSetIfChanged(ref _LicenseKey, value);
            }
        }

        private bool _FirstNameValid = false;

        public bool FirstNameValid
        {
            get => _FirstNameValid;

            set
            {
                this.RaiseAndSetIfChanged(ref _FirstNameValid, value);
            }
        }

        private string _FirstName;

        public string FirstName
        {
            get => _FirstName;

            set
            {
                this.RaiseAndSetIfChanged(ref _FirstName, value);
            }
        }

        private bool _LastNameValid = false;

        public bool LastNameValid
        {
            get => _LastNameValid;
            set
            {
                this.RaiseAndSetIfChanged(ref _LastNameValid, value);
            }
        }

        private string _LastName;

        public string LastName
        {
            get => _LastName;

            set
            {
                this.RaiseAndSetIfChanged(ref _LastName, value);
            }
        }

        private bool _EmailValid = false;

        public bool EmailValid
        {
            get => _EmailValid;

            set
            {
                this.RaiseAndSetIfChanged(ref _EmailValid, value);
            }
        }

        private string _Email;

        public string Email
        {
            get => _Email;

            set
            {
                this.RaiseAndSetIfChanged(ref _Email, value);
            }
        }

        private bool _VerifiedEmailValid = false;

        public bool VerifiedEmailValid
        {
            get => _VerifiedEmailValid;

            set
            {
                this.RaiseAndSetIfChanged(ref _VerifiedEmailValid, value);
            }
        }

        private string _VerifiedEmail;

        public string VerifiedEmail
        {
            get => _VerifiedEmail;

            set
            {
                this.RaiseAndSetIfChanged(ref _VerifiedEmail, value);
            }
        }

        private bool _PhoneValid = false;

        public bool PhoneValid
        {
            get => _PhoneValid;

            set
            {
                this.RaiseAndSetIfChanged(ref _PhoneValid, value);
            }
        }

        private string _Phone;

        public string Phone
        {
            get => _Phone;

            set
            {
                this.RaiseAndSetIfChanged(ref _Phone, value);
            }
        }

        private bool _UserAddressValid = false;

        public bool UserAddressValid
        {
            get => _UserAddressValid;

            set
            {
                this.RaiseAndSetIfChanged(ref _UserAddressValid, value);
            }
        }

        private string _UserAddress;

        public string UserAddress
        {
            get => _UserAddress;

            set
            {
                this.RaiseAndSetIfChanged(ref _UserAddress, value);
            }
        }

        private string _CompanyName;

        public string CompanyName
        {
            get => _CompanyName;

            set
            {
                this.RaiseAndSetIfChanged(ref _CompanyName, value);
            }
        }

        private string _CompanyAddress;

        public string CompanyAddress
        {
            get => _CompanyAddress;

            set
            {
                this.RaiseAndSetIfChanged(ref _CompanyAddress, value);
            }
        }

        /// <summary>
        /// Builds only the focus command; updatedActivationData, the property subscriptions and the
        /// prefill are not set up by this constructor.
        /// </summary>
        public RegistrationViewModel()
        {
            LostFocusCommand = ReactiveCommand.Create(() =>
            {
                CheckIfAllFieldsAreValid();
            }).DisposeWith(disposables);

        }

        public RegistrationViewModel(ActivationDialogViewModel.ActivationModels updatedActivationData)
        {
            this.updatedActivationData = updatedActivationData;

            // Starts incomplete; only CheckIfAllFieldsAreValid sets it true.
            SectionComplete = false;

            // Skip(1) drops the value WhenAnyValue emits on subscription, so wiring up does not
            // run validation on the still-empty form.
            this.WhenAnyValue(x => x.LicenseKey)
                .Skip(1)
                .Subscribe(x =>
                {
                    // Writing the formatted key back re-enters this subscription; the chain ends
                    // once the formatter returns the text it was given, since RaiseAndSetIfChanged
                    // raises nothing for an equal value.
                    this.LicenseKey = LicensingTools.FormatTextChangedText(x);
                    CheckIfAllFieldsAreValid();
                }).DisposeWith(disposables);

            this.WhenAnyValue(x => x.FirstName)
                         .Skip(1)
                         .Subscribe(x =>
                         {
                             CheckIfAllFieldsAreValid();
                         }).DisposeWith(disposables);

            this.WhenAnyValue(x => x.LastName)
                         .Skip(1)
                         .Subscribe(x =>
                         {
                             CheckIfAllFieldsAreValid();
                         }).DisposeWith(disposables);

            this.WhenAnyValue(x => x.Email)
                         .Skip(1)
                         .Subscribe(x =>
                         {
                             CheckIfAllFieldsAreValid();
                         }).DisposeWith(disposables);

            this.WhenAnyValue(x => x.VerifiedEmail)
                         .Skip(1)
                         .Subscribe(x =>
                         {
                             CheckIfAllFieldsAreValid();
                         }).DisposeWith(disposables);

            this.WhenAnyValue(x => x.Phone)
                         .Skip(1)
                         .Subscribe(x =>
                         {
                             CheckIfAllFieldsAreValid();
                         }).DisposeWith(disposables);

            this.WhenAnyValue(x => x.UserAddress)
                         .Skip(1)
                         .Subscribe(x =>
                         {
                             CheckIfAllFieldsAreValid();
                         }).DisposeWith(disposables);

            this.WhenAnyValue(x => x.CompanyName)
                         .Skip(1)
                         .Subscribe(x =>
                         {
                             CheckIfAllFieldsAreValid();
                         }).DisposeWith(disposables);

            this.WhenAnyValue(x => x.CompanyAddress)
                         .Skip(1)
                         .Subscribe(x =>
                         {
                             CheckIfAllFieldsAreValid();
                         }).DisposeWith(disposables);

            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            // The subscriptions above are already active, so each assignment below runs
            // CheckIfAllFieldsAreValid. With valid saved data the form becomes complete at the
            // UserAddress assignment, and that assignment and each later one save the settings
            // again.
            if (playerSettings.ActivationData != null && playerSettings.ActivationData.Data != null)
            {
                var activationData = playerSettings.ActivationData.Data;

                this.FirstName = activationData.ContactFirstName;
                this.RaisePropertyChanged(nameof(FirstName));
                this.LastName = activationData.ContactLastName;
                this.RaisePropertyChanged(nameof(LastName));
                this.Email = activationData.ContactEmail;
                this.RaisePropertyChanged(nameof(Email));
                // The confirmation field is seeded from the same saved email, so a valid saved
                // email also passes the match check.
                this.VerifiedEmail = activationData.ContactEmail;
                this.RaisePropertyChanged(nameof(VerifiedEmail));
                this.Phone = activationData.ContactPhone;
                this.RaisePropertyChanged(nameof(Phone));
                this.UserAddress = activationData.ContactAddress;
                this.RaisePropertyChanged(nameof(UserAddress));
                this.CompanyName = activationData.CompanyName;
                this.RaisePropertyChanged(nameof(CompanyName));
                this.CompanyAddress = activationData.CompanyAddress;
                this.RaisePropertyChanged(nameof(CompanyAddress));
            }
        }


        /// <summary>
        /// Recomputes every validity flag from the current field values, then derives
        /// SectionComplete, re-checking each field for blankness beside its flag. As an async void
        /// method it returns to its caller at the first await, before the settings save finishes,
        /// and callers cannot await it.
        /// </summary>
        public async void CheckIfAllFieldsAreValid()
        {
            LicenseIsValid = Validator.IsValidReactivLicence(LicenseKey);
            FirstNameValid = !string.IsNullOrWhiteSpace(FirstName);
            LastNameValid = !string.IsNullOrWhiteSpace(LastName);
            // Trimming writes Email back; when whitespace was actually removed this fires the
            // Email subscription, which runs this method again on the trimmed value before the
            // current call continues.
            this.Email = Email?.Trim();
            EmailValid = Validator.IsValidEmail(Email) && !string.IsNullOrWhiteSpace(Email);
            this.VerifiedEmail = VerifiedEmail?.Trim();
            VerifiedEmailValid = VerifiedEmail == this.Email && !string.IsNullOrWhiteSpace(VerifiedEmail);
            PhoneValid = Validator.IsPhoneNbr(Phone) && !string.IsNullOrWhiteSpace(Phone);
            UserAddressValid = !string.IsNullOrWhiteSpace(UserAddress);


            bool sectionComplete = true;

            // The licence key counts only when the user has said they have one; LicenseIsValid is
            // computed above either way.
            if (this.UserHasLicenseKey)
            {
                if (!LicenseIsValid || string.IsNullOrWhiteSpace(LicenseKey))
                {
                    sectionComplete = false;
                }
            }

            //check individual entries for a proper value like the phone number
            if (!FirstNameValid || string.IsNullOrWhiteSpace(FirstName))
            {
                sectionComplete = false;
            }

            if (!LastNameValid || string.IsNullOrWhiteSpace(LastName))
            {
                sectionComplete = false;
            }

            if (!EmailValid || string.IsNullOrWhiteSpace(Email))
            {
                sectionComplete = false;
            }

            if (!VerifiedEmailValid || string.IsNullOrWhiteSpace(VerifiedEmail))
            {
                sectionComplete = false;
            }

            if (!PhoneValid || string.IsNullOrWhiteSpace(Phone))
            {
                sectionComplete = false;
            }

            if (!UserAddressValid || string.IsNullOrWhiteSpace(UserAddress))
            {
                sectionComplete = false;
            }

            // Published before any data is written, so a view reacting to it sees completion
            // before the save below runs.
            this.SectionComplete = sectionComplete;

            if (sectionComplete)
            {
                var playerSettings = Locator.Current.GetService<PlayerSettings>();

                // save the data for when activation is needed
                this.updatedActivationData.UserInfo.ContactFirstName = playerSettings.ActivationData.Data.ContactFirstName = this.FirstName ?? string.Empty;
                this.updatedActivationData.UserInfo.ContactLastName = playerSettings.ActivationData.Data.ContactLastName = LastName ?? string.Empty;
                this.updatedActivationData.UserInfo.ContactEmail = playerSettings.ActivationData.Data.ContactEmail = Email ?? string.Empty;
                this.updatedActivationData.UserInfo.ContactAddress = playerSettings.ActivationData.Data.ContactAddress = UserAddress ?? string.Empty;
                this.updatedActivationData.UserInfo.ContactPhone = playerSettings.ActivationData.Data.ContactPhone = Phone ?? string.Empty;

                // Optional fields: a blank entry keeps whatever the settings already hold and
                // copies that into UserInfo. Example: the settings hold company "A" and the field
                // is blank, so UserInfo.CompanyName becomes "A"; with nothing saved it becomes
                // empty.
                if (!string.IsNullOrWhiteSpace(CompanyName))
                {
                    this.updatedActivationData.UserInfo.CompanyName = playerSettings.ActivationData.Data.CompanyName = CompanyName;
                }
                else
                {
                    this.updatedActivationData.UserInfo.CompanyName = playerSettings.ActivationData.Data.CompanyName ?? string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(CompanyAddress))
                {
                    this.updatedActivationData.UserInfo.CompanyAddress = playerSettings.ActivationData.Data.CompanyAddress = CompanyAddress;
                }
                else
                {
                    this.updatedActivationData.UserInfo.CompanyAddress = playerSettings.ActivationData.Data.CompanyAddress ?? string.Empty;
                }

                // Persists the contact details so a later construction can prefill them from
                // PlayerSettings.
                await playerSettings.SaveAsync();
            }
        }

        /// <summary>
        /// Runs the request on the thread pool and returns its result: redeemOffer true uses the
        /// offer-specific request, false (the default) SendForTrialKey. The initial Valid value is
        /// always replaced by one of the two results.
        /// </summary>
        public Task<TrialKeyResult> WaitForKey(bool redeemOffer = false)
        {
            return Task.Run(async () =>
            {
                var result = TrialKeyResult.Valid;

                if (redeemOffer)
                {
                    result = await EventLogHelper.Instance.SendForMivatixTrialKey(updatedActivationData);
                }
                else
                {
                    result = await EventLogHelper.Instance.SendForTrialKey(updatedActivationData);
                }

                return result;
            });
        }
    }
}
