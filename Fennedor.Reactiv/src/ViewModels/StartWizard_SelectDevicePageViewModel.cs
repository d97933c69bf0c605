/*
 * Wizard page that shows the versions of the Airplay and Miracast libraries as reported by the
 * screen mirror service.
 */
using System.Windows;
using ReactiveUI;
using Fennedor.Reactiv;
using Fennedor.Helpers;
using System;
using Fennedor.Reactiv.Services;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    public class StartWizard_SelectDevicePageViewModel : WizardViewModelBase
    {
        private string airplayVersion;
        private string miracastVersion;
        /// <summary>
        /// Resolved from Locator during field initialization, so it is already set when the
        /// constructor body queues the version lookups.
        /// </summary>
        public IScreenMirrorService ScreenMirror { get; } = Locator.Current.GetService<IScreenMirrorService>();
        public StartWizard_SelectDevicePageViewModel()
        {
            UIThreadHelper.Run(async () =>
            {
                // The two lookups run one after the other on the UI thread, and each property gets
                // the returned text prefixed with "Version: ".
                AirplayVersion = "Version: " + await ScreenMirror.GetDLLVersion(ScreenMirrorService.ScreenMirrorSelection.Airplay);
                MiracastVersion = "Version: " + await ScreenMirror.GetDLLVersion(ScreenMirrorService.ScreenMirrorSelection.Miracast);
            });
        }
        public string AirplayVersion
        {
            get => airplayVersion;
            set => this.RaiseAndSetIfChanged(ref airplayVersion, value);
        }
        public string MiracastVersion
        {
            get => miracastVersion;
            set => this.RaiseAndSetIfChanged(ref miracastVersion, value);
        }
    }
}
