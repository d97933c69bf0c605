using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// One whiteboard sheet: its ink (bound two-way to the canvas), its items, its page frames,
    /// the canvas geometry the view reports (offset, size, zoom gestures) and the ink history the
    /// toolbar's undo and redo walk. Clearing the canvas from the toolbar (after its confirmation)
    /// removes the ink. Written from its callers (ScribbleSheet, ScribbleCanvas, PaginationView,
    /// ScatterView helpers, ToolsViewModel, ShellContentViewModel).
    /// </summary>
    public class ScribbleSheetViewModel : ReactiveObject, IEnableLogger, IDisposable
    {
        /// <summary>One change of the ink: the strokes it added and those it removed.</summary>
        private sealed class InkChange
        {
            public InkChange(StrokeCollection added, StrokeCollection removed)
            {
                Added = added;
                Removed = removed;
            }

            public StrokeCollection Added { get; }

            public StrokeCollection Removed { get; }
        }

        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly Subject<Unit> zoomedToExtent = new Subject<Unit>();
        private readonly Stack<InkChange> undoStack = new Stack<InkChange>();
        private readonly Stack<InkChange> redoStack = new Stack<InkChange>();
        private ObservableCollectionEx<MediaItemViewModel> items = new ObservableCollectionEx<MediaItemViewModel>();
        private StrokeCollection strokes;
        private ScribbleSheetModel sheetModel = new ScribbleSheetModel { PaginationPages = new List<PaginationPageModel>() };
        private PaginationViewModel paginationViewModel;
        private SolidColorBrush bgColor;
        private bool sheetContentsLoaded;
        private Size containerPixelSize;
        private Size renderSize;
        private Point sheetOffset;
        private bool shftKeyHeld;
        private bool ctrlKeyHeld;
        private bool twoFingerZoom;
        private bool undoRedo;
        private bool disposed;

        public ScribbleSheetViewModel(ScribbleViewModel scribbleViewModel)
        {
            ScribbleViewModel = scribbleViewModel;
            Tools = Locator.Current.GetService<ToolsViewModel>();
            PaginationViewModel = Locator.Current.GetService<PaginationViewModel>();
            Strokes = new StrokeCollection();

            // The sheet's colour follows the theme (the page frames are drawn against it).
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            playerSettings.WhenAnyValue(x => x.IsDarkTheme)
                .Subscribe(dark => BgColor = new SolidColorBrush(dark ? Color.FromRgb(20, 20, 20) : Colors.White))
                .DisposeWith(disposables);

            Tools.Undo.Subscribe(_ => UndoInk()).DisposeWith(disposables);
            Tools.Redo.Subscribe(_ => RedoInk()).DisposeWith(disposables);
            Tools.ConfirmClearCanvasObservable
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => Strokes.Clear())
                .DisposeWith(disposables);

            // Items made while the whiteboard is open (the toolbar's sticky note, an item's
            // screenshot) are put on the sheet; the scatter view places them at their DropLocation.
            MessageBus.Current.Listen<Fennedor.Reactiv.Events.AddMediaItemEvent>()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(x => x.MediaItemView != null && AppInfo.Instance.CurrentApp == AppID.Scribble)
                .Subscribe(x => Items.Add(x.MediaItemView))
                .DisposeWith(disposables);
        }

        public ScribbleViewModel ScribbleViewModel { get; }

        /// <summary>Identifies this sheet to the streams sent into it.</summary>
        public Guid ScribbleID { get; } = Guid.NewGuid();

        public ToolsViewModel Tools { get; }

        public PaginationViewModel PaginationViewModel
        {
            get => paginationViewModel;
            set => this.RaiseAndSetIfChanged(ref paginationViewModel, value);
        }

        public ObservableCollectionEx<MediaItemViewModel> Items
        {
            get => items;
            set => this.RaiseAndSetIfChanged(ref items, value);
        }

        /// <summary>The sheet's ink; every change to it is kept for undo.</summary>
        public StrokeCollection Strokes
        {
            get => strokes;
            set
            {
                if (strokes != null)
                    strokes.StrokesChanged -= OnStrokesChanged;
                this.RaiseAndSetIfChanged(ref strokes, value);
                if (strokes != null)
                    strokes.StrokesChanged += OnStrokesChanged;
            }
        }

        /// <summary>The stored form of the sheet: its id, items and page frames.</summary>
        public ScribbleSheetModel SheetModel
        {
            get => sheetModel;
            set => this.RaiseAndSetIfChanged(ref sheetModel, value);
        }

        /// <summary>True once the stored items, ink and frames are on the sheet.</summary>
        public bool SheetContentsLoaded
        {
            get => sheetContentsLoaded;
            set => this.RaiseAndSetIfChanged(ref sheetContentsLoaded, value);
        }

        public SolidColorBrush BgColor
        {
            get => bgColor;
            set => this.RaiseAndSetIfChanged(ref bgColor, value);
        }

        /// <summary>Size of the drawing surface in canvas units.</summary>
        public Size ContainerPixelSize
        {
            get => containerPixelSize;
            set => this.RaiseAndSetIfChanged(ref containerPixelSize, value);
        }

        /// <summary>Size of the visible part of the sheet.</summary>
        public Size RenderSize
        {
            get => renderSize;
            set => this.RaiseAndSetIfChanged(ref renderSize, value);
        }

        /// <summary>Scroll position of the visible part of the sheet.</summary>
        public Point SheetOffset
        {
            get => sheetOffset;
            set => this.RaiseAndSetIfChanged(ref sheetOffset, value);
        }

        public bool ShftKeyHeld
        {
            get => shftKeyHeld;
            set => this.RaiseAndSetIfChanged(ref shftKeyHeld, value);
        }

        public bool CtrlKeyHeld
        {
            get => ctrlKeyHeld;
            set => this.RaiseAndSetIfChanged(ref ctrlKeyHeld, value);
        }

        public bool TwoFingerZoom
        {
            get => twoFingerZoom;
            set => this.RaiseAndSetIfChanged(ref twoFingerZoom, value);
        }

        /// <summary>True while an undo or redo changes the ink (the autosave waits for it).</summary>
        public bool UndoRedo
        {
            get => undoRedo;
            set => this.RaiseAndSetIfChanged(ref undoRedo, value);
        }

        /// <summary>Fires each time the sheet has been zoomed out to show all its content.</summary>
        public IObservable<Unit> ZoomedToExtentWasFired => zoomedToExtent;

        public void FiredZoomedToExtent()
        {
            zoomedToExtent.OnNext(Unit.Default);
        }

        /// <summary>
        /// Puts a stored sheet on the canvas: its items (resolved against the workspace's current
        /// location) and its ink; the history starts empty.
        /// </summary>
        public void LoadSheet(ScribbleSheetModel model, StrokeCollection storedStrokes)
        {
            SheetContentsLoaded = false;
            model.PaginationPages ??= new List<PaginationPageModel>();
            SheetModel = model;

            Items.Clear();
            foreach (var item in model.MediaItems ?? new List<MediaItemViewModel>())
            {
                item.ResolveRelativePath();
                item.UpdateMissingFileFlag();
                item.LoadedFromFile = true;
                Items.Add(item);
            }

            Strokes = storedStrokes;
            ClearHistory();
            SheetContentsLoaded = true;
            MessageBus.Current.SendMessage(new Fennedor.Reactiv.Events.AllScatterItemsLoadedEvent(this));
        }

        /// <summary>Empties the sheet (items, ink, page frames) when the workspace is left.</summary>
        public void ClearSheet()
        {
            SheetContentsLoaded = false;
            Items.Clear();
            Strokes = new StrokeCollection();
            SheetModel = new ScribbleSheetModel { PaginationPages = new List<PaginationPageModel>() };
            // The page frames go with the sheet (PaginationView removes them on ClearAll).
            PaginationViewModel.ClearAll.Execute().Subscribe(_ => { }, _ => { });
            ClearHistory();
        }

        private void ClearHistory()
        {
            undoStack.Clear();
            redoStack.Clear();
            UpdateUndoRedoState();
        }

        private void OnStrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
        {
            if (UndoRedo)
                return;

            undoStack.Push(new InkChange(e.Added, e.Removed));
            redoStack.Clear();
            UpdateUndoRedoState();
        }

        private void UndoInk()
        {
            if (undoStack.Count == 0)
                return;

            var change = undoStack.Pop();
            ApplyChange(change.Removed, change.Added);
            redoStack.Push(change);
            UpdateUndoRedoState();
        }

        private void RedoInk()
        {
            if (redoStack.Count == 0)
                return;

            var change = redoStack.Pop();
            ApplyChange(change.Added, change.Removed);
            undoStack.Push(change);
            UpdateUndoRedoState();
        }

        private void ApplyChange(StrokeCollection toAdd, StrokeCollection toRemove)
        {
            UndoRedo = true;
            try
            {
                foreach (var stroke in toRemove)
                {
                    if (Strokes.Contains(stroke))
                        Strokes.Remove(stroke);
                }

                foreach (var stroke in toAdd)
                {
                    if (!Strokes.Contains(stroke))
                        Strokes.Add(stroke);
                }
            }
            finally
            {
                UndoRedo = false;
            }
        }

        private void UpdateUndoRedoState()
        {
            Tools.UndoEnabled = undoStack.Count > 0;
            Tools.RedoEnabled = redoStack.Count > 0;
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            if (strokes != null)
                strokes.StrokesChanged -= OnStrokesChanged;
            disposables.Dispose();
            zoomedToExtent.Dispose();
        }
    }
}
