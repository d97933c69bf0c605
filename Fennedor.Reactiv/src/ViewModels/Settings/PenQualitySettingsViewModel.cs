using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for ink smoothing: how many Bezier steps a pen stroke is fitted with
    /// (PlayerSettings.BezierSteps; 0 turns smoothing off).
    /// </summary>
    public class PenQualitySettingsViewModel : SettingsSelectionBase
    {
        public PenQualitySettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "PenQuality", "InputToolIcon", true)
        {
        }

        public int BezierSteps
        {
            get => PlayerSettings.BezierSteps;
            set
            {
                if (value < 0)
                    return;
                PlayerSettings.BezierSteps = value;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }
    }
}
