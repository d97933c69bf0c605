using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using ReactiveUI;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// The ink layer of a canvas item (document pages, images, video, web, sticky notes, camera
    /// and mirroring views). It draws with the pen of the item's AnnotationViewModel: its drawing
    /// attributes, the eraser, and the laser pointer, whose strokes fade away (UnfurlStroke) and
    /// are never saved (GetStrokesExcludingLaser).
    /// </summary>
    public class ReactivInkCanvas : InkCanvas
    {
        private readonly ReactivDynamicRenderer renderer = new ReactivDynamicRenderer();
        private SerialDisposable annotationSubscriptions = new SerialDisposable();
        private AnnotationViewModel annotationViewModel;

        static ReactivInkCanvas()
        {
            // An unattached visual reports the system (primary screen) DPI.
            PrimaryScreenOrigScale = VisualTreeHelper.GetDpi(new DrawingVisual()).DpiScaleX;
        }

        public ReactivInkCanvas()
        {
            DynamicRenderer = renderer;
        }

        /// <summary>DPI scale of the primary screen when the app started.</summary>
        public static double PrimaryScreenOrigScale { get; set; }

        /// <summary>
        /// The annotation layer whose pen this canvas draws with; its clear requests empty the canvas.
        /// </summary>
        public AnnotationViewModel AnnotationViewModel
        {
            get => annotationViewModel;
            set
            {
                annotationViewModel = value;
                annotationSubscriptions.Disposable = value == null ? Disposable.Empty : Follow(value);
            }
        }

        private IDisposable Follow(AnnotationViewModel vm)
        {
            var d = new CompositeDisposable();

            vm.WhenAnyValue(x => x.DrawingAttributes)
                .Where(x => x != null)
                .Subscribe(x => DefaultDrawingAttributes = x.Clone())
                .DisposeWith(d);

            vm.WhenAnyValue(x => x.SelectedPenMode)
                .Subscribe(mode => EditingMode = mode switch
                {
                    PenMode.Eraser => InkCanvasEditingMode.EraseByStroke,
                    PenMode.Select => InkCanvasEditingMode.Select,
                    _ => InkCanvasEditingMode.Ink,
                })
                .DisposeWith(d);

            vm.ClearStrokesObservable
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => Strokes.Clear())
                .DisposeWith(d);

            return d;
        }

        /// <summary>
        /// A stroke drawn with the laser pointer is kept as a LaserStroke and fades out after the
        /// annotation's delay.
        /// </summary>
        protected override void OnStrokeCollected(InkCanvasStrokeCollectedEventArgs e)
        {
            var vm = AnnotationViewModel;
            if (vm != null && vm.LaserPointerSelected && e.Stroke is not ILaserStroke)
            {
                var laser = new LaserStroke(e.Stroke);
                Strokes.Remove(e.Stroke);
                Strokes.Add(laser);
                new UnfurlStroke(laser, vm.UnfurlDelayTime, s => Strokes.Remove(s));
                base.OnStrokeCollected(new InkCanvasStrokeCollectedEventArgs(laser));
                return;
            }

            base.OnStrokeCollected(e);
        }

        /// <summary>Removes the laser pointer strokes still on the canvas.</summary>
        public void ClearLaserStrokes()
        {
            var laserStrokes = new StrokeCollection(Strokes.Where(s => s is ILaserStroke));
            if (laserStrokes.Count > 0)
            {
                Strokes.Remove(laserStrokes);
            }
        }

        /// <summary>The strokes to save: all but the laser pointer's.</summary>
        public StrokeCollection GetStrokesExcludingLaser()
        {
            return new StrokeCollection(Strokes.Where(s => s is not ILaserStroke));
        }
    }
}
