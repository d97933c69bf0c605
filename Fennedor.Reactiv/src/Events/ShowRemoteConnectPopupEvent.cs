/*
 * Message carrying whether the remote connect popup should be shown.
 */
namespace Fennedor.Reactiv.Events
{
        public class ShowRemoteConnectPopupEvent
        {
                public ShowRemoteConnectPopupEvent(bool show)
                {
                        Show = show;
                }

                public bool Show { get; }
        }
}
