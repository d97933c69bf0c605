namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// Outcome of activating a product key (ActivationViewModel.ActivateKeyAsync).
    /// </summary>
    public enum ActivationResultEnum
    {
        Success,
        InvalidKey,
        KeyInUse,
        ActivationRefused,
        NetworkDisabled,
        Failed
    }

    /// <summary>
    /// Outcome of a deactivation, as the licence portal log records it.
    /// </summary>
    public enum DeactivateResultEnum
    {
        Success,
        InvalidKey,
        NotActivated,
        Failed
    }

    /// <summary>
    /// Maps a result to the text the wizard shows. Values not listed give "Unknown Error".
    /// </summary>
    public static class ActivationResultEnumExtension
    {
        public static string ToFriendlyString(this ActivationResultEnum me)
        {
            switch (me)
            {
                case ActivationResultEnum.Success:
                    return "Activation successful";
                case ActivationResultEnum.InvalidKey:
                    return "Licence key is Invalid";
                case ActivationResultEnum.KeyInUse:
                    return "Licence key is already in use";
                case ActivationResultEnum.ActivationRefused:
                    return "The activation server refused the activation";
                case ActivationResultEnum.NetworkDisabled:
                    return "The network adapters must be enabled";
                case ActivationResultEnum.Failed:
                    return "Activation failed";
                default:
                    return "Unknown Error";
            }
        }
    }
}
