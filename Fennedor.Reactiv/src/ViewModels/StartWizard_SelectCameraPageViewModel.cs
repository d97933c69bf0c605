/*
 * Wizard page that sets up the first detected video device as a conference camera.
 * OpenCameraSettings pairs that device with a new ConferenceDeviceCombo and opens the camera
 * settings dialog on the UI thread. Only when the dialog reports SaveCameraSettings does it add
 * the combo to ConferenceDeviceSettingsViewModel and advance through the NextCommand of the given
 * StartWizardViewModel.
 */
using Newtonsoft.Json;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Services;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    public class StartWizard_SelectCameraPageViewModel : WizardViewModelBase
    {
        public ReactiveCommand<Unit, Unit> OpenCameraSettings { get; }

        public StartWizard_SelectCameraPageViewModel(StartWizardViewModel startWizardViewModel)
        {
            this.OpenCameraSettings = ReactiveCommand.CreateFromTask(async () =>
            {
                var avs = Locator.Current.GetService<IAudioVideoDeviceService>();

                // With no video device the command finishes without doing anything; otherwise only
                // the first entry in the collection is used.
                if (avs.VideoCollection.Count > 0)
                {
                    ConferenceDeviceCombo device = ConferenceDeviceCombo.Create();
                    var v = avs.VideoCollection[0];
                    device.Video = new VideoDevice(avs, v.Id, v.Moniker, v.Name);

                    var cds = Locator.Current.GetService<ConferenceDeviceSettingsViewModel>();

                    if (await ProcessOpenConfCamSettingsAsync(device, true))
                    {
                        await cds.AddDeviceComboAsync(device);
                        await startWizardViewModel.NextCommand.Execute();
                    }

                    device = null;
                    cds = null;
                }
            })
            .DisposeWith(this.disposables);
        }

        private Task<bool> ProcessOpenConfCamSettingsAsync(ConferenceDeviceCombo deviceCombo, bool isNewCamera)
        {
            if (deviceCombo == null)
                throw new ArgumentNullException(nameof(deviceCombo));

            return UIThreadHelper.RunAsync(async () =>
            {
                var confCamSettings = Locator.Current.GetService<ConferenceCamSettingsViewModel>();
                // For a new camera the settings window is made non-closable, because isNewCamera
                // being true passes false.
                confCamSettings.SetWindowCloseable(!isNewCamera);
                await confCamSettings.ShowDialog(this, deviceCombo);

                // This is read once the task from ShowDialog completes.
                return confCamSettings.SaveCameraSettings;
            });
        }
    }
}
