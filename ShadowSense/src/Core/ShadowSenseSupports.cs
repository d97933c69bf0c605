namespace ShadowSense
{
    /// <summary>
    /// What the firmware of a device can do, worked out from its version. Reports that every
    /// firmware has (calibration, screen mask, touch modes, serial, revision, setup, reboot,
    /// reset calibration, detach) have no flag.
    /// </summary>
    public class ShadowSenseSupports
    {
        public static readonly ShadowSenseVersion SubIdVersion = new ShadowSenseVersion(9, 0);
        public static readonly ShadowSenseVersion AcknowledgeVersion = new ShadowSenseVersion(10, 0);
        public static readonly ShadowSenseVersion ExtendedReportsVersion = new ShadowSenseVersion(10, 0);
        public static readonly ShadowSenseVersion HoverThresholdVersion = new ShadowSenseVersion(11, 0);
        public static readonly ShadowSenseVersion AuxiliaryPortVersion = new ShadowSenseVersion(11, 10);
        public static readonly ShadowSenseVersion ComPassThroughVersion = new ShadowSenseVersion(11, 18);

        public ShadowSenseSupports(ShadowSenseVersion version)
        {
            Version = version ?? new ShadowSenseVersion();

            SubId = Version >= SubIdVersion;
            Acknowledge = Version >= AcknowledgeVersion;
            TouchModesData = true;
            HoverThreshold = Version >= HoverThresholdVersion;

            CalibrationDataEx = Version >= ExtendedReportsVersion;
            StylusData = Version >= ExtendedReportsVersion;
            StylusShadowsData = Version >= ExtendedReportsVersion;
            TouchTransformData = Version >= ExtendedReportsVersion;
            WaterReportData = Version >= ExtendedReportsVersion;
            RegionsMaskData = Version >= ExtendedReportsVersion;
            PowerModeData = Version >= ExtendedReportsVersion;

            AuxiliaryPortData = Version >= AuxiliaryPortVersion;
            VirtualButtonData = Version >= AuxiliaryPortVersion;
            DebugLedData = Version >= AuxiliaryPortVersion;
            ComPassThroughData = Version >= ComPassThroughVersion;
        }

        public ShadowSenseVersion Version { get; }

        /// <summary>Reads are requested through the Output report with a sub-ID.</summary>
        public bool SubId { get; }

        /// <summary>The device answers reads and writes with acknowledge input reports.</summary>
        public bool Acknowledge { get; }

        public bool TouchModesData { get; }
        public bool HoverThreshold { get; }
        public bool CalibrationDataEx { get; }
        public bool StylusData { get; }
        public bool StylusShadowsData { get; }
        public bool TouchTransformData { get; }
        public bool WaterReportData { get; }
        public bool RegionsMaskData { get; }
        public bool PowerModeData { get; }
        public bool AuxiliaryPortData { get; }
        public bool VirtualButtonData { get; }
        public bool DebugLedData { get; }
        public bool ComPassThroughData { get; }
    }
}
