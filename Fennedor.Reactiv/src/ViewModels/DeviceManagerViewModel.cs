using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Settings;
using Fennedor.Reactiv.ViewModels.Settings.HuddleSettings;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The device manager menu of the settings window: capture inputs, conference cameras,
    /// graphics card, projectors, touch screen, the display's OSD menu (IWB) and Windows. Other code opens it on one of these pages by setting
    /// CurrentSettingsView (e.g. the library's device tab opens the capture inputs).
    /// </summary>
    public partial class DeviceManagerViewModel : SettingsSelectionBase
    {
        private CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed;

        public DeviceManagerViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "DeviceManager", "DeviceManagerIcon", true)
        {
            HasSubMenu = true;

            Views = new ObservableCollection<SettingsSelectionBase>();
            AddPages();
            AddView(Locator.Current.GetService<TouchScreenSettingsViewModel>() ?? new TouchScreenSettingsViewModel(playerSettings));
            // The display's OSD menu is offered where its serial link is set up (IWB SKUs).
            if (Locator.Current.GetService<IOSDCommunicationService>() != null)
            {
                AddView(Locator.Current.GetService<OSDMenuViewModel>() ?? new OSDMenuViewModel(playerSettings));
            }
            AddView(Locator.Current.GetService<WindowsSettingsViewModel>() ?? new WindowsSettingsViewModel(playerSettings));

            // As the other menus: the menu width is measured again when the language changes.
            PlayerSettings.WhenAnyValue(x => x.Language)
                .Skip(1)
                .Subscribe(async x => await SetLanguageSize())
                .DisposeWith(disposables);
        }

        /// <summary>
        /// Fills Views with the device pages (DeviceManagerViewModel.Pages.cs).
        /// </summary>
        partial void AddPages();

        private void AddView(SettingsSelectionBase view)
        {
            if (view != null)
            {
                Views.Add(view);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    disposables = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
