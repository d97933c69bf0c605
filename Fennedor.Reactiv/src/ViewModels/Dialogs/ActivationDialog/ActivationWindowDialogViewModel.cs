/*
 * Runs the activation dialog as a state machine that shows one wizard page view model at a time in
 * CurrentView and sets up the two navigation buttons for each page. The constructor copies saved
 * contact details from PlayerSettings into the shared activation data, builds the pages and enters
 * UpdatePending, which waits for the update check and then moves to Language. Btn1Command and
 * Btn2Command call UpdateState with the current state and Backward or Forward. Setup, the default,
 * lays out a page, Forward moves on, and Backward pops the breadcrumb stack. Each page's
 * SectionComplete is mirrored into NextEnabled, and pressing forward on Complete raises
 * ActivationCompleted.
 */
using DynamicData.Binding;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.ProxyClasses;
using Fennedor.Services;
using Splat;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// Creates its own page view models, and Dispose releases them together with its subscriptions
    /// and two of the button objects.
    /// </summary>
    public class ActivationWindowDialogViewModel : ReactiveObject, IDisposable
    {
        bool _ActivationWindowIsBusy;
        /// <summary>
        /// Set to true only when the Complete page is laid out, before the user presses done. It
        /// has a private setter and raises no change notification.
        /// </summary>
        public bool ActivationWizardCompleted { get; private set; }
        /// <summary>
        /// Set to true for the update check and while a key request is running. Every page setup
        /// sets it back to false so the page can be used.
        /// </summary>
        public bool ActivationWindowIsBusy { get => _ActivationWindowIsBusy; set => this.RaiseAndSetIfChanged(ref _ActivationWindowIsBusy, value); }

        /// <summary>
        /// Raised only by a Forward press while the state is Complete.
        /// </summary>
        public event EventHandler ActivationCompleted;

        /// <summary>
        /// Holds the three subscriptions to the wizard-choice advance commands. Clear disposes
        /// them, and each leaving route calls it first, so returning to WizardChoice later does not
        /// stack duplicate handlers.
        /// </summary>
        private System.Reactive.Disposables.CompositeDisposable advanceCommandDisp = new System.Reactive.Disposables.CompositeDisposable();

        UpdatePendingViewModel updateVm;
        WizardViewModelBase currentView;
        public WizardViewModelBase CurrentView { get => currentView; set => this.RaiseAndSetIfChanged(ref currentView, value); }

        bool _ShowBtn1;
        bool _ShowBtn2;
        ActivationNavBtn _Btn1Content;
        ActivationNavBtn _Btn2Content;
        /// <summary>
        /// Shared button contents. The Language setup and Registration's back button create new
        /// ActivationNavBtn instances instead of reusing these.
        /// </summary>
        ActivationNavBtn backBtn = new ActivationNavBtn(ReactivIconKind.ChevronLeftBox);
        ActivationNavBtn forwardBtn = new ActivationNavBtn(ReactivIconKind.ChevronRightBox);
        ActivationNavBtn activateBtn = new ActivationNavBtn("Activate");
        ActivationNavBtn getKeyBtn = new ActivationNavBtn("GetKey");
        ActivationNavBtn doneBtn = new ActivationNavBtn(ReactivIconKind.CheckBox);

        /// <summary>
        /// Button visibility is set on every page setup. For example, Language and Complete hide
        /// Btn1, and WizardChoice hides Btn2.
        /// </summary>
        public bool ShowBtn1 { get => _ShowBtn1; set => this.RaiseAndSetIfChanged(ref _ShowBtn1, value); }
        public bool ShowBtn2 { get => _ShowBtn2; set => this.RaiseAndSetIfChanged(ref _ShowBtn2, value); }
        public ActivationNavBtn Btn1Content { get => _Btn1Content; set => this.RaiseAndSetIfChanged(ref _Btn1Content , value); }
        public ActivationNavBtn Btn2Content { get => _Btn2Content; set => this.RaiseAndSetIfChanged(ref _Btn2Content, value); }
        bool _NextEnabled;
        /// <summary>
        /// Follows the SectionComplete value of the page set in CurrentView, through the
        /// subscription made in ResetCompletedDisposable.
        /// </summary>
        public bool NextEnabled
        {
            get => _NextEnabled; set => this.RaiseAndSetIfChanged(ref _NextEnabled, value);
        }
        /// <summary>
        /// Btn1Command always sends Backward and Btn2Command always sends Forward. The state they
        /// act on is read from currentState when the command runs.
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> Btn1Command { get; }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> Btn2Command { get; }

        /// <summary>
        /// Shared by redeemOfferVm and registrationVm through their constructors, and passed to
        /// ActivateKeyAsync, so values entered on one page are seen by the activation call.
        /// </summary>
        ActivationDialogViewModel.ActivationModels activationData;
        ActivationViewModel activationVm;
        RegistrationViewModel registrationVm;
        CompleteViewModel completeVm;
        RedeemOfferViewModel redeemOfferVm;
        LanguageSelectorViewModel languageVm;
        ActivationWizardChoiceViewModel activationChoice;

        /// <summary>
        /// Each forward move pushes the state being left, and Backward pops it to return. After
        /// Language, WizardChoice, RedeemOffer and Registration, the stack holds RedeemOffer on top
        /// of WizardChoice and Language, so Back from Registration returns to RedeemOffer.
        /// UpdatePending clears the stack.
        /// </summary>
        Stack<State> breadCrumbList = new Stack<State>();

        /// <summary>
        /// The state the navigation commands act on. Transitions set it before calling UpdateState
        /// again with the Setup substate.
        /// </summary>
        State currentState;
        /// <summary>
        /// The current page's SectionComplete subscription. It is replaced each time a page is laid
        /// out.
        /// </summary>
        System.IDisposable sectionCompleteDisp;

        public ActivationWindowDialogViewModel()
        {
            // Needs PlayerSettings registered with the Splat locator, because its ActivationData
            // is read right away.
            var settings = Splat.Locator.Current.GetService<Fennedor.Reactiv.PlayerSettings>();

            activationData = new ActivationDialogViewModel.ActivationModels();

            activationData.UserInfo = Splat.Locator.Current.GetService<ActivationUserInfoViewModel>();
            activationData.DealerInfo = Splat.Locator.Current.GetService<ActivationDealerInfoViewModel>();
            activationData.SystemInfo = Splat.Locator.Current.GetService<ActivationSystemInfoViewModel>();
            activationData.CouponInfo = Splat.Locator.Current.GetService<ActivationRedeemCouponViewModel>();
            activationData.GetKeyViewModel = Splat.Locator.Current.GetService<ActivationGetKeyViewModel>();

            // put the recovered settings back into activationData
            activationData.UserInfo.ContactFirstName = settings.ActivationData.Data.ContactFirstName;
            activationData.UserInfo.ContactLastName = settings.ActivationData.Data.ContactLastName;
            activationData.UserInfo.ContactEmail = settings.ActivationData.Data.ContactEmail;
            // VerifyEmail gets the same saved address, so the email confirmation already matches
            // on a return visit.
            activationData.UserInfo.VerifyEmail = settings.ActivationData.Data.ContactEmail;
            activationData.UserInfo.ContactPhone = settings.ActivationData.Data.ContactPhone;
            activationData.UserInfo.ContactAddress = settings.ActivationData.Data.ContactAddress;
            activationData.UserInfo.CompanyName = settings.ActivationData.Data.CompanyName;
            activationData.UserInfo.CompanyAddress = settings.ActivationData.Data.CompanyAddress;

            // set up UI items to default values.
            Btn1Content = backBtn;
            Btn2Content = forwardBtn;

            // more UI SETUP
            Btn1Command = ReactiveCommand.Create(() => UpdateState(currentState, Substate.Backward));
            Btn2Command = ReactiveCommand.Create(() => UpdateState(currentState, Substate.Forward));
            updateVm = new UpdatePendingViewModel();
            languageVm = new LanguageSelectorViewModel();
            activationChoice = new ActivationWizardChoiceViewModel();
            // Built after activationData has been filled, because these pages receive the shared
            // object in their constructors.
            redeemOfferVm = new RedeemOfferViewModel(activationData);
            registrationVm = new RegistrationViewModel(activationData);
            activationVm = new ActivationViewModel();
            completeVm = new CompleteViewModel();

            // set the current state and page
            currentState = State.UpdatePending;
            // UpdateState is async void, so this call returns at its first await and the
            // constructor finishes while the update check is still running.
            UpdateState(State.UpdatePending);
        }

        /// <summary>
        /// Resolves the dialog service and a new error view model inside Task.Run. Awaiting the
        /// returned task waits until the dialog closes. A null or whitespace URL becomes an empty
        /// string, and the dialog result is not used.
        /// </summary>
        public Task ShowErrorDialog(string popupText, string errorURL = null)
        {
            return Task.Run(async () =>
            {
                var standardMessageBox = Splat.Locator.Current.GetService<IDialogHostService>();

                var errorVm = Splat.Locator.Current.GetService<ActivationErrorViewModel>();
                errorVm.PopupText = popupText; 
                errorVm.ErrorURL = String.IsNullOrWhiteSpace(errorURL) ? "" : errorURL;
                StandardMessageBoxResult result = await standardMessageBox.ShowDialogAsync<StandardMessageBoxResult>(errorVm);
            });
        }

        /// <summary>
        /// Lays out the page for a state when substate is Setup, or handles a button press when it
        /// is Forward or Backward. Transitions update currentState and the breadcrumb stack, then
        /// call this method again with Setup. Because the method is async void, callers never wait
        /// for it.
        /// </summary>
        private async void UpdateState(State state, Substate substate = Substate.Setup)
        {
            switch (state)
            {
                case State.UpdatePending:
                    {
                        // Starting over clears both path flags and the breadcrumb history, so no
                        // earlier choice carries into this run.
                        registrationVm.UserRedeemingOffer = false;
                        registrationVm.UserHasLicenseKey = false;
                        breadCrumbList.Clear();
                        ActivationWindowIsBusy = true;
                        CurrentView = updateVm;
                        // The dialog stays busy on the update page until the check returns, then
                        // moves on to Language.
                        await updateVm.CheckOrRunUpdate();

                        currentState = State.Language;
                        UpdateState(currentState);
                        break;
                    }
                case State.Language:
                    {
                        switch (substate)
                        {
                            // The default branch handles Setup. Only the forward button is shown,
                            // so Backward is not offered here.
                            default:
                                sectionCompleteDisp?.Dispose();
                                ShowBtn1 = false;
                                ShowBtn2 = true;
                                Btn2Content = new ActivationNavBtn(ReactivIconKind.ChevronRightBox);
                                ResetCompletedDisposable(languageVm);
                                CurrentView = languageVm;
                                ActivationWindowIsBusy = false;
                                break;
                            case Substate.Forward:
                                breadCrumbList.Push(currentState);
                                currentState = State.WizardChoice;
                                UpdateState(State.WizardChoice);
                                break;
                            case Substate.Backward:
                                currentState = breadCrumbList.Pop();
                                UpdateState(currentState);
                                break;
                        }
                        break;
                    }
                case State.WizardChoice:
                    {
                        switch (substate)
                        {
                            default:
                                {
                                    // Coming back to the choice page clears both path flags, so
                                    // Registration later sees only the new choice.
                                    registrationVm.UserRedeemingOffer = false;
                                    registrationVm.UserHasLicenseKey = false;
                                    sectionCompleteDisp?.Dispose();
                                    activationChoice.SectionComplete = false;
                                    Btn1Content = backBtn;
                                    ShowBtn1 = true;
                                    ShowBtn2 = false;

                                    // Each handler clears advanceCommandDisp first, which removes
                                    // all three subscriptions before it navigates away.
                                    activationChoice.AdvanceGetKeyCommand.Subscribe(x =>
                                    {
                                        advanceCommandDisp?.Clear();
                                        breadCrumbList.Push(currentState);
                                        currentState = State.Registration;
                                        UpdateState(currentState);
                                    }).DisposeWith(advanceCommandDisp);

                                    activationChoice.AdvanceExistingKeyCommand.Subscribe(x =>
                                    {
                                        advanceCommandDisp?.Clear();
                                        // The existing-key route sets UserHasLicenseKey. This
                                        // makes Registration show Activate, and its Forward
                                        // activates the key directly.
                                        registrationVm.UserHasLicenseKey = true;
                                        breadCrumbList.Push(currentState);
                                        currentState = State.Registration;
                                        UpdateState(currentState);
                                    }).DisposeWith(advanceCommandDisp);

                                    // The redeem route goes to RedeemOffer, whose setup sets
                                    // UserRedeemingOffer.
                                    activationChoice.AdvanceRedeemCommand.Subscribe(x =>
                                    {
                                        advanceCommandDisp?.Clear();
                                        breadCrumbList.Push(currentState);
                                        currentState = State.RedeemOffer;
                                        UpdateState(currentState);
                                    }).DisposeWith(advanceCommandDisp);

                                    ResetCompletedDisposable(activationChoice);
                                    CurrentView = activationChoice;
                                    ActivationWindowIsBusy = false;
                                    break;
                                }
                            // Btn2 is hidden on this page, so it can only be left through the
                            // three choice commands or Backward.
                            case Substate.Forward:
                                {
                                    break;
                                }
                            case Substate.Backward:
                                {
                                    // The advance subscriptions are dropped before leaving, so
                                    // they cannot fire while another page is shown.
                                    advanceCommandDisp?.Clear();
                                    currentState = breadCrumbList.Pop();
                                    UpdateState(currentState);
                                    break;
                                }
                        }
                        break;
                    }
                case State.RedeemOffer:
                    {
                        switch (substate)
                        {
                            default:
                                {
                                    sectionCompleteDisp?.Dispose();
                                    // Set on entry and cleared only by Backward. It stays set
                                    // through Registration, where it is passed to WaitForKey.
                                    registrationVm.UserRedeemingOffer = true;
                                    redeemOfferVm.SectionComplete = false;
                                    // The hardware list is reloaded on each visit to this page.
                                    redeemOfferVm.RefreshAvailableHardware();
                                    ShowBtn1 = true;
                                    ShowBtn2 = true;
                                    Btn1Content = backBtn;
                                    Btn2Content = forwardBtn;
                                    ResetCompletedDisposable(redeemOfferVm);
                                    CurrentView = redeemOfferVm;
                                    ActivationWindowIsBusy = false;
                                    break;
                                }
                            case Substate.Forward:
                                {
                                    breadCrumbList.Push(currentState);
                                    currentState = State.Registration;
                                    UpdateState(currentState);
                                    break;
                                }
                            case Substate.Backward:
                                {
                                    registrationVm.UserRedeemingOffer = false;
                                    currentState = breadCrumbList.Pop();
                                    UpdateState(currentState);
                                    break;
                                }
                        }
                        break;
                    }
                case State.Registration:
                    {
                        switch (substate)
                        {
                            default:
                                sectionCompleteDisp?.Dispose();
                                registrationVm.SectionComplete = false;
                                // Re-runs the field check right after SectionComplete is cleared,
                                // because the fields may already hold the contact details restored
                                // in the constructor.
                                registrationVm.CheckIfAllFieldsAreValid();
                                ShowBtn1 = true;
                                ShowBtn2 = true;
                                Btn1Content = new ActivationNavBtn(ReactivIconKind.ChevronLeftBox);
                                // The forward button reads Activate when the user already has a
                                // key, and GetKey otherwise.
                                if (registrationVm.UserHasLicenseKey)
                                {
                                    Btn2Content = activateBtn;
                                }
                                else
                                {
                                    Btn2Content = getKeyBtn;
                                }
                                ResetCompletedDisposable(registrationVm);
                                CurrentView = registrationVm;
                                ActivationWindowIsBusy = false;
                                break;
                            case Substate.Forward:
                                {
                                    // The dialog is marked busy and a 250 ms pause runs before the
                                    // key request starts.
                                    ActivationWindowIsBusy = true;
                                    await Task.Delay(250);
                                    if (registrationVm.UserHasLicenseKey)
                                    {
                                        // With an existing key, the key is activated here and the
                                        // Activation page is skipped. On success the state moves
                                        // straight to Complete.
                                        var activationResult = await activationVm.ActivateKeyAsync(registrationVm.LicenseKey, activationData);
                                        if (activationResult == ActivationResultEnum.Success)
                                        {
                                            breadCrumbList.Push(currentState);
                                            currentState = State.Complete;
                                        }
                                        else if (activationResult == ActivationResultEnum.KeyInUse)
                                        {
                                            // KeyInUse shows a localized message together with an
                                            // error URL. The state stays at Registration.
                                            await ShowErrorDialog(LocalizationProviderHelper.GetLocalizedValue<string>("Activation_KeyInUse"), "https://licensing.example/manage-license/");
                                            ActivationWindowIsBusy = false;
                                        }
                                        else
                                        {
                                            await ShowErrorDialog(activationResult.ToFriendlyString());
                                            ActivationWindowIsBusy = false;
                                        }
                                    }
                                    else
                                    {
                                        // Without a key, a trial key is requested. The redeeming
                                        // flag is passed on so the request can tell an offer
                                        // redemption apart.
                                        var getTrialKeyResult = await registrationVm.WaitForKey(registrationVm.UserRedeemingOffer);
                                        if (getTrialKeyResult == TrialKeyResult.Valid)
                                        {
                                            // The trial key is copied into activationVm so the
                                            // Activation page activates that key.
                                            activationVm.SetLicenseKey(activationData.GetKeyViewModel.TrialKey);
                                            breadCrumbList.Push(currentState);
                                            currentState = State.Activation;
                                        }
                                        else
                                        {
                                            var messageBox = Splat.Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>();

                                            await messageBox.ShowMessageBoxAsync(getTrialKeyResult.ToFriendlyString(), "Error", true);
                                            ActivationWindowIsBusy = false;
                                            // Returns early, so the page stays as it is and
                                            // UpdateState is not called.
                                            return;
                                        }
                                    }

                                    // Reached after success, when currentState has moved on. It is
                                    // also reached after a failed existing-key activation;
                                    // currentState is still Registration then, so the Registration
                                    // page is laid out again.
                                    UpdateState(currentState);
                                    break;
                                }
                            case Substate.Backward:
                                {
                                    currentState = breadCrumbList.Pop();
                                    UpdateState(currentState);
                                    break;
                                }
                        }
                        break;
                    }
                case State.Activation:
                    {
                        switch (substate)
                        {
                            default:
                                sectionCompleteDisp?.Dispose();
                                ShowBtn1 = true;
                                ShowBtn2 = true;
                                Btn1Content = backBtn;
                                Btn2Content = activateBtn;
                                ResetCompletedDisposable(activationVm);
                                CurrentView = activationVm;
                                ActivationWindowIsBusy = false;
                                break;
                            case Substate.Forward:
                                {
                                    ActivationWindowIsBusy = true;
                                    // Activates the key held by activationVm, which is the trial
                                    // key set when Registration moved forward.
                                    ActivationResultEnum result = await activationVm.ActivateKeyAsync(activationVm.LicenseKey, activationData);
                                    if (result == ActivationResultEnum.Success)
                                    {
                                        breadCrumbList.Push(currentState);
                                        currentState = State.Complete;
                                        UpdateState(State.Complete);
                                    }
                                    else
                                    {
                                        // On failure the dialog stays on the Activation page and
                                        // is no longer busy while the message box is shown.
                                        ActivationWindowIsBusy = false;
                                        var messageBox = Splat.Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>();
                                        await messageBox.ShowMessageBoxAsync(result.ToFriendlyString(), "Error", true);
                                    }
                                    break;
                                }
                            case Substate.Backward:
                                {
                                    currentState = breadCrumbList.Pop();
                                    UpdateState(currentState);
                                    break;
                                }
                        }
                        break;
                    }
                case State.Complete:
                    {
                        switch (substate)
                        {
                            case Substate.Forward:
                                {
                                    // Done on the Complete page only raises the event. This method
                                    // does not close or dispose anything.
                                    ActivationCompleted?.Invoke(this, EventArgs.Empty);
                                    break;
                                }
                            case Substate.Backward:
                                {
                                    // Btn1 is hidden on Complete, so Backward does nothing here.
                                    break;
                                }
                            default:
                                {
                                    sectionCompleteDisp?.Dispose();
                                    ShowBtn1 = false;
                                    ShowBtn2 = true;
                                    Btn2Content = doneBtn;
                                    ActivationWizardCompleted = true;
                                    ResetCompletedDisposable(completeVm);
                                    CurrentView = completeVm;
                                    ActivationWindowIsBusy = false;
                                    break;
                                }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Replaces the SectionComplete subscription with one on the given page. WhenAnyValue emits
        /// the current value at once, so NextEnabled is correct on arrival. For example,
        /// CompleteViewModel starts with SectionComplete true, so NextEnabled becomes true
        /// immediately.
        /// </summary>
        private void ResetCompletedDisposable(WizardViewModelBase vm)
        {
            sectionCompleteDisp?.Dispose();
            sectionCompleteDisp = vm.WhenAnyValue(x => x.SectionComplete).Subscribe(isComplete =>
            {
                NextEnabled = isComplete;
            });
        }

        /// <summary>
        /// Subscriptions are released first, so no handler reacts while the pages it watches are
        /// being disposed.
        /// </summary>
        public void Dispose()
        {
            sectionCompleteDisp?.Dispose();
            advanceCommandDisp?.Dispose();
            updateVm.Dispose();
            languageVm.Dispose();
            activationChoice.Dispose();
            redeemOfferVm.Dispose();
            registrationVm.Dispose();
            activationVm.Dispose();
            completeVm.Dispose();
            activateBtn.Dispose();
            getKeyBtn.Dispose();
        }

        /// <summary>
        /// Listed in the order the wizard normally moves forward. RedeemOffer and Activation are
        /// visited only on some routes.
        /// </summary>
        enum State
        {
            UpdatePending,
            Language,
            WizardChoice,
            RedeemOffer,
            Registration,
            Activation,
            Complete
        }

        /// <summary>
        /// Setup is the default argument of UpdateState and lays out a page. Forward and Backward
        /// come from the two navigation commands.
        /// </summary>
        enum Substate
        {
            Setup,
            Forward,
            Backward
        }
    }
}
