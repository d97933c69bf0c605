/*
 * Builds the power menu of a settings page. On an IwbSku build it creates three items (exit the
 * application, restart the PC, sign out of Windows), and each item records its choice in
 * currentExitOption and then runs the ExitApplication command, which calls ProcessExitApplication.
 * Reactive subscriptions enable or disable the items from player settings and kiosk mode, and
 * recompute LanguageSize from the widest item name when names or the language change.
 * ProcessExitApplication refuses in kiosk mode; otherwise it asks for confirmation, requests
 * shutdown, and then restarts or signs out if that was the recorded choice. All long-lived
 * subscriptions sit in one CompositeDisposable that Dispose releases.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Services;
using Fennedor.Services.WindowsServices;
using Fennedor.Reactiv.Services;
using Fennedor.Views;

#nullable enable

namespace Fennedor.Reactiv.ViewModels;

public class ExitApplicationOptionsViewModel : SettingsSelectionBase
{
    private bool _disposed = false;

    private ExitOptionItem? _selectedExitOption;

    /// <summary>
    /// Set by each item callback just before the command runs, and read by ProcessExitApplication;
    /// until an item sets it, it holds ExitApplication, the enum's first member.
    /// </summary>
    private ExitOptions currentExitOption;

    public ExitOptionItem? ExitAppOption { get; private set; }

    public ExitOptionItem? RestartPCOption { get; private set; }

    public ExitOptionItem? WindowsSignOutOption { get; private set; }

    /// <summary>
    /// Stays null unless the build is IwbSku, which is why every subscription below checks IsIwbSku
    /// again before walking it.
    /// </summary>
    public ObservableCollection<ExitOptionItem>? ExitOptionsList { get; set; }

    public ExitOptionItem? SelectedExitOption
    {
        get => _selectedExitOption;
        set => this.RaiseAndSetIfChanged(ref _selectedExitOption, value);
    }

    /// <summary>
    /// Design-time instance built on a fresh PlayerSettings.
    /// </summary>
    [Obsolete("Only use for design mode support")]
    public ExitApplicationOptionsViewModel()
        : this(new PlayerSettings())
    {
    }

    private CompositeDisposable disposables = new();

    public ExitApplicationOptionsViewModel(PlayerSettings playerSettings)
        : base(playerSettings, "ExitOptions", "Power")
    {
        // Wraps ProcessExitApplication so that callers run it through Execute; the lambda returns
        // nothing, which gives a Unit result.
        ExitApplication = ReactiveCommand.CreateFromTask(async () =>
        {
            await ProcessExitApplication();
            return;
        }).DisposeWith(disposables);

        if (AppInfo.Instance.IsIwbSku)
        {
            ExitOptionsList = new ObservableCollection<ExitOptionItem>();
            // Each callback sets the choice before executing the command, so
            // ProcessExitApplication reads the option just picked. Subscribing starts the command,
            // and the empty error handler keeps a failure from being rethrown by the subscription.
            ExitAppOption = new ExitOptionItem(playerSettings, "CloseCircle", "ExitApplication", () =>
            {
                currentExitOption = ExitOptions.ExitApplication;
                ExitApplication.Execute().Subscribe(_ => { }, _ => { });
            });

            RestartPCOption = new ExitOptionItem(playerSettings, "Restore", "RestartPC", () =>
            {
                currentExitOption = ExitOptions.RestartPC;
                ExitApplication.Execute().Subscribe(_ => { }, _ => { });
            });

            WindowsSignOutOption = new ExitOptionItem(playerSettings, "ExitToApp", "WindowsSignout", () =>
            {
                currentExitOption = ExitOptions.WindowsSignout;
                ExitApplication.Execute().Subscribe(_ => { }, _ => { });
            });

            // Order matters: the width measurement below uses the last item, WindowsSignOutOption,
            // as its trigger.
            ExitOptionsList.Add(ExitAppOption);
            ExitOptionsList.Add(RestartPCOption);
            ExitOptionsList.Add(WindowsSignOutOption);
        }

        // WhenAnyValue emits the current value at once, so the restart item starts in the right
        // state; EnablePCRestart true enables it and false disables it.
        playerSettings
            .WhenAnyValue(x => x.EnablePCRestart)
            .Subscribe(x =>
            {
                if (AppInfo.Instance.IsIwbSku)
                {
                    foreach (ExitOptionItem item in ExitOptionsList)
                    {
                        if (item.Name == RestartPCOption.Name)
                        {
                            if (x)
                            {
                                item.Disabled = false;
                            }
                            else
                            {
                                item.Disabled = true;
                            }
                        }
                    }
                }

                return;
            }).DisposeWith(disposables);

        // Same rule for the sign-out item, driven by EnableWindowsSignOut.
        playerSettings
            .WhenAnyValue(x => x.EnableWindowsSignOut)
            .Subscribe(x =>
            {
                if (AppInfo.Instance.IsIwbSku)
                {
                    foreach (ExitOptionItem item in ExitOptionsList)
                    {
                        if (item.Name == WindowsSignOutOption.Name)
                        {
                            if (x)
                            {
                                item.Disabled = false;
                            }
                            else
                            {
                                item.Disabled = true;
                            }
                        }
                    }
                }

                return;
            }).DisposeWith(disposables);

        // Inverted rule: while the app is in kiosk mode the exit item is disabled, and it is
        // enabled again when kiosk mode ends.
        AppInfo.Instance
               .WhenAnyValue(x => x.IsInKioskMode)
               .Subscribe(x =>
               {
                   if (AppInfo.Instance.IsIwbSku)
                   {
                       foreach (ExitOptionItem item in ExitOptionsList)
                       {
                           if (item.Name == ExitAppOption.Name)
                           {
                               if (x)
                               {
                                   item.Disabled = true;
                               }
                               else
                               {
                                   item.Disabled = false;
                               }
                           }
                       }
                   }

                   return;
               }).DisposeWith(disposables);

        if (AppInfo.Instance.IsIwbSku)
        {
            // Watches the last item's Name and skips the value current at subscription, so the
            // first later rename triggers one measurement, after which this subscription disposes
            // itself.
            ExitOptionItem exitOption = ExitOptionsList[ExitOptionsList.Count - 1];
            IDisposable firstFire = null;
            firstFire = exitOption
                        .WhenAnyValue(x => x.Name)
                        .Skip(1)
                        .Subscribe(async x =>
                        {
                            // Pauses 10 ms before measuring, so the widths are read after that
                            // short delay rather than at the moment the name changes.
                            await Task.Delay(10);
                            double maxWidth = 0;
                            foreach (ExitOptionItem item in ExitOptionsList)
                            {
                                double width = AnimationHelper.MeasureStringMenu(item.Name).Width;
                                if (width > maxWidth)
                                {
                                    maxWidth = width;
                                }
                            }

                            // Example: item widths 80, 120 and 95 give maxWidth 120; with
                            // UIScaleFactor 1.5, the value 180 goes to CalculateFinalMenuWidth.
                            LanguageSize = AnimationHelper.CalculateFinalMenuWidth(maxWidth * PlayerSettings.UIScaleFactor);
                            firstFire.Dispose();
                        });

            // Skip(1) drops the language current at subscription, so only later language changes
            // remeasure; unlike the one-shot name subscription, this one lasts until Dispose.
            PlayerSettings
                .WhenAnyValue(x => x.Language)
                .Skip(1)
                .Subscribe(async x =>
                {
                    await Task.Delay(10);
                    double maxWidth = 0;
                    foreach (ExitOptionItem item in ExitOptionsList)
                    {
                        double width = AnimationHelper.MeasureStringMenu(item.Name).Width;
                        if (width > maxWidth)
                        {
                            maxWidth = width;
                        }
                    }

                    LanguageSize = AnimationHelper.CalculateFinalMenuWidth(maxWidth * PlayerSettings.UIScaleFactor);
                    return;
                }).DisposeWith(disposables);
        }

        // On deactivation the selection is cleared, so the menu shows no option selected when it
        // is reopened.
        this.WhenActivated((CompositeDisposable waDisposable) =>
        {
            Disposable.Create(() =>
            {
                SelectedExitOption = null;
            }).DisposeWith(waDisposable);
        });
    }

    /// <summary>
    /// In kiosk mode it only shows an information box and returns. Otherwise it makes the settings
    /// window non-closable while a confirmation popup is open. On OK it requests shutdown with
    /// PauseKioskMode, then also restarts the PC or signs out the current Windows user if that was
    /// the recorded choice; the exit choice needs nothing more. The window is made closable again
    /// after both OK and Cancel.
    /// </summary>
    public async Task ProcessExitApplication()
    {
        IStandardMessageBoxService msgBox = Locator.Current.GetService<IStandardMessageBoxService>();
        if (AppInfo.Instance.IsInKioskMode)
        {
            await msgBox.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("System_KioskMode_ToggleText"),
                                 StandardMessageBoxButton.OK,
                                 StandardMessageBoxImage.Information).ConfigureAwait(true);
            return;
        }

        SettingsViewModel svm = Locator.Current.GetService<SettingsViewModel>();
        svm.SetWindowClosable(false);
        // The popup is centered on the main window's content, taken as a Panel if it is one and
        // otherwise as any UIElement; with no application or no window the target is null.
        var msg = new PopupMessageBox
        {
            Title = LocalizationProviderHelper.GetLocalizedValue<string>("ExitApplication"),
            MessageBoxButtons = StandardMessageBoxButton.OKCancel,
            UseButtonIcons = true,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Center,
            PlacementTarget = Application.Current?.MainWindow?.Content as System.Windows.Controls.Panel ?? Application.Current?.MainWindow?.Content as UIElement
        };

        if (await msg.ShowAsync() == StandardMessageBoxResult.OK)
        {
            Locator.Current.GetService<Services.IApplicationShutdownService>().RequestShutDown(ShutdownState.PauseKioskMode);
            if (currentExitOption == ExitOptions.RestartPC)
            {
                ServiceManager.Windows.Restart();
            }
            else if (currentExitOption == ExitOptions.WindowsSignout)
            {
                ServiceManager.Windows.Signout(Environment.UserName);
            }
        }

        svm.SetWindowClosable(true);
    }

    public ReactiveCommand<Unit, Unit> ExitApplication { get; private set; }

    /// <summary>
    /// Releases the subscriptions only once, guarded by _disposed, and always forwards to the base
    /// class.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                if (disposables is not null)
                {
                    if (!disposables.IsDisposed)
                    {
                        disposables.Dispose();
                    }
                }

                disposables = null;
            }

            _disposed = true;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Exit options
    /// </summary>
    private enum ExitOptions
    {
        ExitApplication,

        RestartPC,

        WindowsSignout
    }
}
