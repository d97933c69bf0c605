/*
 * Page range in which AllPages and explicit bounds exclude each other. Setting AllPages to true
 * sets both bounds to -1, and setting either bound clears AllPages.
 */
namespace Fennedor.Reactiv.GhostscriptSharp.Settings
{
  public class GhostscriptPages
  {
    bool _allPages = false;
    int _start;
    int _end;

    public bool AllPages
    {
      get { return _allPages; }
      set { if (value) { _start = _end = -1; } _allPages = value; }
    }

    public int Start
    {
      get { return _start; }
      set { _allPages = false; _start = value; }
    }

    public int End
    {
      get { return _end; }
      set { _allPages = false; _end = value; }
    }
  }
}
