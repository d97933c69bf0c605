/*
 * Captures a read-only snapshot of an ink canvas and its surroundings for logging. Every value is
 * read once in the constructor, and the properties only return what was stored, so later changes
 * to the canvas do not show up. Window details are recorded twice, once for the window passed in
 * and once for the window that actually contains the canvas, so the two can be compared. Nested
 * classes hold the per-window part and the dynamic renderer part.
 */
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

namespace Fennedor.Reactiv.Controls {
    internal class InkCanvasLogInfo {

        public InkCanvasLogInfo(ReactivInkCanvas inkCanvas, Window mainWindow, ReactivDynamicRenderer dr, ScatterView? sv, ScatterViewItem? item) {

            // Window.GetWindow returns null when the canvas is not hosted in a window, and
            // MainWindowLogInfo accepts that null.
            var actualWindow = Window.GetWindow(inkCanvas);
            var primaryScreen = Screen.PrimaryScreen;

            IsLoaded = inkCanvas.IsLoaded;
            PrimaryScreenId = primaryScreen?.Id;
            PrimaryScreenDpiScale = primaryScreen?.DpiScale.X;
            // This value comes from a static member of ReactivInkCanvas, not from this canvas
            // instance.
            InkCanvasDpiScale = ReactivInkCanvas.PrimaryScreenOrigScale;

            DrawingAttributes = inkCanvas.DefaultDrawingAttributes;
            EditingMode = inkCanvas.EditingMode;
            InkCanvasWindow = new MainWindowLogInfo(mainWindow);
            ActualWindow = new MainWindowLogInfo(actualWindow);
            InkCanvasDynamicRenderer = new DynamicRendererLogInfo(dr);

            // TransformToAncestor throws when mainWindow is not an ancestor of the canvas; the
            // exception is swallowed, so TransformToMainWindow stays null.
            try {
                TransformToMainWindow = inkCanvas.TransformToAncestor(mainWindow);
            }
            catch { }

            HasScatterView = sv != null;
            HasScatterViewItem = item != null;
            // The name is set only when the item's DataContext is a MediaItemViewModel; otherwise
            // it stays null.
            var ivm = item?.DataContext as MediaItemViewModel;
            if (ivm != null) {
                ScatterViewItemName = ivm.ToString();
            }
        }

        public bool IsLoaded { get; }

        public double InkCanvasDpiScale { get; }
        public int? PrimaryScreenId { get; }
        public double? PrimaryScreenDpiScale { get; }

        public bool HasScatterView { get; }
        public bool HasScatterViewItem { get; }
        public string ScatterViewItemName { get; }

        public GeneralTransform TransformToMainWindow { get; }
        public DrawingAttributes DrawingAttributes { get; }
        public InkCanvasEditingMode EditingMode { get; }
        public MainWindowLogInfo ActualWindow { get; }
        public MainWindowLogInfo InkCanvasWindow { get; }
        public DynamicRendererLogInfo InkCanvasDynamicRenderer { get; }

        public class MainWindowLogInfo {
            public MainWindowLogInfo(Window w) {
                // With a null window every property keeps its default: the nullable ones stay null
                // and DpiScale stays 0.
                if (w == null) {
                    TypeName = null;
                    return;
                }
                var screen = Screen.FromWindow(w);
                TypeName = w.GetType().ToString();
                TopLeft = new Point(w.Left, w.Top);
                DesiredSize = w.DesiredSize;
                RenderSize = w.RenderSize;
                // PixelsPerDip is device pixels per 96-DPI unit, for example 1.5 at 144 DPI. Only
                // the X part of the screen scale is kept below.
                DpiScale = VisualTreeHelper.GetDpi(w).PixelsPerDip;
                ScreenId = screen?.Id;
                ScreenDpiScale = screen?.DpiScale.X;
            }

            public string? TypeName { get; }
            public int? ScreenId { get; }
            public double? ScreenDpiScale { get; }
            public double DpiScale { get; }
            public Point? TopLeft { get; }
            public Size? DesiredSize { get; }
            public Size? RenderSize { get; }
        }

        public class DynamicRendererLogInfo {
            public DynamicRendererLogInfo(ReactivDynamicRenderer dr) {
                Offset = dr.Offset;
                Scale = dr.Scale;
            }
            public Point Offset { get; }
            public double Scale { get; }
        }
    }
}
