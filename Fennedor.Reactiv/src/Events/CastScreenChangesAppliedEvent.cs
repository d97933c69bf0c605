/*
 * Message with no payload; only its type carries meaning for subscribers.
 */
namespace Fennedor.Reactiv.Events
{
  public class CastScreenChangesAppliedEvent
  {
    public CastScreenChangesAppliedEvent()
    {
    }
  }
}
