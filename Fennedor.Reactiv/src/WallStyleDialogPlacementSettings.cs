namespace Fennedor.Reactiv
{
    /// <summary>Persisted opt-ins for Wall Style Dialog Placement.</summary>
    public sealed class WallStyleDialogPlacementSettings
    {
        /// <summary>
        /// Each flag opts one dialog into wall-style placement; false, the default, leaves that
        /// dialog's placement unchanged.
        /// </summary>
        public bool SettingsWindow { get; set; }

        public bool EnterWorkspaceInfoDialog { get; set; }

        public bool TutorialBrowserDialog { get; set; }

        public bool RestoreStageStateDialog { get; set; }

        /// <summary>
        /// <c>null</c> = never chosen.
        /// </summary>
        public bool? MessageBoxesNearLastClick { get; set; }
    }
}
