/*
 * Backs a light/dark theme switch. IsDarkTheme is seeded from PlayerSettings, and every value it
 * takes is written back to PlayerSettings.IsDarkTheme while ThemeText is set to the matching
 * localized label. The link runs one way only: later changes made directly on PlayerSettings do
 * not reach IsDarkTheme.
 */
using DynamicData;
using ReactiveUI;
using Splat;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Extensions;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Services;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    public class ThemeSettingsViewModel : SettingsSelectionBase
    {
        private bool disposed;

        private CompositeDisposable disposables = new CompositeDisposable();

        public ThemeSettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
            : base(playerSettings, "LightDarkTheme", "ThemeLightDark", false)
        {
            var dialogs = Locator.Current.GetService<IStandardMessageBoxService>();
            // Computed once: true only when AppInfo has no active presentation path.
            CanExecute = string.IsNullOrEmpty(AppInfo.Instance.ActivePresentationPath);

            // IsDarkTheme is seeded before subscribing because WhenAnyValue emits the current
            // value on subscribe. That first emission writes the same value back and fills
            // ThemeText at construction.
            this.IsDarkTheme = playerSettings.IsDarkTheme;
            this.WhenAnyValue(x => x.IsDarkTheme)
                .Subscribe((x) => {
                    playerSettings.IsDarkTheme = x;
                    // false picks the ThemeLightMode text, and true picks the ThemeDarkMode text.
                    if (!x)
                    {
                        ThemeText = LocalizationProviderHelper.GetLocalizedValue<string>("ThemeLightMode");
                    } else 
                    {
                        ThemeText = LocalizationProviderHelper.GetLocalizedValue<string>("ThemeDarkMode");
                    }
                })
                .DisposeWith(disposables);
        }

        private bool isDarkTheme;
        public bool IsDarkTheme
        {
            get => isDarkTheme;
            set => this.RaiseAndSetIfChanged(ref isDarkTheme, value);
        }


        private string themeText;
        public string ThemeText
        {
            get => themeText;
            set => this.RaiseAndSetIfChanged(ref themeText, value);
        }
        #region Properties

        private bool canExecute;
        public bool CanExecute
        {
            get => canExecute;
            set => this.RaiseAndSetIfChanged(ref canExecute, value);
        }


        #endregion Properties

        #region Commands

        public ReactiveCommand<string, Unit> ChangeAccentColorCommand { get; private set; }

        #endregion Commands

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The disposed flag limits this block to one pass, so the cleared field is not
                    // touched again. base.Dispose runs on every call.
                    this.disposables.Dispose();
                    this.disposables = null;
                }

                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
