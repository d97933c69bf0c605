/*
 * Assembles the user interface settings page. Child settings view models are built from the shared
 * player settings and window services, except video control and language, which come from the
 * Splat locator. Eleven of them are placed in Views in display order. The constructor also wires
 * reactive links: SetLanguageSize runs once after the last view's Name first changes and again on
 * each later language change, the phantom stroke removal flag is mirrored into AppInfo, and kiosk
 * mode switches the full screen toggle. Long-lived subscriptions are collected in one
 * CompositeDisposable that Dispose releases.
 */
using ReactiveUI;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels.Settings;

#nullable enable
namespace Fennedor.Reactiv.ViewModels
{
   

    public class UserInterfaceSettingsViewModel : SettingsSelectionBase
    {
        private CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed;
        public UserInterfaceSettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager,
            IWindowsDialogs windowsDialogs) : base(playerSettings, "UserInterface", "UserInterfaceSettingsIcon", true)
        {
            Views = new ObservableCollection<SettingsSelectionBase>();
            DefaultPen = new(playerSettings, windowManager, windowsDialogs);
            VideoControlSettings = Splat.Locator.Current.GetService<VideoControlSettingsViewModel>();
            Language = Splat.Locator.Current.GetService<LanguageSettingsViewModel>();
            BackgroundMedia = new(playerSettings, windowManager, windowsDialogs);
            AdditionalSettings = new(playerSettings, windowManager, windowsDialogs);
            Theme = new(playerSettings, windowManager, windowsDialogs);
            AccentColor = new(playerSettings, windowManager, windowsDialogs);
            ToggleFullScreen = new(playerSettings, windowManager, windowsDialogs);
            OnScreenKeyboard = new(playerSettings);
            Views.Add(Language);
            Views.Add(Theme);
            Views.Add(AccentColor);
            Views.Add(new UIScaleSettingsViewModel(playerSettings, windowManager, windowsDialogs));
            Views.Add(DefaultPen);
            Views.Add(new PenQualitySettingsViewModel(playerSettings));
            Views.Add(OnScreenKeyboard);
            Views.Add(ToggleFullScreen);
            Views.Add(VideoControlSettings);
            Views.Add(BackgroundMedia);
            Views.Add(AdditionalSettings);
            var selectionBase = Views[Views.Count - 1];
            IDisposable? firstFire = null;
            // Skip(1) drops the value WhenAnyValue emits on subscribing, so the handler waits for
            // the last entry's first real Name change. It then disposes its own subscription,
            // which is why firstFire is declared before being assigned and is kept out of
            // disposables.
            firstFire = selectionBase.WhenAnyValue(x => x.Name).Skip(1).Subscribe(async x =>
            {
                await SetLanguageSize();
                firstFire.Dispose();
            });
            // Skip(1) likewise ignores the language current at construction, so every later change
            // recomputes sizes until disposal.
            PlayerSettings.WhenAnyValue(x => x.Language).Skip(1).Subscribe(async x =>
                {
                    await SetLanguageSize();
                })
                .DisposeWith(disposables);

            // Without Skip, the current value (false at construction) is written to AppInfo
            // immediately, and every later change follows.
            this.WhenAnyValue(x => x.UsePhantomStrokeRemoval).Subscribe(usePhantoStrokeRemoval =>
            {
                AppInfo.Instance.UsePhantomStrokeRemoval = usePhantoStrokeRemoval;
            }).DisposeWith(disposables);

            // Fires at once with the current kiosk state: true disables the full screen toggle,
            // false enables it.
            AppInfo.Instance.WhenAnyValue(x => x.IsInKioskMode).Subscribe(x =>
            {
                ShowFullScreenTab(!x);
            }).DisposeWith(disposables);
        }

        public void ShowFullScreenTab(bool show)
        {
            AdditionalSettings.FullScreenToggleEnabled = show;
        }
        private bool usePhantomStrokeRemoval;
        public bool UsePhantomStrokeRemoval
        {
            get => usePhantomStrokeRemoval;
            set => this.RaiseAndSetIfChanged(ref usePhantomStrokeRemoval, value);
        }

        private ScrollBarVisibility _ScrollBarVisibility;

        public ScrollBarVisibility ScrollBarVisibility
        {
            get => _ScrollBarVisibility;
            set => this.RaiseAndSetIfChanged(ref _ScrollBarVisibility, value);
        }



        public AccentColorSettingsViewModel AccentColor { get; private set; } = null!;

        public DefaultPenSettingsViewModel DefaultPen { get; private set; }
        public VideoControlSettingsViewModel VideoControlSettings { get; }
        public ThemeSettingsViewModel Theme { get; private set; } = null!;
        public LanguageSettingsViewModel Language { get; private set; } = null!;
        public Fennedor.Reactiv.ViewModels.Settings.OnScreenKeyboardSettingsViewModel OnScreenKeyboard { get; private set; } = null!;
        public ToggleFullScreenSettingsViewModel ToggleFullScreen { get; private set; } = null!;
        public BackgroundMediaSettingsViewModel BackgroundMedia { get; private set; }

        public AdditionalSettingsViewModel AdditionalSettings { get; private set; }

        /// <summary>
        /// The disposed flag makes the subscription cleanup run once, while base.Dispose is still
        /// called on every invocation.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    disposables = null!;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
