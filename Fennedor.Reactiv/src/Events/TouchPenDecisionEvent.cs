/*
 * Message recording whether the input with a given integer id was classified as touch or pen.
 */
namespace Fennedor.Reactiv.Events
{
  public class TouchPenDecisionEvent
  {
    public enum InteractionType
    {
      Touch,
      Pen
    }

    public InteractionType Type { get; private set; }

    public int Id { get; private set; }

    public TouchPenDecisionEvent(InteractionType type, int id)
    {
      Type = type;
      Id = id;
    }
  }
}
