using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Services
{
    /// <summary>
    /// Size and place of a hosted window. A zero Width or Height means no stored size.
    /// </summary>
    public class WindowPlacementSettings
    {
        public double Width { get; set; } = 800;

        public double Height { get; set; } = 600;

        public double MinWidth { get; set; }

        public double MinHeight { get; set; }

        public double Left { get; set; }

        public double Top { get; set; }
    }

    /// <summary>
    /// How WindowHostService builds and places a hosted window.
    /// </summary>
    public class WindowHostSettings : WindowPlacementSettings
    {
        public string Title { get; set; }

        public CharacterCasing TitleCharacterCasing { get; set; } = CharacterCasing.Normal;

        public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterOwner;

        public SizeToContent SizeToContent { get; set; } = SizeToContent.Manual;

        /// <summary>Positions are absolute screen positions even for an owned window.</summary>
        public bool UseAbsoluteScreenPositioning { get; set; }

        /// <summary>The window keeps its saved position, so it is not anchored to the trigger.</summary>
        public bool SaveWindowPosition { get; set; }

        /// <summary>When anchored to a trigger, centre over it instead of aligning the left edges.</summary>
        public bool CenterOverTriggerHorizontally { get; set; }

        /// <summary>Centre on the owner, sized to the owner's screen, on multi-monitor setups.</summary>
        public bool MultiMonitorCenterOnOwner { get; set; }

        public bool DefaultToCenter { get; set; }

        public bool ShowMinButton { get; set; } = true;

        public bool ShowMaxRestoreButton { get; set; } = true;

        public bool ShowCloseButton { get; set; } = true;

        public bool ShowFullScreenButton { get; set; }

        public bool DisableTitleBarDoubleClickMaximize { get; set; }

        public bool EnableEnhancedTouch { get; set; }
    }
}
