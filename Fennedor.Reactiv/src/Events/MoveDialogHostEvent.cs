/*
 * Message carrying x and y values for the dialog host, plus an Inverse flag.
 */
namespace Fennedor.Reactiv.Events
{
  public class MoveDialogHostEvent
  {
    public MoveDialogHostEvent(double x, double y, bool inverse)
    {
      X = x;
      Y = y;
      Inverse = inverse;
    }

    public bool Inverse { get; private set; }

    public double X { get; private set; }

    public double Y { get; private set; }
  }
}
