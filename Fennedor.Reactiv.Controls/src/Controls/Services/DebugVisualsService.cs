/*
 * Republishes debug rectangles through two observable streams: the Set methods push each bounds
 * value into a subject, and any subscribers of the matching property receive it. These subjects
 * keep no history, so a subscriber sees only rectangles pushed after it subscribed.
 * ShowWorkspaceBounds is a change-notifying flag that listeners can bind to.
 */
using ReactiveUI;
using System;
using System.Reactive.Subjects;
using System.Windows;

namespace Fennedor.Reactiv.Controls.Services
{
    public class DebugVisualsService : ReactiveObject
    {
        private bool showWorspaceBounds;

        // Debug visuals
        private Subject<Rect> updateWorkspaceBoundsVisual = new Subject<Rect>();
        public IObservable<Rect> DebugUpdateWorkspaceBoundsVisual => updateWorkspaceBoundsVisual;
        public void SetBoundingBoxRelativeToWorkspace(Rect bounds)
        {
            updateWorkspaceBoundsVisual.OnNext(bounds);
        }

        private Subject<Rect> updateSheetBoundsVisual = new Subject<Rect>();
        public IObservable<Rect> DebugUpdateScribbleCanvasBoundsVisual => updateSheetBoundsVisual;
        public void SetBoundingBoxRelativeToSheet(Rect bounds)
        {
            updateSheetBoundsVisual.OnNext(bounds);
        }

        public bool ShowWorkspaceBounds
        {
            get => showWorspaceBounds;
            // RaiseAndSetIfChanged raises property-changed only when the new value differs from
            // the stored one.
            set => this.RaiseAndSetIfChanged(ref showWorspaceBounds, value);
        }
    }
}
