using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Services.Licensing;
using wyDay.TurboActivate;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// Activation page of the activation wizard: holds the product key (typed in, or the trial key
    /// the portal sent) and activates it through the licensing library.
    /// </summary>
    public class ActivationViewModel : WizardViewModelBase, IEnableLogger
    {
        private string _LicenseKey;

        public string LicenseKey
        {
            get => _LicenseKey;
            set
            {
                this.RaiseAndSetIfChanged(ref _LicenseKey, value);
                SectionComplete = !string.IsNullOrWhiteSpace(value);
            }
        }

        public void SetLicenseKey(string key)
        {
            LicenseKey = key;
        }

        /// <summary>
        /// Saves the key and activates it on a worker thread, then reads the licence again. Success
        /// only when the licence check afterwards finds the suite activated.
        /// </summary>
        public Task<ActivationResultEnum> ActivateKeyAsync(string key, ActivationDialogViewModel.ActivationModels activationData)
        {
            return Task.Run(() =>
            {
                var licensing = Locator.Current.GetService<LicensingService>() ?? LicensingService.Instance;
                var ta = licensing.TurboActivateSuite;

                try
                {
                    if (string.IsNullOrWhiteSpace(key) || !ta.CheckAndSavePKey(key.Trim()))
                        return ActivationResultEnum.InvalidKey;

                    ta.Activate();
                }
                catch (InvalidProductKeyException)
                {
                    return ActivationResultEnum.InvalidKey;
                }
                catch (ActivationRefusedException ex)
                {
                    this.Log().Warn(ex, "Activation refused");
                    return ActivationResultEnum.ActivationRefused;
                }
                catch (EnableNetworkAdaptersException)
                {
                    return ActivationResultEnum.NetworkDisabled;
                }
                catch (AlreadyActivatedException)
                {
                }
                catch (TurboActivateException ex)
                {
                    this.Log().Warn(ex, "Activation failed");
                    return ActivationResultEnum.Failed;
                }

                bool activated = licensing.IsActivatedCheck();
                licensing.FireLicenseRefreshedObservable();
                return activated ? ActivationResultEnum.Success : ActivationResultEnum.Failed;
            });
        }
    }
}
