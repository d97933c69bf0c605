using System.Collections.ObjectModel;
using System.Windows;
using ReactiveUI;
using Splat;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The settings window: its menu (Views) holds the user interface, device manager, display
    /// layout, system, help and software update pages; the selected page is CurrentSettingsView. Shown by the shell in a
    /// hosted window whose size and place come from, and go back to, PlayerSettings. Pages block
    /// closing with SetWindowClosable(false) while they run a task.
    /// </summary>
    public partial class SettingsViewModel : SettingsSelectionBase, IReactiveObject<bool>, IWindowHostSessionRequired, IWindowHostClosing
    {
        public const double DefaultWindowWidth = 1280;
        public const double DefaultWindowHeight = 800;

        public SettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
            : base(playerSettings, "Settings", "Settings", false)
        {
            HasSubMenu = true;

            // The window opens where it was last closed (SettingsView stores both on unload).
            var size = playerSettings.SettingsWindowSize;
            WindowWidth = size.Width > 0 ? size.Width : DefaultWindowWidth;
            WindowHeight = size.Height > 0 ? size.Height : DefaultWindowHeight;
            WindowLeft = playerSettings.SettingsWindowTopLeft.X;
            WindowTop = playerSettings.SettingsWindowTopLeft.Y;

            Views = new ObservableCollection<SettingsSelectionBase>();
            AddPages(playerSettings, windowManager, windowsDialogs);
            AddView(Locator.Current.GetService<HelpSettingsViewModel>() ?? new HelpSettingsViewModel(playerSettings));
            AddView(Locator.Current.GetService<SWUpdateViewModel>() ?? new SWUpdateViewModel(playerSettings));
        }

        /// <summary>
        /// Fills Views with the menu pages (SettingsViewModel.Pages.cs).
        /// </summary>
        partial void AddPages(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs);

        private void AddView(SettingsSelectionBase view)
        {
            if (view != null)
            {
                Views.Add(view);
            }
        }

        public DeviceManagerViewModel DeviceManager => Locator.Current.GetService<DeviceManagerViewModel>();

        /// <summary>
        /// The settings window's own floating keyboard (SettingsView hands it to the
        /// OnScreenKeyboardService).
        /// </summary>
        public FloatingKeyboardViewModel FloatingKeyboardViewModel { get; } = new FloatingKeyboardViewModel();

        public IWindowHostSession Session { get; set; }

        private double windowWidth;
        public double WindowWidth
        {
            get => windowWidth;
            set => this.RaiseAndSetIfChanged(ref windowWidth, value);
        }

        private double windowHeight;
        public double WindowHeight
        {
            get => windowHeight;
            set => this.RaiseAndSetIfChanged(ref windowHeight, value);
        }

        private double windowTop;
        public double WindowTop
        {
            get => windowTop;
            set => this.RaiseAndSetIfChanged(ref windowTop, value);
        }

        private double windowLeft;
        public double WindowLeft
        {
            get => windowLeft;
            set => this.RaiseAndSetIfChanged(ref windowLeft, value);
        }

        private bool collapseExitButton;
        public bool CollapseExitButton
        {
            get => collapseExitButton;
            set => this.RaiseAndSetIfChanged(ref collapseExitButton, value);
        }

        private bool windowClosable = true;
        /// <summary>
        /// False while a page runs something that must not be cut off; the window then refuses
        /// to close (close button, Escape, forced close).
        /// </summary>
        public bool WindowClosable
        {
            get => windowClosable;
            private set => this.RaiseAndSetIfChanged(ref windowClosable, value);
        }

        public void SetWindowClosable(bool closable)
        {
            WindowClosable = closable;
        }

        /// <summary>
        /// Closes the settings window, unless a page has made it unclosable.
        /// </summary>
        public void CloseSession()
        {
            if (WindowClosable && Session != null && !Session.IsClosed)
            {
                Session.Close(true);
            }
        }

        public bool Closing()
        {
            return WindowClosable;
        }
    }
}
