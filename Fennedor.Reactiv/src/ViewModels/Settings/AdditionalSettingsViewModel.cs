using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page with further options: where the pen toolbar opens relative to the touch
    /// point (PlayerSettings.ToolbarOffset, in physical pixels, read by the whiteboard and
    /// annotation views on the Wall SKU), and whether the full screen toggle is offered
    /// (off in kiosk mode).
    /// </summary>
    public class AdditionalSettingsViewModel : SettingsSelectionBase
    {
        public enum ToolBarOffSetOptions
        {
            None,
            Landscape,
            Portrait
        }

        /// <summary>
        /// The offsets the three options store. A portrait display is narrower, so the toolbar
        /// keeps further from the hand there.
        /// </summary>
        public const double NoOffset = 0;
        public const double LandscapeOffset = 100;
        public const double PortraitOffset = 200;

        public AdditionalSettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
            : base(playerSettings, "AdditionalSettings", "AdditionalSettingsIcon", true)
        {
        }

        public ToolBarOffSetOptions OffSetOption
        {
            get
            {
                double offset = PlayerSettings.ToolbarOffset;
                if (offset >= PortraitOffset)
                    return ToolBarOffSetOptions.Portrait;
                if (offset >= LandscapeOffset)
                    return ToolBarOffSetOptions.Landscape;
                return ToolBarOffSetOptions.None;
            }
            set
            {
                PlayerSettings.ToolbarOffset = value == ToolBarOffSetOptions.Portrait ? PortraitOffset
                    : value == ToolBarOffSetOptions.Landscape ? LandscapeOffset
                    : NoOffset;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }

        private bool fullScreenToggleEnabled = true;
        public bool FullScreenToggleEnabled
        {
            get => fullScreenToggleEnabled;
            set => this.RaiseAndSetIfChanged(ref fullScreenToggleEnabled, value);
        }
    }
}
