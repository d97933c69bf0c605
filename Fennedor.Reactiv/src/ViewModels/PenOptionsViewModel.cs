using System.Collections.ObjectModel;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The "Pen options" settings menu (PenOptionsView): a menu entry whose child page is the
    /// default pen and highlighter page. Written from its view (menu selection through
    /// SettingsSelectionBase) and its neighbouring settings menus.
    /// </summary>
    public class PenOptionsViewModel : SettingsSelectionBase
    {
        public PenOptionsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
            : base(playerSettings, "PenOptions", "DefaultPenIcon", true)
        {
            DefaultPen = new DefaultPenSettingsViewModel(playerSettings, windowManager, windowsDialogs);
            Views = new ObservableCollection<SettingsSelectionBase> { DefaultPen };
            HasSubMenu = true;
        }

        public DefaultPenSettingsViewModel DefaultPen { get; }
    }
}
