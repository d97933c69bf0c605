/*
 * A plain settings bag for Recorder: each property reads and writes one backing field with no
 * validation, so any value, including zero or negative numbers, is stored as given.
 */
using System.Runtime.InteropServices;

namespace Fennedor.Reactiv.DirectX
{
    public class RecorderConfig
    {
        private string filePathAndName_;
        private string audioInputDevice_;
        /// <summary>
        /// The defaults are 15 fps, bitrate 1000, 2 channels, sample rate 48000, audio bitrate 128,
        /// adapter 0 and DirectX on. The path and device strings stay null until set.
        /// </summary>
        private int fps_ = 15;
        private int bitrate_ = 1000;
        private int channel_ = 2;
        private int sample_rate_ = 48000;
        private int audio_bitrate_ = 128;
        /// <summary>
        /// The adapter id is unsigned, so it cannot hold a negative value.
        /// </summary>
        private uint adapter_id_ = 0;
        private bool enable_directx_ = true;
        

        public string filePathAndName
        {
            get { return filePathAndName_; }
            set { filePathAndName_ = value; }
        }
        public string audioInputDevice
        {
            get { return audioInputDevice_; }
            set { audioInputDevice_ = value; }
        }
        public int fps
        {
            get { return fps_; }
            set { fps_ = value; }
        }
        public int bitrate
        {
            get { return bitrate_; }
            set { bitrate_ = value; }
        }

        public int channel
        {
            get { return channel_; }
            set { channel_ = value; }
        }
        public int sample_rate
        {
            get { return sample_rate_; }
            set { sample_rate_ = value; }
        }
        public int audio_bitrate
        {
            get { return audio_bitrate_; }
            set { audio_bitrate_ = value; }
        }
        public uint adapter_id
        {
            get { return adapter_id_; }
            set { adapter_id_ = value; }
        }
        

        public bool enable_directx
        {
            // U1 marshals the bool as one byte when it crosses an interop boundary.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return enable_directx_; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { enable_directx_ = value; }
        }

    };
}
