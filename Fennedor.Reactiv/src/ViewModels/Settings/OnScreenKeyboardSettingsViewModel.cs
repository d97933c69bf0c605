using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Settings
{
    /// <summary>
    /// Settings page for the on-screen keyboard: whether text fields open it
    /// (PlayerSettings.EnableOnScreenKeyboard, checked by OnScreenKeyboardService.ShowKeyboard)
    /// and its size (OnScreenKeyboardSizeMultiplier, the same value the keyboard's own size
    /// buttons set).
    /// </summary>
    public class OnScreenKeyboardSettingsViewModel : SettingsSelectionBase
    {
        public OnScreenKeyboardSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "OnScreenKeyboard", "Keyboard", false)
        {
        }

        public bool EnableOnScreenKeyboard
        {
            get => PlayerSettings.EnableOnScreenKeyboard;
            set
            {
                PlayerSettings.EnableOnScreenKeyboard = value;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }

        public bool LargeKeyboard
        {
            get => PlayerSettings.OnScreenKeyboardSizeMultiplier >= FloatingKeyboardViewModel.LargeSizeMult;
            set
            {
                PlayerSettings.OnScreenKeyboardSizeMultiplier = value ? FloatingKeyboardViewModel.LargeSizeMult : FloatingKeyboardViewModel.SmallSizeMult;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }
    }
}
