/*
 * Three view models specialise the licensing base by passing it the player settings, a fixed
 * application ID, two setting-name strings and false. Only the offline-activation one adds state:
 * an IsEditable flag that starts true.
 */
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    public class LicensingScribbleViewModel : LicensingViewModel
    {
        public LicensingScribbleViewModel(PlayerSettings playerSettings) : base(playerSettings, AppID.Scribble,
            "ScibbleLicense", "KeyVariant", false)
        {
        }
    }

    public class OfflineActivationDialogViewModel : LicensingViewModel
    {
        public OfflineActivationDialogViewModel(PlayerSettings playerSettings) : base(playerSettings, AppID.Suite,
            "ProductLicense", "KeyVariant", false)
        {
        }

        private bool _IsEditable = true;

        public bool IsEditable
        {
            get => _IsEditable;
            // RaiseAndSetIfChanged notifies bindings only when the new value differs, so repeating
            // the same value raises no event.
            set => this.RaiseAndSetIfChanged(ref _IsEditable, value);
        }

    }
    public class LicensingStageViewModel : LicensingViewModel
    {
        public LicensingStageViewModel(PlayerSettings playerSettings) : base(playerSettings, AppID.Stage,
            "ProductLicense", "KeyVariant", false)
        {
        }
    }
}
