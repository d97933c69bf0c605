/*
 * Settings for a Ghostscript conversion: output device, page range, page size and resolution. The
 * page range and page size start as new default objects, while Device and Resolution start at
 * their type defaults.
 */
using Fennedor.Reactiv.GhostscriptSharp.Settings;
using System.Drawing;

namespace Fennedor.Reactiv.GhostscriptSharp
{
  public class GhostscriptSettings
  {
    private GhostscriptPages _pages = new GhostscriptPages();
    private GhostscriptDevices _device;
    private GhostscriptPageSize _size = new GhostscriptPageSize();
    /// <summary>
    /// A System.Drawing.Size, so its width and height are both 0 until it is set.
    /// </summary>
    private System.Drawing.Size _resolution;

    public GhostscriptSettings()
    {
    }

    public GhostscriptDevices Device
    {
      get { return _device; }
      set { _device = value; }
    }

    public GhostscriptPages Page
    {
      get { return _pages; }
      set { _pages = value; }
    }

    public System.Drawing.Size Resolution
    {
      get { return _resolution; }
      set { _resolution = value; }
    }

    public GhostscriptPageSize Size
    {
      get { return _size; }
      set { _size = value; }
    }
  }
}
