/*
 * Wraps a MediaItemViewModel for a scatter view; it has the same shape as AddMediaItemEvent but is
 * a distinct message type.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
        public class AddScatterViewItemEvent
        {
                public AddScatterViewItemEvent(MediaItemViewModel mi)
                {
                        MediaItemView = mi;
                }

                public MediaItemViewModel MediaItemView { get; private set; }
        }
}
