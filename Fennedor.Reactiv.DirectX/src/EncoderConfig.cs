/*
 * Holds the encoder's settings as a mutable set of values: global scalar options plus an array of
 * per-layer EncoderSpatialLayerConfig objects. The constructor gives every field a default and
 * creates the layers. The properties read and write the fields directly. DeepCopy builds an
 * independent config by copying each scalar and deep copying each layer. No setter checks a value
 * or relates it to another, so keeping settings consistent with one another is up to callers.
 * Dispose() and the finalizer both go through Dispose(bool).
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Fennedor.Reactiv.DirectX
{
    /// <summary>
    /// Global encoder settings plus one EncoderSpatialLayerConfig per spatial layer. Dispose only
    /// writes a debug line and does not dispose the layers.
    /// </summary>
    public class EncoderConfig : global::System.IDisposable
    {
        /// <summary>
        /// Each field below backs the property of the same name. The constructor sets every one,
        /// and DeepCopy copies every one by hand, so a field added here without a matching line in
        /// DeepCopy keeps its constructor default in copies.
        /// </summary>
        UsageType usageType;

        RateControlMode rcMode;

        float maxFrameRate;

        ComplexityMode complexityMode;
        int intraPeriod;

        int numRefFrame;

        ParameterSetStrategy spsPpsIdStrategy;

        bool prefixNalAddingControl;

        bool enableSsei;

        bool simulcastAvc;

        bool paddingFlag;

        int entropyCodingModeFlag;

        bool enableFrameSkip;

        int minQP;

        int maxQP;

        int maxNalSize;

        bool enableLongTermReference;

        int ltrNumber;

        int ltrMarkPeriod;

        int multipleThreadIdc;

        bool useLoadBalancing;

        int loopFilterDisableIdc;

        int loopFilterAlphaC0Offset;

        int loopFilterBetaOffset;

        bool enableDenoise;

        bool enableBackgroundDetection;

        bool enableAdaptiveQuant;

        bool enableFrameCroppingFlag;

        bool enableSceneChangeDetect;
        bool isLosslessLink;

        int temporalLayerNum;

        int spatialLayerNum;

        /// <summary>
        /// Only the constructor assigns this field, and no setter exists, so each config keeps the
        /// same one-entry array for its whole life; only the elements inside it can change.
        /// </summary>
        EncoderSpatialLayerConfig[] spatialLayers;

        public EncoderConfig()
        {
            // Every default below is a plain constant that depends on no other field, so the order
            // of these assignments does not matter.
            this.usageType = UsageType.CameraVideoRealTime;
            this.rcMode = RateControlMode.BitrateMode;
            // Matches the default FrameRate of 30 in each EncoderSpatialLayerConfig, but nothing
            // keeps this global value and a layer's rate in step once either is changed.
            this.maxFrameRate = 30.0f;
            this.complexityMode = ComplexityMode.Medium;
            this.intraPeriod = 0;
            // Stored as -1 by default; any meaning of a negative count is left to whatever
            // consumes this setting.
            this.numRefFrame = -1;
            this.spsPpsIdStrategy = ParameterSetStrategy.ConstantId;
            this.prefixNalAddingControl = false;
            this.enableSsei = false;
            this.simulcastAvc = false;
            this.paddingFlag = false;
            this.entropyCodingModeFlag = 0;
            this.enableFrameSkip = false;
            // Default QP bounds are 20 to 63; nothing here checks that MinQP stays at or below
            // MaxQP.
            this.minQP = 20;
            this.maxQP = 63;
            // 1100 matches the default SliceSizeConstraint of each spatial layer.
            this.maxNalSize = 1100;
            this.enableLongTermReference = false;
            // LtrNumber and LtrMarkPeriod are stored with these values even though
            // EnableLongTermReference starts false; the config keeps them regardless of that flag.
            this.ltrNumber = 0;
            this.ltrMarkPeriod = 30;
            this.multipleThreadIdc = 0;
            // UseLoadBalancing starts true while MultipleThreadIdc starts at 0; the two are stored
            // independently and nothing here reconciles them.
            this.useLoadBalancing = true;
            this.loopFilterDisableIdc = 0;
            this.loopFilterAlphaC0Offset = 0;
            this.loopFilterBetaOffset = 0;
            this.enableDenoise = false;
            this.enableBackgroundDetection = false;
            // Adaptive quantization, frame cropping and scene-change detection start enabled,
            // while denoise, background detection and the lossless-link flag in this block start
            // disabled.
            this.enableAdaptiveQuant = true;
            this.enableFrameCroppingFlag = true;
            this.enableSceneChangeDetect = true;
            this.isLosslessLink = false;
            this.temporalLayerNum = 1;
            // SpatialLayerNum is only a stored number; the array below always has one entry and
            // does not grow or shrink when SpatialLayerNum changes.
            this.spatialLayerNum = 1;
            {
                // Exactly one layer is allocated, so with the default SpatialLayerNum of 1 the
                // count and the array agree.
                this.spatialLayers = new EncoderSpatialLayerConfig[1];

                for (int i = 0; i < this.spatialLayers.Length; i++)
                {
                    // Each slot gets its own instance so layers never share state and
                    // SpatialLayers never holds null by default.
                    this.spatialLayers[i] = new EncoderSpatialLayerConfig();
                }
            }
        }

        ~EncoderConfig()
        {
            // Runs only for instances whose Dispose() was never called, because Dispose()
            // suppresses finalization. Passing false marks the call as coming from the finalizer,
            // though Dispose(bool) does the same thing either way.
            this.Dispose(false);
        }


        /// <summary>
        /// Every property below writes its field as given with no range or consistency check. For
        /// example, setting MaxFrameRate to -5 or LtrNumber to 1000 is stored unchanged and read
        /// back as the same value.
        /// </summary>
        public UsageType UsageType { get { return this.usageType; } set { this.usageType = value; } }
        public RateControlMode RcMode { get { return this.rcMode; } set { this.rcMode = value; } }
        public float MaxFrameRate { get { return this.maxFrameRate; } set { this.maxFrameRate = value; } }
        public ComplexityMode ComplexityMode { get { return this.complexityMode; } set { this.complexityMode = value; } }
        public int IntraPeriod { get { return this.intraPeriod; } set { this.intraPeriod = value; } }
        public int NumRefFrame { get { return this.numRefFrame; } set { this.numRefFrame = value; } }
        public ParameterSetStrategy SpsPpsIdStrategy { get { return this.spsPpsIdStrategy; } set { this.spsPpsIdStrategy = value; } }
        public bool PrefixNalAddingControl { [return: MarshalAs(UnmanagedType.U1)] get { return this.prefixNalAddingControl; } [param: MarshalAs(UnmanagedType.U1)] set { this.prefixNalAddingControl = value; } }
        public bool EnableSsei { [return: MarshalAs(UnmanagedType.U1)] get { return this.enableSsei; } [param: MarshalAs(UnmanagedType.U1)] set { this.enableSsei = value; } }
        public bool SimulcastAvc { [return: MarshalAs(UnmanagedType.U1)] get { return this.simulcastAvc; } [param: MarshalAs(UnmanagedType.U1)] set { this.simulcastAvc = value; } }
        public bool PaddingFlag { [return: MarshalAs(UnmanagedType.U1)] get { return this.paddingFlag; } [param: MarshalAs(UnmanagedType.U1)] set { this.paddingFlag = value; } }
        public int EntropyCodingModeFlag { get { return this.entropyCodingModeFlag; } set { this.entropyCodingModeFlag = value; } }
        public bool EnableFrameSkip { [return: MarshalAs(UnmanagedType.U1)] get { return this.enableFrameSkip; } [param: MarshalAs(UnmanagedType.U1)] set { this.enableFrameSkip = value; } }
        public int MinQP { get { return this.minQP; } set { this.minQP = value; } }
        public int MaxQP { get { return this.maxQP; } set { this.maxQP = value; } }
        public int MaxNalSize { get { return this.maxNalSize; } set { this.maxNalSize = value; } }
        public bool EnableLongTermReference { [return: MarshalAs(UnmanagedType.U1)] get { return this.enableLongTermReference; } [param: MarshalAs(UnmanagedType.U1)] set { this.enableLongTermReference = value; } }
        public int LtrNumber { get { return this.ltrNumber; } set { this.ltrNumber = value; } }
        public int LtrMarkPeriod { get { return this.ltrMarkPeriod; } set { this.ltrMarkPeriod = value; } }
        public int MultipleThreadIdc { get { return this.multipleThreadIdc; } set { this.multipleThreadIdc = value; } }
        public bool UseLoadBalancing { [return: MarshalAs(UnmanagedType.U1)] get { return this.useLoadBalancing; } [param: MarshalAs(UnmanagedType.U1)] set { this.useLoadBalancing = value; } }
        public int LoopFilterDisableIdc { get { return this.loopFilterDisableIdc; } set { this.loopFilterDisableIdc = value; } }
        public int LoopFilterAlphaC0Offset { get { return this.loopFilterAlphaC0Offset; } set { this.loopFilterAlphaC0Offset = value; } }
        public int LoopFilterBetaOffset { get { return this.loopFilterBetaOffset; } set { this.loopFilterBetaOffset = value; } }
        public bool EnableDenoise { [return: MarshalAs(UnmanagedType.U1)] get { return this.enableDenoise; } [param: MarshalAs(UnmanagedType.U1)] set { this.enableDenoise = value; } }
        public bool EnableBackgroundDetection { [return: MarshalAs(UnmanagedType.U1)] get { return this.enableBackgroundDetection; } [param: MarshalAs(UnmanagedType.U1)] set { this.enableBackgroundDetection = value; } }
        public bool EnableAdaptiveQuant { [return: MarshalAs(UnmanagedType.U1)] get { return this.enableAdaptiveQuant; } [param: MarshalAs(UnmanagedType.U1)] set { this.enableAdaptiveQuant = value; } }
        public bool EnableFrameCroppingFlag { [return: MarshalAs(UnmanagedType.U1)] get { return this.enableFrameCroppingFlag; } [param: MarshalAs(UnmanagedType.U1)] set { this.enableFrameCroppingFlag = value; } }
        public bool EnableSceneChangeDetect { [return: MarshalAs(UnmanagedType.U1)] get { return this.enableSceneChangeDetect; } [param: MarshalAs(UnmanagedType.U1)] set { this.enableSceneChangeDetect = value; } }
        public bool IsLosslessLink { [return: MarshalAs(UnmanagedType.U1)] get { return this.isLosslessLink; } [param: MarshalAs(UnmanagedType.U1)] set { this.isLosslessLink = value; } }
        public int TemporalLayerNum { get { return this.temporalLayerNum; } set { this.temporalLayerNum = value; } }
        public int SpatialLayerNum { get { return this.spatialLayerNum; } set { this.spatialLayerNum = value; } }
        /// <summary>
        /// Getter only: the array cannot be replaced, but its elements can be reassigned or edited
        /// in place by callers.
        /// </summary>
        public EncoderSpatialLayerConfig[] SpatialLayers
        {
            get
            {
                // Returns the live array, not a copy, so edits through it change this config
                // directly, while a DeepCopy taken earlier keeps its own layers and is unaffected.
                return this.spatialLayers;
            }
        }

        /// <summary>
        /// Builds a fresh config with its own layer array, then replaces each entry with a deep
        /// copy of the matching layer.
        /// </summary>
        public EncoderConfig DeepCopy()
        {
            // The constructor gives the new config all defaults and a fresh layer array. The lines
            // below then overwrite every field, and the loop replaces the constructor's layer
            // objects with copies of this config's layers.
            EncoderConfig newEncoder = new EncoderConfig();

            // Fields are assigned directly rather than through the properties, which gives the
            // same result because each property only reads or writes its field.
            newEncoder.usageType = this.usageType;
            newEncoder.rcMode = this.rcMode;
            newEncoder.maxFrameRate = this.maxFrameRate;
            newEncoder.complexityMode = this.complexityMode;
            newEncoder.intraPeriod = this.intraPeriod;
            newEncoder.numRefFrame = this.numRefFrame;
            newEncoder.spsPpsIdStrategy = this.spsPpsIdStrategy;
            newEncoder.prefixNalAddingControl = this.prefixNalAddingControl;
            newEncoder.enableSsei = this.enableSsei;
            newEncoder.simulcastAvc = this.simulcastAvc;
            newEncoder.paddingFlag = this.paddingFlag;
            newEncoder.entropyCodingModeFlag = this.entropyCodingModeFlag;
            newEncoder.enableFrameSkip = this.enableFrameSkip;
            newEncoder.minQP = this.minQP;
            newEncoder.maxQP = this.maxQP;
            newEncoder.maxNalSize = this.maxNalSize;
            newEncoder.enableLongTermReference = this.enableLongTermReference;
            newEncoder.ltrNumber = this.ltrNumber;
            newEncoder.ltrMarkPeriod = this.ltrMarkPeriod;
            newEncoder.multipleThreadIdc = this.multipleThreadIdc;
            newEncoder.useLoadBalancing = this.useLoadBalancing;
            newEncoder.loopFilterDisableIdc = this.loopFilterDisableIdc;
            newEncoder.loopFilterAlphaC0Offset = this.loopFilterAlphaC0Offset;
            newEncoder.loopFilterBetaOffset = this.loopFilterBetaOffset;
            newEncoder.enableDenoise = this.enableDenoise;
            newEncoder.enableBackgroundDetection = this.enableBackgroundDetection;
            newEncoder.enableAdaptiveQuant = this.enableAdaptiveQuant;
            newEncoder.enableFrameCroppingFlag = this.enableFrameCroppingFlag;
            newEncoder.enableSceneChangeDetect = this.enableSceneChangeDetect;
            newEncoder.isLosslessLink = this.isLosslessLink;
            newEncoder.temporalLayerNum = this.temporalLayerNum;
            // Copied as a number only. The copy's layer array keeps the constructor's length of
            // one, whatever this value is.
            newEncoder.spatialLayerNum = this.spatialLayerNum;
            // Indexes the new array by this array's length; both are created with one entry by the
            // constructor, which keeps the indices in range.
            for (int i = 0; i < this.spatialLayers.Length; i++)
            {
                // A null entry placed in SpatialLayers by a caller makes this call throw
                // NullReferenceException.
                newEncoder.spatialLayers[i] = this.spatialLayers[i].DeepCopy();
            }
            // The returned config has its own layer array and its own layer objects, each with its
            // own slice array, so changing the copy never changes this config.
            return newEncoder;
        }

        [global::System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches log the same line; the layers in spatialLayers are not disposed here.
            if (disposing)
            {
                // Debug.WriteLine calls are compiled only when the DEBUG symbol is defined, so in
                // other builds both branches do nothing at all.
                Debug.WriteLine("Release EncoderConfig");
            }
            else
            {
                Debug.WriteLine("Release EncoderConfig");
            }
        }

        /// <summary>
        /// Calling this more than once simply logs the release line again. No flag records that the
        /// object was disposed, and the config and its properties stay usable afterwards.
        /// </summary>
        public void Dispose()
        {
            // SuppressFinalize after Dispose(true) stops the finalizer from logging a second
            // release.
            this.Dispose(true);
            global::System.GC.SuppressFinalize(this);
        }
    }
}
