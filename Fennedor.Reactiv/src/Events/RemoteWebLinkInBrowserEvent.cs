/*
 * Message carrying one link string in a public field that the constructor overwrites.
 */
namespace Fennedor.Reactiv.Events
{
    public class RemoteWebLinkInBrowserEvent
    {
        public string Link = "";

        public RemoteWebLinkInBrowserEvent(string link)
        {
            Link = link;
        }
    }
}
