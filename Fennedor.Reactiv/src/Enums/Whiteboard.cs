namespace Fennedor.Reactiv
{
    /// <summary>
    /// Page sizes of the whiteboard pagination. The toolbar picks its flag icon from the value:
    /// 0 none, 1 to 7 US sizes, 8 to 11 EU sizes, any other value the monitor (screen ratios).
    /// None and Full have no entry in PaginationViewModel.PaginationRatioLookUp: None marks a page
    /// known only by its rect, Full a page that covers the whole sheet.
    /// </summary>
    public enum PaginationRatio
    {
        Custom = 0,
        Letter = 1,
        HalfLetter = 2,
        Legal = 3,
        Tabloid = 4,
        C = 5,
        D = 6,
        E = 7,
        A4 = 8,
        A5 = 9,
        A3 = 10,
        DL = 11,
        LCD1 = 12,
        LCD2 = 13,
        LCD3 = 14,
        Full = -2,
        None = -1,
    }

    /// <summary>
    /// Orientation of a pagination page; Full for the full-screen page, None when only a rect is known.
    /// </summary>
    public enum PageOrientation
    {
        None,
        Portrait,
        Landscape,
        Full,
    }

    /// <summary>
    /// The ink tools of the whiteboard and annotation toolbars.
    /// </summary>
    public enum PenMode
    {
        Pen,
        Pencil,
        Highlighter,
        Eraser,
        LaserPointer,
        Select,
    }
}

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Keyboard-held editing of an annotated item (mouse drag with a key down): none, resize or rotate.
    /// </summary>
    public enum FauxKeyboardEditMode
    {
        None,
        Resize,
        Rotate,
    }
}
