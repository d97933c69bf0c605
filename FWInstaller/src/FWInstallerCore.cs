/*
 * Registers the installer's services and views with the Splat locator as lazy singletons, so each
 * one is built only when it is first resolved. Register returns a CompositeDisposable that
 * collects the disposable instances as their factories run. Disposing it therefore disposes only
 * the instances that have been resolved. The device data service reads OptionsViewModel from the
 * locator, so resolving it first builds the options. The DFU object shares the resolved
 * IShadowSenseService and gets a callback that asks the device data service for a device's sensor
 * bar count.
 */
using FWInstaller.ViewModels;
using FWInstaller.Views;
using ReactiveUI;
using ShadowSense;
using ShadowSense.Services;
using ShadowSense.Upgrade;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace FWInstaller
{
    public class FWInstallerCore
    {
        public static IDisposable Register(bool parseCommandArgs)
        {
            // Factories add their instance here when they run, not when they are registered, so
            // this composite fills up as the application resolves services and views.
            var disposables = new CompositeDisposable();

            Locator.CurrentMutable.RegisterLazySingleton(() => CreateOptionsViewModel(parseCommandArgs), typeof(OptionsViewModel));
            Locator.CurrentMutable.RegisterLazySingleton(() => CreateDeviceDataService(), typeof(IDeviceDataService));
            Locator.CurrentMutable.RegisterLazySingleton(() => new Fennedor.Services.OpenFileDialogService(), typeof(Fennedor.Services.IOpenFileDialogService));
            Locator.CurrentMutable.RegisterLazySingleton(() => CreateShadowSenseService().DisposeWith(disposables), typeof(IShadowSenseService));
            Locator.CurrentMutable.RegisterLazySingleton(() => CreateShadowSenseDeviceDFU().DisposeWith(disposables), typeof(IShadowSenseDeviceDFU));
            Locator.CurrentMutable.RegisterLazySingleton(() => new StartView().DisposeWith(disposables), typeof(IViewFor<StartViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new TouchFrameView().DisposeWith(disposables), typeof(IViewFor<TouchFrameViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new FirmwareFileView().DisposeWith(disposables), typeof(IViewFor<FirmwareFileViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new SensorBarView().DisposeWith(disposables), typeof(IViewFor<SensorBarViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new ProgressView().DisposeWith(disposables), typeof(IViewFor<ProgressViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new SelectProfileView().DisposeWith(disposables), typeof(IViewFor<SelectProfileViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new SaveProfileView().DisposeWith(disposables), typeof(IViewFor<SaveProfileViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new ResultsView().DisposeWith(disposables), typeof(IViewFor<ResultsViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new ResultsView().DisposeWith(disposables), typeof(IViewFor<ResultsViewModel>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new WizardView().DisposeWith(disposables), typeof(IViewFor<WizardViewModel>));

            return disposables;
        }

        /// <summary>
        /// Arguments are read from the process command line only when the flag is set. Otherwise
        /// the options keep the defaults of a new OptionsViewModel.
        /// </summary>
        private static OptionsViewModel CreateOptionsViewModel(bool parseCommandArgs)
        {
            var options = new OptionsViewModel();
            if (parseCommandArgs)
            {
                options.ParseArguments(Environment.GetCommandLineArgs());
            }
            return options;
        }

        /// <summary>
        /// Returns true at the first screen whose EDID model name matches, ignoring case. A screen
        /// with no EDID yields a null name and does not match, so it is skipped rather than
        /// throwing.
        /// </summary>
        private static bool RalvirixDisplayDetected()
        {
            foreach (var screen in Fennedor.Helpers.Screen.AllScreens)
            {
                if (string.Equals(screen.Edid?.ModelName, "RIWB_SERIES", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string GetBaseMediaPath(OptionsViewModel options)
        {
            // A null options object gives a null base path.
            return options?.MediaPath;
        }

        private static string GetDefaultMedia(OptionsViewModel options)
        {
            // An explicit MediaSubdir always wins, and the screens are scanned only when it is
            // null. For example, a null subdir with a matching screen gives "RMedia"; with no
            // match it gives "Media".
            return options.MediaSubdir
                ?? (RalvirixDisplayDetected() ? "RMedia" : "Media");
        }

        private static DeviceDataService CreateDeviceDataService()
        {
            // Resolving the options here runs their lazy factory, so any command-line parsing is
            // done before Open uses the media paths.
            var options = Locator.Current.GetService<OptionsViewModel>();
            var dataService = new DeviceDataService();
            dataService.Open(GetBaseMediaPath(options), GetDefaultMedia(options));
            return dataService;
        }

        private static ShadowSenseService CreateShadowSenseService()
        {
            return new ShadowSenseService(new ShadowSenseFocus());
        }

        private static ShadowSenseDeviceDFU CreateShadowSenseDeviceDFU()
        {
            // Because the service comes from the locator, the DFU object shares the same singleton
            // as every other consumer. Resolving the DFU first creates that service as well.
            return new ShadowSenseDeviceDFU(Locator.Current.GetService<IShadowSenseService>(), GetNumberOfSlavesFromMediaAsync)
            {
                RunUsbUninstallerAsApp = false,
                Text = new ShadowSenseDfuText(),
            };
        }

        private static Task<GetNumberOfSlavesFromMediaAsyncResult> GetNumberOfSlavesFromMediaAsync(string device)
        {
            // The lookup runs on the thread pool.
            return Task.Run(async () =>
            {
                var dataService = Locator.Current.GetService<IDeviceDataService>();
                var result = await dataService.GetDeviceConfigurationAsync(device, new ShadowSenseVersion(999.99));
                // A successful result with null Data or null SensorBars gives a count of 0 through
                // GetValueOrDefault. A failed lookup returns the parameterless result instead.
                if (result.Successful)
                {
                    return new GetNumberOfSlavesFromMediaAsyncResult((result.Data?.SensorBars?.Count).GetValueOrDefault());
                }
                return new GetNumberOfSlavesFromMediaAsyncResult();
            });
        }
    }
}
