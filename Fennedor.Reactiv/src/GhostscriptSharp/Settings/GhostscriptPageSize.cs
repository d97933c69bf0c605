/*
 * Holds either a named page size or a manual size, never both. Setting Manual changes Native to
 * UNDEFINED, and setting Native changes Manual to 0 by 0.
 */
namespace Fennedor.Reactiv.GhostscriptSharp.Settings
{
  public class GhostscriptPageSize
  {
    GhostscriptPageSizes _fixed;
    System.Drawing.Size _manual;

    public System.Drawing.Size Manual
    {
      get
      {
        return _manual;
      }
      set
      {
        _fixed = GhostscriptPageSizes.UNDEFINED;
        _manual = value;
      }
    }

    public GhostscriptPageSizes Native
    {
      get
      {
        return _fixed;
      }
      set
      {
        _fixed = value;
        _manual = new System.Drawing.Size(0, 0);
      }
    }
  }
}
