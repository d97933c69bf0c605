using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Settings the stage's canvas items read: start sizes, unpin time, unmute on cast.
    /// </summary>
    public partial class PlayerSettings
    {
        private double _ScatterItemDefaultScreenPercentage = 0.5;

        /// <summary>
        /// Start size of a new canvas item as a fraction of the screen (clamped to 0.10–1.00 by the item).
        /// </summary>
        [JsonProperty]
        public double ScatterItemDefaultScreenPercentage
        {
            get => _ScatterItemDefaultScreenPercentage;
            set => this.RaiseAndSetIfChanged(ref _ScatterItemDefaultScreenPercentage, value);
        }

        private double _ScatterItem_Devices_StartScreenPercentage = 0.5;

        /// <summary>
        /// Start size of a capture-device item as a fraction of the screen.
        /// </summary>
        [JsonProperty]
        public double ScatterItem_Devices_StartScreenPercentage
        {
            get => _ScatterItem_Devices_StartScreenPercentage;
            set => this.RaiseAndSetIfChanged(ref _ScatterItem_Devices_StartScreenPercentage, value);
        }

        private double _ScatterItem_WebCam_StartScreenPercentage = 0.5;

        /// <summary>
        /// Start size of a webcam item as a fraction of the screen.
        /// </summary>
        [JsonProperty]
        public double ScatterItem_WebCam_StartScreenPercentage
        {
            get => _ScatterItem_WebCam_StartScreenPercentage;
            set => this.RaiseAndSetIfChanged(ref _ScatterItem_WebCam_StartScreenPercentage, value);
        }

        private double _ScatterItem_StickyNote_StartScreenPercentage = 0.25;

        /// <summary>
        /// Start size of a sticky note as a fraction of the screen.
        /// </summary>
        [JsonProperty]
        public double ScatterItem_StickyNote_StartScreenPercentage
        {
            get => _ScatterItem_StickyNote_StartScreenPercentage;
            set => this.RaiseAndSetIfChanged(ref _ScatterItem_StickyNote_StartScreenPercentage, value);
        }

        private double _UnpinTime = 400;

        /// <summary>
        /// Milliseconds an item is held near the unpin border before it unpins.
        /// </summary>
        [JsonProperty]
        public double UnpinTime
        {
            get => _UnpinTime;
            set => this.RaiseAndSetIfChanged(ref _UnpinTime, value);
        }

        private bool _CastScreenLeft_AutoUnMute;

        /// <summary>
        /// An item cast to the left screen is unmuted once it shows there.
        /// </summary>
        [JsonProperty]
        public bool CastScreenLeft_AutoUnMute
        {
            get => _CastScreenLeft_AutoUnMute;
            set => this.RaiseAndSetIfChanged(ref _CastScreenLeft_AutoUnMute, value);
        }

        private bool _CastScreenTop_AutoUnMute;

        /// <summary>
        /// An item cast to the top screen is unmuted once it shows there.
        /// </summary>
        [JsonProperty]
        public bool CastScreenTop_AutoUnMute
        {
            get => _CastScreenTop_AutoUnMute;
            set => this.RaiseAndSetIfChanged(ref _CastScreenTop_AutoUnMute, value);
        }

        private bool _CastScreenTopLeft_AutoUnMute;

        /// <summary>
        /// An item cast to the top-left screen is unmuted once it shows there.
        /// </summary>
        [JsonProperty]
        public bool CastScreenTopLeft_AutoUnMute
        {
            get => _CastScreenTopLeft_AutoUnMute;
            set => this.RaiseAndSetIfChanged(ref _CastScreenTopLeft_AutoUnMute, value);
        }

        private bool _CastScreenTopRight_AutoUnMute;

        /// <summary>
        /// An item cast to the top-right screen is unmuted once it shows there.
        /// </summary>
        [JsonProperty]
        public bool CastScreenTopRight_AutoUnMute
        {
            get => _CastScreenTopRight_AutoUnMute;
            set => this.RaiseAndSetIfChanged(ref _CastScreenTopRight_AutoUnMute, value);
        }

        private bool _CastScreenRight_AutoUnMute;

        /// <summary>
        /// An item cast to the right screen is unmuted once it shows there.
        /// </summary>
        [JsonProperty]
        public bool CastScreenRight_AutoUnMute
        {
            get => _CastScreenRight_AutoUnMute;
            set => this.RaiseAndSetIfChanged(ref _CastScreenRight_AutoUnMute, value);
        }

        /// <summary>The app's folder, where its Assets (e.g. the zoomed reader page) lie.</summary>
        [JsonIgnore]
        public string LocalFilePath => System.AppDomain.CurrentDomain.BaseDirectory;
    }
}
