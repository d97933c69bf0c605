using System.Collections.ObjectModel;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The folders menu of the system settings (IWB): the local (public) folders and the OneDrive
    /// folders pages, listed by FolderSettingsViewModel.Pages.cs.
    /// </summary>
    public partial class FolderSettingsViewModel : SettingsSelectionBase
    {
        public FolderSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Folder", "Folder", false)
        {
            HasSubMenu = true;
            Views = new ObservableCollection<SettingsSelectionBase>();
            AddPages();
        }

        partial void AddPages();

        private void AddView(SettingsSelectionBase view)
        {
            if (view != null)
            {
                Views.Add(view);
            }
        }
    }
}
