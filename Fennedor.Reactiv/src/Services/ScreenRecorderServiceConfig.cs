/*
 * Holds screen recording settings as a reactive object whose setters notify bindings only on real
 * changes, persisted with Newtonsoft.Json. Properties marked JsonProperty are saved and read back,
 * while the email and social-media preset values are JsonIgnore, so a loaded config always takes
 * them from the field initializers. Newtonsoft builds instances through the public constructor, so
 * any value missing from the JSON keeps the constructor's default, including the H.265 setting
 * that depends on the wall SKU. Clone returns a shallow copy.
 */
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;
using Newtonsoft.Json;
using ReactiveUI;
using System.Windows;

namespace Fennedor.Reactiv.Services
{
    public class ScreenRecorderServiceConfig : ReactiveObject
    {
        private bool _UseBitrate;

        private bool includeMousePointer;
        private MicrophoneDevice microphone;
        private string outputFile;
        private bool useDesktopDuplicationCaptureApi;
        private bool useH265Encoding;
        private ScreenRecSourceType _ScreenRecSourceType;
        /// <summary>
        /// Fps, Quality, Bitrate, SampleRate and AudioBitrate are assigned the same values again in
        /// the constructor, so changing one of these defaults means changing both places.
        /// </summary>
        private int fps = 30;
        private int _Quality = 50;
        /// <summary>
        /// Preset values live only in these initializers: because they are not saved, a reloaded
        /// config resets them to 1, 67, 500 and 3500 whatever they held before saving.
        /// </summary>
        private int _EmailPreset_Quality = 1;
        private int _SocialMediaPreset_Quality = 67;
        private int bitrate = 2500;
        /// <summary>
        /// Unlike the preset bitrates, Custom_Bitrate is saved.
        /// </summary>
        private int _Custom_Bitrate = 2500;
        private int _EmailPreset_Bitrate = 500;
        private int _SocialMediaPreset_Bitrate = 3500;
        private int sampleRate = 48000;
        private int audioBitrate = 128;
        private string _DefaultSaveFolder = string.Empty;
        private string _DefaultSaveFolderSTAGE = string.Empty;
        private string _DefaultSaveFolderSCRIBBLE = string.Empty;
        /// <summary>
        /// The constructor leaves this alone, so a new config, or one loaded from JSON without it,
        /// starts at Email.
        /// </summary>
        private ScreenRecPreset _LastSelectedPreset = ScreenRecPreset.Email;

        /// <summary>
        /// Assignments go through the setters, and every value matches its field's initial value
        /// except UseH265Encoding, which changes and raises a notification only when IsWallSku is
        /// true.
        /// </summary>
        public ScreenRecorderServiceConfig()
        {
            Fps = 30;
            Quality = 50;
            Bitrate = 2500;
            SampleRate = 48000;
            AudioBitrate = 128;
            Microphone = null;
            OutputFile = null;
            UseDesktopDuplicationCaptureApi = false;
            UseH265Encoding = AppInfo.Instance.IsWallSku; // set default to true if in wall sku
            DefaultSaveFolder = string.Empty;
            DefaultSaveFolderSTAGE = string.Empty;
            DefaultSaveFolderSCRIBBLE = string.Empty;
        }

        /// <summary>
        /// MemberwiseClone copies every field, so numbers, flags and strings are independent
        /// afterwards, but both copies share the same Microphone object and see changes to its
        /// members.
        /// </summary>
        public ScreenRecorderServiceConfig Clone()
        {
            return (ScreenRecorderServiceConfig)this.MemberwiseClone();
        }

        /// <summary>
        /// Not set by the constructor, so it starts at the enum's zero value unless JSON supplies
        /// one.
        /// </summary>
        [JsonProperty]
		public ScreenRecSourceType ScreenRecSourceType
		{
            get
            {
                return _ScreenRecSourceType;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _ScreenRecSourceType, value);
            }
        }

        [JsonProperty]
        public ScreenRecPreset LastSelectedPreset
		{
            get
            {
                return _LastSelectedPreset;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _LastSelectedPreset, value);
            }
        }


        [JsonProperty]
        public int Fps
        {
            get
            {
                return fps;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref fps, value);
            }
        }

        [JsonProperty]
        public bool UseDesktopDuplicationCaptureApi
        {
            get
            {
                return useDesktopDuplicationCaptureApi;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref useDesktopDuplicationCaptureApi, value);
            }
        }

        [JsonProperty]
        public bool UseH265Encoding
        {
            get
            {
                return useH265Encoding;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref useH265Encoding, value);
            }
        }

        /// <summary>
        /// An empty string, not null, is the unset value for all three save folders.
        /// </summary>
        [JsonProperty]
        public string DefaultSaveFolder
        {
            get
            {
                return _DefaultSaveFolder;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _DefaultSaveFolder, value);
            }
        }

        [JsonProperty]
        public string DefaultSaveFolderSTAGE
        {
            get
            {
                return _DefaultSaveFolderSTAGE;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _DefaultSaveFolderSTAGE, value);
            }
        }

        [JsonProperty]
        public string DefaultSaveFolderSCRIBBLE
        {
            get
            {
                return _DefaultSaveFolderSCRIBBLE;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _DefaultSaveFolderSCRIBBLE, value);
            }
        }

        /// <summary>
        /// Not set by the constructor; it stays false unless loaded or changed.
        /// </summary>
        [JsonProperty]
        public bool UseBitrate
        {
            get
            {
                return _UseBitrate;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _UseBitrate, value);
            }
        }

        /// <summary>
        /// Bitrate and Custom_Bitrate both start at 2500 and are saved separately; nothing in this
        /// class keeps them in step.
        /// </summary>
        [JsonProperty]
        public int Bitrate
        {
            get
            {
                return bitrate;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref bitrate, value);
            }
        }

        [JsonProperty]
        public int Quality
        {
            get
            {
                return _Quality;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Quality, value);
            }
        }

        /// <summary>
        /// The setter still raises notifications, so the UI can bind to this value even though it
        /// is not saved.
        /// </summary>
        [JsonIgnore]
        public int EmailPreset_Quality
        {
            get
            {
                return _EmailPreset_Quality;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _EmailPreset_Quality, value);
            }
        }

        [JsonIgnore]
        public int SocialMediaPreset_Quality
        {
            get
            {
                return _SocialMediaPreset_Quality;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _SocialMediaPreset_Quality, value);
            }
        }

        [JsonProperty]
        public int Custom_Bitrate
        {
            get
            {
                return _Custom_Bitrate;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Custom_Bitrate, value);
            }
        }


        [JsonIgnore]
        public int EmailPreset_Bitrate
        {
            get
            {
                return _EmailPreset_Bitrate;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _EmailPreset_Bitrate, value);
            }
        }

        [JsonIgnore]
        public int SocialMediaPreset_Bitrate
        {
            get
            {
                return _SocialMediaPreset_Bitrate;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _SocialMediaPreset_Bitrate, value);
            }
        }

        [JsonProperty]
        public int SampleRate
        {
            get
            {
                return sampleRate;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref sampleRate, value);
            }
        }

        [JsonProperty]
        public int AudioBitrate
        {
            get
            {
                return audioBitrate;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref audioBitrate, value);
            }
        }

        /// <summary>
        /// Saved as a nested object, so MicrophoneDevice's own members decide what is stored; the
        /// constructor's null is written as null under default serializer settings.
        /// </summary>
        [JsonProperty]
        public MicrophoneDevice Microphone
        {
            get
            {
                return microphone;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref microphone, value);
            }
        }

        /// <summary>
        /// Carries no Json attribute; under Newtonsoft's default opt-out member handling a public
        /// property like this is still serialized, since only JsonIgnore excludes it.
        /// </summary>
        public string OutputFile
        {
            get
            {
                return outputFile;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref outputFile, value);
            }
        }

        /// <summary>
        /// Also unattributed, and never set by the constructor, so it starts false.
        /// </summary>
        public bool IncludeMousePointer
        {
            get
            {
                return includeMousePointer;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref includeMousePointer, value);
            }
        }
    }
}
