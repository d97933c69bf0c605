using System.Collections.Generic;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for the size of the user interface: the stored PlayerSettings.UIScaleFactor
    /// (read by the views as they load, so a change shows on the next window or page).
    /// </summary>
    public class UIScaleSettingsViewModel : SettingsSelectionBase
    {
        public static readonly IReadOnlyList<double> ScaleOptions = new[] { 0.75, 1.0, 1.25, 1.5, 1.75, 2.0 };

        public UIScaleSettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
            : base(playerSettings, "UIScale", "UIScaleIcon", true)
        {
        }

        public IReadOnlyList<double> Options => ScaleOptions;

        public double ScaleFactor
        {
            get => PlayerSettings.UIScaleFactor;
            set
            {
                if (value <= 0 || PlayerSettings.UIScaleFactor == value)
                    return;
                PlayerSettings.UIScaleFactor = value;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }
    }
}
