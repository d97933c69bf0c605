// Stand-in for gong-wpf-dragdrop: the DragDrop entry point with its default drop handler, and the drop target
// adorners (a highlight frame around the target).
using System;
using System.Collections;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        public static IDropTarget DefaultDropHandler { get; } = new DefaultDropHandler();
    }

    /// <summary>
    /// Accepts a drop when there is data and a target list; on drop, inserts the data into the target list at the
    /// insert index, and for a move removes it from its source list first (within one list this reorders it).
    /// </summary>
    public class DefaultDropHandler : IDropTarget
    {
        public virtual void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo?.Data != null && dropInfo.TargetCollection is IList target && !target.IsReadOnly)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                if (dropInfo.Effects == DragDropEffects.None)
                {
                    dropInfo.Effects = DragDropEffects.Move;
                }
            }
            else if (dropInfo != null)
            {
                dropInfo.Effects = DragDropEffects.None;
            }
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            if (dropInfo?.Data == null || !(dropInfo.TargetCollection is IList target) || target.IsReadOnly)
            {
                return;
            }

            var item = dropInfo.Data;
            var insertIndex = dropInfo.InsertIndex < 0 ? target.Count : Math.Min(dropInfo.InsertIndex, target.Count);
            var source = dropInfo.DragInfo?.SourceCollection as IList;
            var isMove = dropInfo.Effects.HasFlag(DragDropEffects.Move);

            if (isMove && source != null && !source.IsReadOnly)
            {
                var sourceIndex = source.IndexOf(item);
                if (sourceIndex >= 0)
                {
                    if (ReferenceEquals(source, target) && sourceIndex < insertIndex)
                    {
                        // Removing the item first shifts the later positions down by one.
                        insertIndex--;
                    }

                    source.RemoveAt(sourceIndex);
                }
            }

            target.Insert(Math.Min(insertIndex, target.Count), item);
        }
    }

    public static class DropTargetAdorners
    {
        public static Type Highlight => typeof(DropTargetHighlightAdorner);
        public static Type Insert => typeof(DropTargetInsertionAdorner);
    }

    public abstract class DropTargetAdorner : Adorner
    {
        protected DropTargetAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            IsHitTestVisible = false;
        }
    }

    /// <summary>Frames the target element.</summary>
    public class DropTargetHighlightAdorner : DropTargetAdorner
    {
        public DropTargetHighlightAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var rect = new Rect(AdornedElement.RenderSize);
            drawingContext.DrawRectangle(null, new Pen(SystemColors.HighlightBrush, 2), rect);
        }
    }

    /// <summary>Draws a line along the target element's top edge.</summary>
    public class DropTargetInsertionAdorner : DropTargetAdorner
    {
        public DropTargetInsertionAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var width = AdornedElement.RenderSize.Width;
            drawingContext.DrawLine(new Pen(SystemColors.HighlightBrush, 2), new Point(0, 0), new Point(width, 0));
        }
    }
}
