using System.Windows.Controls;

namespace Fennedor.Controls
{
    /// <summary>
    /// The launcher's web-link button: a plain button whose Loaded handlers (LauncherView,
    /// LauncherViewIwb) size it by the UI scale factor.
    /// </summary>
    public class AnimationButton : Button
    {
    }
}
