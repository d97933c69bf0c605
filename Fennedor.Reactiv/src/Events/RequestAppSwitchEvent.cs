/*
 * Message carrying the AppID of the app to switch to.
 */
namespace Fennedor.Reactiv.Events
{
    public class RequestAppSwitchEvent
    {
        public RequestAppSwitchEvent(AppID appID)
        {
            AppId = appID;
        }
        public AppID AppId { get; private set; }
    }
}
