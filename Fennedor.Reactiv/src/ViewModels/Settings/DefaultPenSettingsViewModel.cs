/*
 * Exposes the default pen and highlighter colour and size of the settings as bindable properties;
 * each accepted set writes the value, saves all settings at once and raises the change for that
 * property.
 */
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for the pen and highlighter a new whiteboard starts with: colour and size,
    /// stored in PlayerSettings (DefaultPen*/DefaultHighlighter* Scribble).
    /// </summary>
    public class DefaultPenSettingsViewModel : SettingsSelectionBase
    {
        public DefaultPenSettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
            : base(playerSettings, "DefaultPen", "DefaultPenIcon", true)
        {
        }

        public string PenColor
        {
            get => PlayerSettings.DefaultPenColorScribble;
            set { PlayerSettings.DefaultPenColorScribble = value; Store(); }
        }

        public double PenSize
        {
            get => PlayerSettings.DefaultPenSizeScribble;
            // Sizes of zero or below are dropped: setting -2 keeps the old size, saves nothing and
            // raises no change.
            set { if (value > 0) { PlayerSettings.DefaultPenSizeScribble = value; Store(); } }
        }

        public string HighlighterColor
        {
            get => PlayerSettings.DefaultHighlighterColorScribble;
            set { PlayerSettings.DefaultHighlighterColorScribble = value; Store(); }
        }

        public double HighlighterSize
        {
            get => PlayerSettings.DefaultHighlighterSizeScribble;
            set { if (value > 0) { PlayerSettings.DefaultHighlighterSizeScribble = value; Store(); } }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property, so a set of PenColor raises PenColor
        /// after the save.
        /// </summary>
        private void Store([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PlayerSettings.Save();
            this.RaisePropertyChanged(propertyName);
        }
    }
}
