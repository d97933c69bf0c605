/*
 * Keeps the device, projector and cast-screen options of PlayerSettings in three partial blocks of
 * the same class. Each option is a private field with a default initializer, exposed by a property
 * marked with JsonProperty so Newtonsoft.Json writes and reads it. Every setter goes through
 * ReactiveUI's RaiseAndSetIfChanged, which stores the value and raises property-changed only when
 * it differs from the current one. So bindings see a reassignment, but not a change made inside an
 * object the property already holds.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ReactiveUI;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Device settings: the capture and conference camera combos, the camera format preferences,
    /// the camera renderer, the last camera overlays, the Miracast connection mode and the
    /// projector address.
    /// </summary>
    public partial class PlayerSettings
    {
        /// <summary>
        /// Starts as an empty collection rather than null, so callers can enumerate or add to it
        /// before anything is loaded. Adding an item raises the collection's own CollectionChanged,
        /// not a PlayerSettings property change.
        /// </summary>
        private ObservableCollection<CaptureDeviceCombo> _CaptureDeviceCollection = new ObservableCollection<CaptureDeviceCombo>();

        [JsonProperty]
        public ObservableCollection<CaptureDeviceCombo> CaptureDeviceCollection
        {
            get => _CaptureDeviceCollection;
            // The comparison is by reference. Assigning the same collection instance raises
            // nothing, while assigning a new one raises a change even if its items are equal.
            set => this.RaiseAndSetIfChanged(ref _CaptureDeviceCollection, value);
        }

        private ObservableCollection<ConferenceDeviceCombo> _ConferenceDeviceCollection = new ObservableCollection<ConferenceDeviceCombo>();

        [JsonProperty]
        public ObservableCollection<ConferenceDeviceCombo> ConferenceDeviceCollection
        {
            get => _ConferenceDeviceCollection;
            set => this.RaiseAndSetIfChanged(ref _ConferenceDeviceCollection, value);
        }

        /// <summary>
        /// The capture and conference cameras each get their own format preferences object, and
        /// both are created non-null so callers can read them without a check.
        /// </summary>
        private VideoDeviceFormatSettings _AVCaptureCameraModes = new VideoDeviceFormatSettings();

        [JsonProperty]
        public VideoDeviceFormatSettings AVCaptureCameraModes
        {
            get => _AVCaptureCameraModes;
            set => this.RaiseAndSetIfChanged(ref _AVCaptureCameraModes, value);
        }

        private VideoDeviceFormatSettings _ConferenceCameraModes = new VideoDeviceFormatSettings();

        [JsonProperty]
        public VideoDeviceFormatSettings ConferenceCameraModes
        {
            get => _ConferenceCameraModes;
            set => this.RaiseAndSetIfChanged(ref _ConferenceCameraModes, value);
        }

        private VideoRenderCameraType _VideoRenderCameraType = VideoRenderCameraType.WinRT;

        [JsonProperty]
        public VideoRenderCameraType VideoRenderCameraType
        {
            get => _VideoRenderCameraType;
            set => this.RaiseAndSetIfChanged(ref _VideoRenderCameraType, value);
        }

        private ConfCamBranding _LastCameraOverlays = new ConfCamBranding();

        [JsonProperty]
        public ConfCamBranding LastCameraOverlays
        {
            get => _LastCameraOverlays;
            set => this.RaiseAndSetIfChanged(ref _LastCameraOverlays, value);
        }

        private bool _MiracastDirectConnect;

        [JsonProperty]
        public bool MiracastDirectConnect
        {
            get => _MiracastDirectConnect;
            set => this.RaiseAndSetIfChanged(ref _MiracastDirectConnect, value);
        }
    }
}

namespace Fennedor.Reactiv
{
    public partial class PlayerSettings
    {
        /// <summary>
        /// This is a plain List, unlike the device collections, so adding or removing a cached
        /// projector raises no notification. Only replacing the whole list through the setter does.
        /// </summary>
        private System.Collections.Generic.List<Fennedor.Reactiv.Services.Projectors.CacheInfo> _ProjectorCache = new System.Collections.Generic.List<Fennedor.Reactiv.Services.Projectors.CacheInfo>();

        /// <summary>
        /// The remembered projectors (address, name, default input).
        /// </summary>
        [JsonProperty]
        public System.Collections.Generic.List<Fennedor.Reactiv.Services.Projectors.CacheInfo> ProjectorCache
        {
            get => _ProjectorCache;
            set => this.RaiseAndSetIfChanged(ref _ProjectorCache, value);
        }

        /// <summary>
        /// Starts at the port the Projector class declares as its default, so a settings object
        /// with no saved port holds that number rather than 0.
        /// </summary>
        private int _ProjectorPJLinkPort = Fennedor.Reactiv.Services.Projectors.Projector.DefaultPort;

        [JsonProperty]
        public int ProjectorPJLinkPort
        {
            get => _ProjectorPJLinkPort;
            set => this.RaiseAndSetIfChanged(ref _ProjectorPJLinkPort, value);
        }

        /// <summary>
        /// Starts as an empty string, not null, so string operations on it need no null check
        /// unless a caller assigns null.
        /// </summary>
        private string _ProjectorPassword = string.Empty;

        /// <summary>
        /// The PJLink password of projectors that ask for one.
        /// </summary>
        [JsonProperty]
        public string ProjectorPassword
        {
            get => _ProjectorPassword;
            set => this.RaiseAndSetIfChanged(ref _ProjectorPassword, value);
        }
    }
}

namespace Fennedor.Reactiv
{
    public partial class PlayerSettings
    {
        /// <summary>
        /// Stays empty until a path is assigned; the setter does not check its value, so assigning
        /// null stores null.
        /// </summary>
        private string _CastBackground = string.Empty;

        /// <summary>
        /// The background (image path) of the cast screen window.
        /// </summary>
        [JsonProperty]
        public string CastBackground
        {
            get => _CastBackground;
            set => this.RaiseAndSetIfChanged(ref _CastBackground, value);
        }
    }
}
