namespace Fennedor.Controls
{
    /// <summary>
    /// Direction DynamicGrid optimises and orders in (the misspelt member is the name the code uses).
    /// </summary>
    public enum DynamicGridDirection
    {
        Vertical,
        Hortizontal,
    }

    /// <summary>
    /// Where PopupExtensions places a popup relative to its target; None leaves the popup's own placement.
    /// </summary>
    public enum CustomPlacementMode
    {
        None,
        Top,
        TopLeft,
        TopRight,
        RightTop,
    }

    /// <summary>
    /// How a list of items (workspaces, media) is sorted.
    /// </summary>
    public enum SortOption
    {
        NameAscending,
        NameDescending,
        AlphabeticalAscending,
        AlphabeticalDescending,
        DateTimeAscending,
        DateTimeDescending,
        NewestToOldest,
        OldestToNewest,
    }

    public interface IPlatformOperations
    {
        /// <summary>The device orientation, or null when the platform reports none.</summary>
        string GetOrientation();
    }
}
