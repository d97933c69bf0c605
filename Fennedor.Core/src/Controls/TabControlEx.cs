namespace Fennedor.Controls;

using System.Windows.Controls;

/// <summary>
/// The tab control the library bar is laid out with (LibraryView3 gives it its own template).
/// </summary>
public class TabControlEx : TabControl
{
}
