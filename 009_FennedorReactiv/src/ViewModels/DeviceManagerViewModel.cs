using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The device manager menu of the settings window: capture inputs, conference cameras,
    /// graphics card and projectors. Other code opens it on one of these pages by setting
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
