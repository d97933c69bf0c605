using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The pages of the settings menu, in menu order: user interface, device manager, display
    /// layout, system, Huddle feature, about, exit options.
    /// </summary>
    public partial class SettingsViewModel
    {
        partial void AddPages(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
        {
            // The user interface page is made here; its sub-pages look it up in the locator.
            UserInterface = Locator.Current.GetService<UserInterfaceSettingsViewModel>();
            if (UserInterface == null)
            {
                UserInterface = new UserInterfaceSettingsViewModel(playerSettings, windowManager, windowsDialogs);
                Locator.CurrentMutable.RegisterConstant(UserInterface);
            }

            AddView(UserInterface);
            AddView(DeviceManager);
            AddView(Displays);
            AddView(Locator.Current.GetService<SystemSettingsViewModel>());
            AddView(Locator.Current.GetService<HuddleFeatureSettingsViewModel>());
            AddView(Locator.Current.GetService<AboutSettingsViewModel>());
            AddView(Locator.Current.GetService<ExitApplicationOptionsViewModel>());
        }

        public UserInterfaceSettingsViewModel UserInterface { get; private set; }

        public DisplaySettingsViewModel Displays => Locator.Current.GetService<DisplaySettingsViewModel>();
    }
}
