/*
 * Enumerates the system's video capture and audio capture devices through
 * Windows.Devices.Enumeration, inside a thread-pool task.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace Fennedor.Services
{
    public class AVDeviceService
    {
        public AVDeviceService()
        {

        }

     /// <summary>
     /// The returned task completes after both queries finish, video first and then audio; an
     /// exception from either query faults the task.
     /// </summary>
     public static Task RefreshAvailableAudioVideoDeviceList()
        {
            return Task.Run(async () => {

                var videoDevices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
                // Finally get all audio capture devices
                var audioDevices = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);

                foreach (var device in videoDevices)
                {
                 
                }
                foreach (var device in audioDevices)
                {
                    
                }
            });
        }

     
    }
}
