using System;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Input file picker window state (large icons, pane and column widths, optional window size).
    /// </summary>
    public sealed class ReactivFilePickerUiSettings
    {
        /// <summary>
        /// Null means no view mode has been chosen yet, so the picker falls back to its own default
        /// rather than a stored choice.
        /// </summary>
        public System.Nullable<bool> PreferLargeIconView { get; set; }

        /// <summary>
        /// Width and height are both nullable; null means no size has been saved.
        /// </summary>
        public System.Nullable<double> WindowWidth { get; set; }

        public System.Nullable<double> WindowHeight { get; set; }

        /// <summary>Navigation pane width.</summary>
        public double NavigationPaneWidth { get; set; } = 280.0;

        public double NameColumnWidth { get; set; } = 420.0;

        public double DateModifiedColumnWidth { get; set; } = 240.0;

        public double TypeColumnWidth { get; set; } = 200.0;

        public double SizeColumnWidth { get; set; } = 140.0;

        /// <summary>
        /// Tunable thresholds for drag and scroll cancellation in the input file picker.
        /// </summary>
        public double ActivateDragCancelMinDips { get; set; } = 24.0;
        /// <summary>
        /// Kept in the same units as the minimum above, which stays at 24 unless changed.
        /// </summary>
        public double ActivateDragCancelMultiplier { get; set; } = 6.0;
        public double ActivateScrollCancelEpsilon { get; set; } = 0.25;
    }
}
