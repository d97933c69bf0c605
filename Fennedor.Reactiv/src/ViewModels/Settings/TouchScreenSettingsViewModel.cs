using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for touch and pen input (PlayerSettings): hide the pen cursor, how far a held
    /// item must move to come unpinned, and the distance that cancels a double tap as a drag.
    /// </summary>
    public class TouchScreenSettingsViewModel : SettingsSelectionBase
    {
        public TouchScreenSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "TouchScreen", "Touch", false)
        {
        }

        public bool HideStylusCursor
        {
            get => PlayerSettings.HideStylusCursor;
            set { PlayerSettings.HideStylusCursor = value; Store(); }
        }

        public double UnpinDeadBand
        {
            get => PlayerSettings.UnpinDeadBand;
            set { if (value >= 0) { PlayerSettings.UnpinDeadBand = value; Store(); } }
        }

        public double DoubleClickDragCancelThreshold
        {
            get => PlayerSettings.DoubleClickDragCancelThreshold;
            set { if (value >= 0) { PlayerSettings.DoubleClickDragCancelThreshold = value; Store(); } }
        }

        private void Store([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PlayerSettings.Save();
            this.RaisePropertyChanged(propertyName);
        }
    }
}
