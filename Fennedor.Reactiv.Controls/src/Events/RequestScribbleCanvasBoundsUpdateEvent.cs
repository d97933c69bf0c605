/*
 * An event type with no data, so subscribers react to an instance arriving and nothing more.
 */
namespace Fennedor.Reactiv.Events
{
    public class RequestScribbleCanvasBoundsUpdateEvent
    {
        public RequestScribbleCanvasBoundsUpdateEvent()
        { }
    }
}
