/*
 * An abstract base stores the ScatterViewItem that a manipulation event refers to. Five subclasses
 * add nothing but their type, so subscribers tell pinned, unpinned, single-touch, multi-touch and
 * no-touch events apart by type alone.
 */
using Fennedor.Reactiv.Controls;

namespace Fennedor.Reactiv.Events
{
    public abstract class ScatterItemManipEvent
    {
        /// <summary>
        /// Set once by the constructor and never checked, so a null item is passed on to
        /// subscribers as it is.
        /// </summary>
        public ScatterViewItem scatterViewItem { get; private set; }
        public ScatterItemManipEvent(ScatterViewItem scatterViewItem)
        {
            this.scatterViewItem = scatterViewItem;
        }
    }

    public class ScatterItemPinnedEvent : ScatterItemManipEvent
    {
        public ScatterItemPinnedEvent(ScatterViewItem scatterViewItem) : base(scatterViewItem)
        {
            
        }
    }

    public class ScatterItemUnPinnedEvent : ScatterItemManipEvent
    {
        public ScatterItemUnPinnedEvent(ScatterViewItem scatterViewItem) : base(scatterViewItem)
        {

        }
    }

    public class ScatterItemSingleTouchEvent : ScatterItemManipEvent
    {
        public ScatterItemSingleTouchEvent(ScatterViewItem scatterViewItem) : base(scatterViewItem)
        {

        }
    }

    public class ScatterItemMultiTouchEvent : ScatterItemManipEvent
    {
        public ScatterItemMultiTouchEvent(ScatterViewItem scatterViewItem) : base(scatterViewItem)
        {

        }
    }

    public class ScatterItemNoTouchesEvent : ScatterItemManipEvent
    {
        public ScatterItemNoTouchesEvent(ScatterViewItem scatterViewItem) : base(scatterViewItem)
        {

        }
    }
}
