namespace Fennedor.Reactiv.ViewModels
{
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using ReactiveUI;

    /// <summary>
    /// Members of the annotation layer used by the item views: the clear command (Ctrl+D), the
    /// faux (mouse/finger) ink and erase modes that stop panning, the save-in-progress flag, the
    /// inactive state of the controls and the background settings button.
    /// </summary>
    public partial class AnnotationViewModel
    {
        private bool isSavingInk;
        private bool controlsInactive;
        private ObservableAsPropertyHelper<bool> isFauxInkMode;
        private ObservableAsPropertyHelper<bool> isFauxEraseMode;

        /// <summary>Clears the item's ink at once (input: whether started from a button).</summary>
        public ReactiveCommand<bool, Unit> ClearStrokes { get; private set; }

        /// <summary>Ink is put on the item without a pen (edit mode) with a drawing pen.</summary>
        public bool IsFauxInkMode => isFauxInkMode.Value;

        /// <summary>Ink is erased without a pen (edit mode with the eraser).</summary>
        public bool IsFauxEraseMode => isFauxEraseMode.Value;

        /// <summary>True while the item's ink is being written to a file.</summary>
        public bool IsSavingInk { get => isSavingInk; set => this.RaiseAndSetIfChanged(ref isSavingInk, value); }

        /// <summary>The annotation controls are in their inactive state (set when a document pages).</summary>
        public bool ControlsInactive { get => controlsInactive; set => this.RaiseAndSetIfChanged(ref controlsInactive, value); }

        /// <summary>Clears the ink of the layer when the workspace is left.</summary>
        public void ClearStrokesOnExit()
        {
            clearStrokes.OnNext(Unit.Default);
        }

        private void InitClearStrokesAndFauxModes()
        {
            ClearStrokes = ReactiveCommand.Create<bool>(_ => clearStrokes.OnNext(Unit.Default)).DisposeWith(disposables);

            this.WhenAnyValue(x => x.EditMode, x => x.SelectedPenMode, (edit, pen) => edit && pen != PenMode.Eraser)
                .ToProperty(this, x => x.IsFauxInkMode, out isFauxInkMode)
                .DisposeWith(disposables);
            this.WhenAnyValue(x => x.EditMode, x => x.SelectedPenMode, (edit, pen) => edit && pen == PenMode.Eraser)
                .ToProperty(this, x => x.IsFauxEraseMode, out isFauxEraseMode)
                .DisposeWith(disposables);
        }
    }
}
