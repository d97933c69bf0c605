/*
 * Holds one spatial layer's encoder settings as plain fields behind get/set properties, starting
 * from fixed defaults set in the constructor. DeepCopy builds a fresh default instance and
 * overwrites every field, so the copy gets its own slice array instead of sharing this one.
 * Disposal releases nothing: the finalizer path and the explicit Dispose path both only write a
 * debug trace. Dispose also suppresses the finalizer, so a disposed instance is not finalized
 * later.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Fennedor.Reactiv.DirectX
{
    public class EncoderSpatialLayerConfig : global::System.IDisposable
    {
        float frameRate;

        ProfileIdc profileIdc;

        LevelIdc levelIdc;

        int dLayerQp;

        SliceMode sliceMode;

        int sliceNum;

        /// <summary>
        /// Per-slice values; the constructor allocates 35 zeroed entries and DeepCopy relies on
        /// that fixed size for its target array.
        /// </summary>
        int[] sliceMBNum;

        int sliceSizeConstraint;
        bool videoSignalTypePresent;

        VideoFormatSPS videoFormat;

        bool fullRange;

        bool colorDescriptionPresent;

        ColorPrimaries colorPrimaries;

        TransferCharacteristics transferCharacteristics;

        ColorMatrix colorMatrix;

        bool aspectRatioPresent;

        SampleAspectRatio aspectRatio;

        int aspectRatioExtWidth;

        int aspectRatioExtHeight;

        /// <summary>
        /// Defaults are 30 fps, the Baseline profile, Level40, QP 0, and size-limited slicing with
        /// a constraint of 1100. Every presence flag starts off, so the format, color and aspect
        /// values stay unspecified and the extended width and height stay 0.
        /// </summary>
        public EncoderSpatialLayerConfig()
        {
            this.frameRate = 30.0f;
            this.profileIdc = ProfileIdc.Baseline;
            this.levelIdc = LevelIdc.Level40;
            this.dLayerQp = 0;
            this.sliceMode = SliceMode.SizeLimited;
            this.sliceNum = 0;
            // The runtime zero-fills the array, so every slice entry starts at 0.
            this.sliceMBNum = new int[35];
            this.sliceSizeConstraint = 1100;
            this.videoSignalTypePresent = false;
            this.videoFormat = VideoFormatSPS.VidFmt_Unspecified;
            this.fullRange = false;
            this.colorDescriptionPresent = false;
            this.colorPrimaries = ColorPrimaries.ColorPrimaries_Unspecified;
            this.transferCharacteristics = TransferCharacteristics.TransferCharacteristics_Unspecified;
            this.colorMatrix = ColorMatrix.ColorMatrix_Unspecified;
            this.aspectRatioPresent = false;
            this.aspectRatio = SampleAspectRatio.Unspecified;
            this.aspectRatioExtWidth = 0;
            this.aspectRatioExtHeight = 0;
        }

        /// <summary>
        /// Runs only if Dispose() was never called, because Dispose suppresses finalization; it
        /// passes false since other managed objects may already be finalized.
        /// </summary>
        ~EncoderSpatialLayerConfig()
        {
            this.Dispose(false);
        }

        public float FrameRate { get { return this.frameRate; } set { this.frameRate = value; } }
        public ProfileIdc ProfileIdc { get { return this.profileIdc; } set { this.profileIdc = value; } }
        public LevelIdc LevelIdc { get { return this.levelIdc; } set { this.levelIdc = value; } }
        public int DLayerQp { get { return this.dLayerQp; } set { this.dLayerQp = value; } }
        public SliceMode SliceMode { get { return this.sliceMode; } set { this.sliceMode = value; } }
        public int SliceNum { get { return this.sliceNum; } set { this.sliceNum = value; } }

        /// <summary>
        /// Gets and sets the array reference itself, so editing the returned array, or keeping a
        /// reference to an assigned one, changes this instance too; DeepCopy is the way to get an
        /// independent array.
        /// </summary>
        public int[] SliceMBNum { get { return this.sliceMBNum; } set { this.sliceMBNum = value; } }
        public int SliceSizeConstraint { get { return this.sliceSizeConstraint; } set { this.sliceSizeConstraint = value; } }
        /// <summary>
        /// U1 marshals the bool as a single byte when it crosses an interop boundary, instead of
        /// the default four-byte Win32 BOOL; the other bool properties do the same.
        /// </summary>
        public bool VideoSignalTypePresent { [return: MarshalAs(UnmanagedType.U1)] get { return this.videoSignalTypePresent; } [param: MarshalAs(UnmanagedType.U1)] set { this.videoSignalTypePresent = value; } }
        public VideoFormatSPS VideoFormat { get { return this.videoFormat; } set { this.videoFormat = value; } }
        public bool FullRange { [return: MarshalAs(UnmanagedType.U1)] get { return this.fullRange; } [param: MarshalAs(UnmanagedType.U1)] set { this.fullRange = value; } }
        public bool ColorDescriptionPresent{ [return: MarshalAs(UnmanagedType.U1)] get { return this.colorDescriptionPresent; } [param: MarshalAs(UnmanagedType.U1)] set { this.colorDescriptionPresent = value; } }
        public ColorPrimaries ColorPrimaries { get { return this.colorPrimaries; } set { this.colorPrimaries = value; } }
        public TransferCharacteristics TransferCharacteristics { get { return this.transferCharacteristics; } set { this.transferCharacteristics = value; } }
        public ColorMatrix ColorMatrix { get { return this.colorMatrix; } set { this.colorMatrix = value; } }
        public bool AspectRatioPresent { [return: MarshalAs(UnmanagedType.U1)] get { return this.aspectRatioPresent; } [param: MarshalAs(UnmanagedType.U1)] set { this.aspectRatioPresent = value; } }
        public SampleAspectRatio AspectRatio { get { return this.aspectRatio; } set { this.aspectRatio = value; } }
        public int AspectRatioExtWidth { get { return this.aspectRatioExtWidth; } set { this.aspectRatioExtWidth = value; } }
        public int AspectRatioExtHeight { get { return this.aspectRatioExtHeight; } set { this.aspectRatioExtHeight = value; } }

        /// <summary>
        /// Starts from a default instance, so the target already owns a new 35-entry array, and
        /// then copies each scalar field directly.
        /// </summary>
        public EncoderSpatialLayerConfig DeepCopy()
        {
            EncoderSpatialLayerConfig newScale = new EncoderSpatialLayerConfig();

            newScale.frameRate = this.frameRate;
            newScale.profileIdc = this.profileIdc;
            newScale.levelIdc = this.levelIdc;
            newScale.dLayerQp = this.dLayerQp;
            newScale.sliceMode = this.sliceMode;
            newScale.sliceNum = this.sliceNum;
            newScale.sliceSizeConstraint = this.sliceSizeConstraint;
            newScale.videoSignalTypePresent = this.videoSignalTypePresent;
            newScale.videoFormat = this.videoFormat;
            newScale.fullRange = this.fullRange;
            newScale.colorDescriptionPresent = this.colorDescriptionPresent;
            newScale.colorPrimaries = this.colorPrimaries;
            newScale.transferCharacteristics = this.transferCharacteristics;
            newScale.colorMatrix = this.colorMatrix;
            newScale.aspectRatioPresent = this.aspectRatioPresent;
            newScale.aspectRatio = this.aspectRatio;
            newScale.aspectRatioExtWidth = this.aspectRatioExtWidth;
            newScale.aspectRatioExtHeight = this.aspectRatioExtHeight;
            // Copies element by element into the target's own array, with the loop bounded by this
            // array's length. That length must be at most 35 and the array must not be null;
            // otherwise the write or the Length read throws. A shorter array leaves the rest at 0:
            // a 10-entry array gives a copy whose entries 10 through 34 are 0.
            for (int i = 0; i < this.sliceMBNum.Length; i++)
            {
                newScale.sliceMBNum[i] = this.sliceMBNum[i];
            }
            return newScale;
        }

        [global::System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches only trace, since every field is a value or a managed array;
            // Debug.WriteLine is compiled out of non-DEBUG builds.
            if (disposing)
            {
                Debug.WriteLine("Release EncoderSpatialLayerConfig");
            }
            else
            {
                Debug.WriteLine("Release EncoderSpatialLayerConfig");
            }
        }

        /// <summary>
        /// Standard dispose pattern: the disposing branch runs first, then finalization is
        /// cancelled so the finalizer does not trace again.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            global::System.GC.SuppressFinalize(this);
        }
    }
}
