/*
 * Backs the dialog shown before a screen recording starts. The user picks a capture source (the
 * app window, a visible cast window, or the desktop) and a quality preset. Each choice is written
 * both into the ScreenRecorderServiceConfig passed in and into PlayerSettings.RecordConfig from
 * the service locator. The constructor restores the saved source and preset, builds the commands
 * and subscribes to ShowSettingsEvent messages. On each view activation SetupAvailableWindows
 * rebuilds the source list, and a SelectedWindow subscription keeps the source type in step with
 * the chosen entry. OpenMicSettings opens the settings pages and clears CanClose until settings
 * report a user close.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Infrastructure;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Settings;
using Fennedor.Reactiv.ViewModels.Settings.Admin;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// Session must be set before OK or Cancel run, since both commands call Session.Close on it
    /// directly.
    /// </summary>
    public class StartScreenRecDialogViewModel : ReactiveObject<StandardMessageBoxResult>, IDialogHostClosing, IDialogHostSessionRequired, IActivatableViewModel, IDisposable
    {
        public IDialogHostSession Session { get; set; }
        public ViewModelActivator Activator { get; set; }
        /// <summary>
        /// Filled by SetupAvailableWindows. Entry 0 is always the app-window option, which the
        /// SelectedWindow subscription relies on when the selection is null.
        /// </summary>
        public ObservableCollection<WindowCapture> AvailableWindows { get;  }

        private WindowCapture _SelectedWindow;

        public WindowCapture SelectedWindow
        {
            get
            {
                return _SelectedWindow;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedWindow, value);
            }
        }


        /// <summary>
        /// Only while this is true does a change of SelectedWindow change the recorded source type.
        /// </summary>
        private bool _CaptureReactivWindowSelected;

        public bool CaptureReactivWindowSelected
        {
            get
            {
                return _CaptureReactivWindowSelected;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _CaptureReactivWindowSelected, value);
            }
        }

        private bool _CaptureDesktopSelected;
        public bool CaptureDesktopSelected
        {
            get
            {
                return _CaptureDesktopSelected;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _CaptureDesktopSelected, value);
            }
        }

        /// <summary>
        /// Exposes the config passed to the constructor, which the preset and source helpers write
        /// into.
        /// </summary>
        public ScreenRecorderServiceConfig ScreenRecConfig { get; }

        private CompositeDisposable disposables = new CompositeDisposable();

        private DefaultMicrophoneSelectionViewModel _DefaultMicVM;

        public DefaultMicrophoneSelectionViewModel DefaultMicVM
        {
            get => _DefaultMicVM;
            set => this.RaiseAndSetIfChanged(ref _DefaultMicVM, value);
        }

        public ReactiveCommand<Unit, Unit> OpenMicSettings { get; private set; }

        public ReactiveCommand<Unit, Unit> CaptureReactivWindowSelectCommand { get; }
        public ReactiveCommand<Unit, Unit> CaptureDesktopSelectCommand { get; }
        public ReactiveCommand<Unit, Unit> OkButtonCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> CancelButtonCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> CustomSelect { get; private set; }
        public ReactiveCommand<Unit, Unit> EmailSelect { get; private set; }
        public ReactiveCommand<Unit, Unit> SocialMediaSelect { get; private set; }
        public PackIconKind ButtonOKPackIcon { get; set; } = PackIconKind.Check;
        public PackIconKind ButtonCancelPackIcon { get; set; } = PackIconKind.Close;
        /// <summary>
        /// A plain property with no change notification. OpenMicSettings sets it false, and
        /// Settings_OnShowSettingsView_UserClosing sets it back to true.
        /// </summary>
        private bool _CanClose = true;
        public bool CanClose
        {
            get
            {
                return _CanClose;
            }
            set
            {
                _CanClose = value;
            }
        }

        public StartScreenRecDialogViewModel(ScreenRecorderServiceConfig screenRecConfig)
        {
            Activator = new ViewModelActivator();


            // settings.RecordConfig holds the remembered preset, source and custom values that the
            // helpers below update alongside screenRecConfig.
            var settings = Locator.Current.GetService<PlayerSettings>();

            // Custom copies the user's own Fps, Quality and Bitrate from settings into the config.
            void SelectCustomPreset()
            {
                settings.RecordConfig.LastSelectedPreset = ScreenRecPreset.Custom;
                screenRecConfig.Fps = settings.RecordConfig.Fps;
                screenRecConfig.Quality = settings.RecordConfig.Quality;
                screenRecConfig.Bitrate = settings.RecordConfig.Bitrate;
            }

            // Email fixes 15 fps. Its quality comes from screenRecConfig.EmailPreset_Quality,
            // while its bitrate comes from settings.RecordConfig.EmailPreset_Bitrate.
            void SelectEmailPreset()
            {
                settings.RecordConfig.LastSelectedPreset = ScreenRecPreset.Email;
                screenRecConfig.Fps = 15;
                screenRecConfig.Quality = screenRecConfig.EmailPreset_Quality;
                screenRecConfig.Bitrate = settings.RecordConfig.EmailPreset_Bitrate;
            }

            // Same shape as the email preset, but with 30 fps and the social-media quality and
            // bitrate values.
            void SelectSocialMediaPreset()
            {
                settings.RecordConfig.LastSelectedPreset = ScreenRecPreset.SocialMedia;
                screenRecConfig.Fps = 30;
                screenRecConfig.Quality = screenRecConfig.SocialMediaPreset_Quality;
                screenRecConfig.Bitrate = settings.RecordConfig.SocialMediaPreset_Bitrate;
            }

            // Writes the source to both places so the live config and the remembered setting
            // agree.
            void SetSourceType(ScreenRecSourceType source)
            {
                settings.RecordConfig.ScreenRecSourceType = source;
                screenRecConfig.ScreenRecSourceType = source;
            }

            // The mouse pointer is switched off every time this dialog is constructed, whatever
            // the config held before.
            screenRecConfig.IncludeMousePointer = false;
            // Only Screen selects the desktop option. ReactivWindow and every other value fall
            // back to the app-window option, so a CastRight source opens with the window option
            // checked.
            switch (screenRecConfig.ScreenRecSourceType)
            {
                case ScreenRecSourceType.Screen:
                    {
                        this.CaptureDesktopSelected = true;
                        break;
                    }
                case ScreenRecSourceType.ReactivWindow:
                    {
                        this.CaptureReactivWindowSelected = true;
                        break;
                    }
                default:
                    {
                        this.CaptureReactivWindowSelected = true;
                        break;
                    }
            }

            this.ScreenRecConfig = screenRecConfig;

            this.OkButtonCommand = ReactiveCommand.Create(() =>
            {
                Session.Close(StandardMessageBoxResult.OK);
            }).DisposeWith(disposables);

            this.CancelButtonCommand = ReactiveCommand.Create(() =>
            {
                Session.Close(StandardMessageBoxResult.Cancel);
            }).DisposeWith(disposables);

            // There is no default branch, so an unrecognised LastSelectedPreset leaves Fps,
            // Quality and Bitrate in the config unchanged.
            switch (settings.RecordConfig.LastSelectedPreset)
            {
                case ScreenRecPreset.Custom:
                    {
                        SelectCustomPreset();
                        break;
                    }
                case ScreenRecPreset.Email:
                    {
                        SelectEmailPreset();
                        break;
                    }
                case ScreenRecPreset.SocialMedia:
                    {
                        SelectSocialMediaPreset();
                        break;
                    }
            }

            // Each preset command re-applies its values and records itself as LastSelectedPreset,
            // so the switch above restores it the next time the dialog is built.
            this.CustomSelect = ReactiveCommand.Create(() =>
            {
                SelectCustomPreset();
            }).DisposeWith(disposables);

            this.EmailSelect = ReactiveCommand.Create(() =>
            {
                SelectEmailPreset();
            }).DisposeWith(disposables);

            this.SocialMediaSelect = ReactiveCommand.Create(() =>
            {
                SelectSocialMediaPreset();
            }).DisposeWith(disposables);

            this.DefaultMicVM = Locator.Current.GetService<DefaultMicrophoneSelectionViewModel>();

            // This subscription lasts until Dispose, not only while the view is active.
            MessageBus.Current.Listen<ShowSettingsEvent>().Subscribe(x => Settings_OnShowSettingsView_UserClosing(x)).DisposeWith(disposables);

            // Points settings at System and then at the admin ScreenRecordSettingsViewModel before
            // broadcasting Open, so settings open on that page.
            this.OpenMicSettings = ReactiveCommand.Create(() =>
            {
                var settingsVM = Locator.Current.GetService<SettingsViewModel>();
                var systemVM = Locator.Current.GetService<SystemSettingsViewModel>();
                settingsVM.CurrentSettingsView = systemVM;
                var settingsViewModel = Locator.Current.GetService<Fennedor.Reactiv.ViewModels.Settings.Admin.ScreenRecordSettingsViewModel>();
                systemVM.CurrentSettingsView = settingsViewModel;
                MessageBus.Current.SendMessage<ShowSettingsEvent>(new ShowSettingsEvent(ShowSettingsState.Open));
                // Stays false until a UserClosing ShowSettingsEvent arrives.
                CanClose = false;
            }).DisposeWith(disposables);

            this.CaptureReactivWindowSelectCommand = ReactiveCommand.Create(() =>
            {
                // SelectedWindow must be non-null here. The activation subscription replaces a
                // null selection with entry 0.
                SetSourceType(SelectedWindow.SourceType);
            }).DisposeWith(disposables);

            this.CaptureDesktopSelectCommand = ReactiveCommand.Create(() =>
            {
                // Desktop capture ignores SelectedWindow entirely.
                SetSourceType(ScreenRecSourceType.Screen);
            }).DisposeWith(disposables);

            // Created in the constructor so the list exists before the first activation fills it.
            AvailableWindows = new ObservableCollection<WindowCapture>();

            this.WhenActivated((waDisposables) =>
            {
                // Rebuilt on every activation, so cast windows shown or hidden since the last
                // showing are picked up.
                SetupAvailableWindows();

                // WhenAnyValue emits the current value at once. A null selection selects entry 0,
                // which is always present; that assignment re-enters this handler with the
                // non-null entry. The source follows the selection only while the window option
                // is chosen, so a desktop choice stays.
                this.WhenAnyValue(x => x.SelectedWindow).Subscribe(x =>
                {
                    switch (x)
                    {
                        case null:
                            {
                                if (CaptureReactivWindowSelected) SetSourceType(ScreenRecSourceType.ReactivWindow);
                                SelectedWindow = AvailableWindows[0];
                                break;
                            }
                        default:
                            {
                                if (CaptureReactivWindowSelected) SetSourceType(x.SourceType);
                                break;
                            }
                    }
                }).DisposeWith(waDisposables);

                Disposable.Create(() =>
                {
                }).DisposeWith(waDisposables);
            });
        }

        /// <summary>
        /// Entries are added in a fixed order: app window, left cast, right cast, top cast. Each
        /// cast entry is added only if a service is registered under that name and its window is
        /// Visible. Example: with only the left and top casts visible, the list is [app window,
        /// left, top].
        /// </summary>
        public void SetupAvailableWindows()
        {
            AvailableWindows.Clear();
            var mainWindow = System.Windows.Application.Current.MainWindow;
            var windowReactiv_Name = LocalizationProviderHelper.GetLocalizedValue<string>("CaptureReactivWindow");
            var windowReactiv = new WindowCapture
            {
                WindowName = windowReactiv_Name,
                SourceType = ScreenRecSourceType.ReactivWindow
            };
            AvailableWindows.Add(windowReactiv);


            var leftScreenCast = Locator.Current.GetService<IScreenCast>("CastLeft");
            if (leftScreenCast != null)
            {
                if (leftScreenCast.Window.Visibility == Visibility.Visible)
                {
                    // Both branches add a CastLeft source; only the localized label differs,
                    // "CastLeft" versus "Cast".
                    if (AppInfo.Instance.IsIwbSku == true)
                    {
                        // IWB
                        var leftCastWindow_Name = LocalizationProviderHelper.GetLocalizedValue<string>("CastLeft");
                        var leftCastWindow = new WindowCapture
                        {
                            WindowName = leftCastWindow_Name,
                            SourceType = ScreenRecSourceType.CastLeft
                        };
                        AvailableWindows.Add(leftCastWindow);
                    }
                    else
                    {
                        // WB4 - only ever a single cast window available, always left
                        var castWindow_Name = LocalizationProviderHelper.GetLocalizedValue<string>("Cast");
                        var castWindow = new WindowCapture
                        {
                            WindowName = castWindow_Name,
                            SourceType = ScreenRecSourceType.CastLeft
                        };
                        AvailableWindows.Add(castWindow);
                    }
                }
            }

            // The right and top casts follow the same registered-and-Visible check as the left,
            // with no build-specific label.
            var rightScreenCast = Locator.Current.GetService<IScreenCast>("CastRight");
            if (rightScreenCast != null)
            {
                if (rightScreenCast.Window.Visibility == Visibility.Visible)
                {
                    var rightCastWindow_Name = LocalizationProviderHelper.GetLocalizedValue<string>("CastRight");
                    var rightCastWindow = new WindowCapture
                    {
                        WindowName = rightCastWindow_Name,
                        SourceType = ScreenRecSourceType.CastRight
                    };
                    AvailableWindows.Add(rightCastWindow);
                }
            }

            var topScreenCast = Locator.Current.GetService<IScreenCast>("CastTop");
            if (topScreenCast != null)
            {
                if (topScreenCast.Window.Visibility == Visibility.Visible)
                {
                    var topCastWindow_Name = LocalizationProviderHelper.GetLocalizedValue<string>("CastTop");
                    var topCastWindow = new WindowCapture
                    {
                        WindowName = topCastWindow_Name,
                        SourceType = ScreenRecSourceType.CastTop
                    };
                    AvailableWindows.Add(topCastWindow);
                }
            }
        }

        /// <summary>
        /// Acts only on UserClosing while CanClose is false. Open events, and closes while CanClose
        /// is already true, are ignored.
        /// </summary>
        private async void Settings_OnShowSettingsView_UserClosing(ShowSettingsEvent settingsEvent)
        {
            if (CanClose == false && settingsEvent.State == ShowSettingsState.UserClosing)
            {
                // CanClose returns to true 10 ms after the closing event rather than at once, so
                // anything reading it within that interval still sees false.
                await Task.Delay(10);
                CanClose = true;
            }
        }

        public void Dispose()
        {
            // Disposes the commands and the message bus subscription. Activation subscriptions are
            // released through waDisposables instead. A second call is harmless because
            // CompositeDisposable ignores repeated disposal.
            disposables?.Dispose();
        }
    }
}
