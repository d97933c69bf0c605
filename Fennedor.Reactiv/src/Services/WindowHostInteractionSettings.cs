using Fennedor.Services;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Implements the interaction settings used by Reactiv's shared window host.
    /// </summary>
    public sealed class WindowHostInteractionSettings : IWindowHostInteractionSettings
    {
        private readonly PlayerSettings playerSettings;

        /// <summary>
        /// playerSettings may be null. The title-bar setting then falls back to the wall SKU check,
        /// which is false when AppInfo.Instance is null.
        /// </summary>
        public WindowHostInteractionSettings(PlayerSettings playerSettings)
        {
            this.playerSettings = playerSettings;
        }

        /// <summary>
        /// Gets whether double-clicking the title bar of owned windows should skip maximize.
        /// </summary>
        public bool DisableTitleBarDoubleClickMaximizeOnOwnedWindows => playerSettings?.DisableOwnedWindowTitleBarDoubleClickMaximize ?? (AppInfo.Instance != null && AppInfo.Instance.IsWallSku);

        /// <summary>
        /// Gets whether popouts should anchor messages to the last left-click that happened in the app.
        /// </summary>
        public bool AnchorMessageBoxesToLastClick => AppInfo.Instance != null && AppInfo.Instance.IsWallSku;
    }
}
