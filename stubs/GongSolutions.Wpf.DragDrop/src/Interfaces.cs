// Stand-in for gong-wpf-dragdrop: the drag source / drop target handler interfaces and the drag and drop
// information handed to them (members as the app's handlers use them, plus the collections the default drop
// handler works on).
using System;
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        /// <summary>The data dragged; a drag source sets it in StartDrag.</summary>
        object Data { get; set; }

        /// <summary>The effects the drag allows; a drag source sets it in StartDrag.</summary>
        DragDropEffects Effects { get; set; }

        /// <summary>Where the drag started, relative to the source control.</summary>
        Point DragStartPosition { get; }

        /// <summary>The collection the dragged item came from and its index there.</summary>
        IEnumerable SourceCollection { get; }
        int SourceIndex { get; }
        object SourceItem { get; }
    }

    public interface IDropInfo
    {
        object Data { get; }
        IDragInfo DragInfo { get; }

        /// <summary>Where the pointer is, relative to the target control.</summary>
        Point DropPosition { get; }

        /// <summary>The adorner type to show over the target (see <see cref="DropTargetAdorners"/>).</summary>
        Type DropTargetAdorner { get; set; }

        /// <summary>The effect the target accepts; None refuses the drop.</summary>
        DragDropEffects Effects { get; set; }

        /// <summary>The index in the target collection the item would be inserted at.</summary>
        int InsertIndex { get; }

        IEnumerable TargetCollection { get; }
    }

    public interface IDragSource
    {
        void StartDrag(IDragInfo dragInfo);
        bool CanStartDrag(IDragInfo dragInfo);
        void Dropped(IDropInfo dropInfo);
        void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo);
        void DragCancelled();
        bool TryCatchOccurredException(Exception exception);
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }
}
