/*
 * Immutable message carrying an item's absolute path and whether it is active on the canvas.
 */
namespace Fennedor.Reactiv.Events
{
  public class ActiveOnCanvasEvent
  {
    public ActiveOnCanvasEvent(string absPath, bool isactive)
    {
      ItemPath = absPath;
      ItemActive = isactive;
    }
    public string ItemPath { get; private set; }
    public bool ItemActive { get; private set; }
  }
}
