/*
 * Enumerates the machine's video and audio capture devices once the control first loads, and
 * creates and initializes one MediaCapture per device. It then fills the device combo box with the
 * video device names. Because names and captures are added in the same loop order, a combo box
 * index selects the matching entry in videoMediaCaptureCollection. Choosing a device lists that
 * capture's preview stream properties in the resolution combo box. Choosing a resolution applies
 * it to the current capture, after stopping the previously active one. lastCam holds the active
 * capture and is shared by StartCamera and TryStopCamera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Services;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;

namespace CaptureTestApp
{
    public partial class Win10CameraControl : UserControl
    {
        /// <summary>
        /// Guards the Loaded handler so that enumeration and MediaCapture initialization run only
        /// once, even though WPF can raise Loaded more than once for the same control.
        /// </summary>
        private bool m_initialized;
        /// <summary>
        /// Holds one initialized MediaCapture per video device, in the same order as
        /// videoDeviceNames.
        /// </summary>
        private List<MediaCapture> videoMediaCaptureCollection = new List<MediaCapture>();
        private List<MediaCapture> audioMediaCaptureCollection = new List<MediaCapture>();
        public Win10CameraControl()
        {
            InitializeComponent();
            AVDeviceService.RefreshAvailableAudioVideoDeviceList();

            // Enumeration is moved into the Loaded handler because it is asynchronous and cannot
            // be awaited in the constructor.
            Loaded += Win10CameraControl_Loaded;
        }

        private async void Win10CameraControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_initialized)
            {
                return;
            }

            // The flag is set before the await, so a second Loaded that arrives while
            // initialization is still pending returns at once.
            m_initialized = true;
            await InitCameraDevices();
        }

        private MediaCapture currentVideoMediaCapture;
        private DeviceInformationCollection videoDevices;
        private DeviceInformationCollection audioDevices;

        private List<string> videoDeviceNames;
        private List<string> audioDeviceNames;
        private async Task InitCameraDevices()
        {
            // Enumerate WebCams, so that we can select which to use.
            videoDevices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            audioDevices = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);

            audioDeviceNames = new List<string>();

            foreach (DeviceInformation device in audioDevices)
            {
                audioDeviceNames.Add(device.Name);

                // Only AudioDeviceId is set, so each audio device gets its own MediaCapture.
                MediaCaptureInitializationSettings settings = new MediaCaptureInitializationSettings();
                settings.AudioDeviceId = device.Id;

                MediaCapture cam = new MediaCapture();
                // Each InitializeAsync is awaited in turn, so devices are initialized one after
                // another rather than concurrently.
                await cam.InitializeAsync(settings);

                audioMediaCaptureCollection.Add(cam);
            }

            CameraSelectComboBox.ItemsSource = audioDeviceNames;
            videoDeviceNames = new List<string>();

            foreach (DeviceInformation device in videoDevices)
            {
                videoDeviceNames.Add(device.Name);

                MediaCaptureInitializationSettings settings = new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = device.Id
                };
                var cam = new MediaCapture();
                await cam.InitializeAsync(settings);

                videoMediaCaptureCollection.Add(cam);
            }

            // The video name list is bound last, and its indexes line up with
            // videoMediaCaptureCollection.
            CameraSelectComboBox.ItemsSource = videoDeviceNames;
        }

        private MediaCapture lastCam;
        /// <summary>
        /// Stops the preview on the previously active capture and detaches its Failed handler. It
        /// then takes the new capture and applies the chosen preview stream properties and a
        /// 180-degree preview rotation to it.
        /// </summary>
        private async void StartCamera(MediaCapture mediaCapture, StreamPropertiesHelper props, Image renderImage)
        {
            if (lastCam != null)
            {
                await lastCam.StopPreviewAsync();
                lastCam.Failed -= MediaCapture_Failed;

                lastCam = null;
            }

            try
            {
                // lastCam is assigned before the awaits, so TryStopCamera can still stop this
                // capture if a later step throws.
                lastCam = mediaCapture;

                await lastCam.VideoDeviceController.SetMediaStreamPropertiesAsync(MediaStreamType.VideoPreview, props.MediaProperties);
                lastCam.SetPreviewRotation(VideoRotation.Clockwise180Degrees);

                lastCam.Failed += MediaCapture_Failed;
            } catch (Exception ex)
            {

            }
        }

        private void MediaCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
        }

        /// <summary>
        /// Orders entries by pixel count, largest first, then by frame rate. For example, 1920x1080
        /// at 30 comes before 1920x1080 at 15, which comes before 1280x720 at 30. Each item
        /// displays the friendly name and keeps the helper in Tag for the resolution handler.
        /// </summary>
        private void PopulateStreamPropertiesUI(MediaCapture mediaCapture, MediaStreamType streamType, ComboBox comboBox, bool showFrameRate = true)
        {
            //Store resolution entries in a list since the ComboBox control can't bind to a property of an object
            var resolutionList = mediaCapture.VideoDeviceController.GetAvailableMediaStreamProperties(streamType)
                                             .Select(x => new StreamPropertiesHelper(x))
                                             .OrderByDescending(x => x.Height * x.Width)
                                             .ThenByDescending(x => x.FrameRate);

            // Clearing the items first removes the entries left from a previously selected device.
            comboBox.Items.Clear();
            foreach (var res in resolutionList)
            {
                var comboBoxItem = new ComboBoxItem();
                comboBoxItem.Content = res.GetFriendlyName(showFrameRate);
                comboBoxItem.Tag = res;

                comboBox.Items.Add(comboBoxItem);
            }
        }

        private void CameraSelectComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = CameraSelectComboBox.SelectedIndex;
            // Rejects -1, which is the value when the selection is cleared, and any index that has
            // no matching video capture.
            if (index < 0 || index >= videoMediaCaptureCollection.Count)
            {
                return;
            }

            currentVideoMediaCapture = videoMediaCaptureCollection[index];
            PopulateStreamPropertiesUI(currentVideoMediaCapture, MediaStreamType.VideoPreview, CameraResolutionComboBox);
        }

        private void CameraResolutionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The Tag holds the StreamPropertiesHelper stored by PopulateStreamPropertiesUI.
                // When the selection is cleared, AddedItems is empty and this indexing throws into
                // the catch below.
                var cbItem = e.AddedItems[0] as ComboBoxItem;
                StartCamera(currentVideoMediaCapture, cbItem.Tag as StreamPropertiesHelper, Preview);
            } catch (Exception ea)
            {

            }
        }

        /// <summary>
        /// Stops the active preview, detaches Failed and clears lastCam, matching the stop step in
        /// StartCamera. Does nothing if no camera has been started.
        /// </summary>
        public async void TryStopCamera()
        {
            if (lastCam != null)
            {
                await lastCam.StopPreviewAsync();
                lastCam.Failed -= MediaCapture_Failed;

                lastCam = null;
            }
        }
    }
}
