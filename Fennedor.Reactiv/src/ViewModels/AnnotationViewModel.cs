namespace Fennedor.Reactiv.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Windows.Ink;
    using System.Windows.Media;
    using ReactiveUI;

    /// <summary>
    /// The annotation layer of a canvas item (AnnotationView over the item, MultitouchInkCanvas for
    /// the ink): which pens the item offers and which one is in use, the drawing attributes, the
    /// state of the toolbar and its flyouts, and the save/discard prompts for the item's ink.
    /// Parent is the item; the Stage may hand the layer to another item (camera background).
    /// </summary>
    public partial class AnnotationViewModel : ReactiveObject, IDisposable
    {
        /// <summary>Laser strokes start to fade after this many milliseconds (as MultitouchInkCanvas).</summary>
        public const int DefaultUnfurlDelayTime = 2000;

        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly Subject<Unit> clearStrokes = new Subject<Unit>();

        private PenMode selectedPenMode = PenMode.Pencil;
        private DrawingAttributes drawingAttributes;
        private bool editMode;
        private FauxKeyboardEditMode fauxKeyboardEditMode = FauxKeyboardEditMode.None;
        private DateTime lastEditStamp;
        private bool isToolBarMoving;
        private bool overAdditionalControls;
        private bool pinsReleased;
        private bool isInkSaveSupported = true;
        private bool fullScreenEnabled;
        private bool isScatterFullScreenSupported = true;
        private bool isPenSelectSupported = true;
        private bool isEditModeSupported = true;
        private bool isCameraSettingsSupported;
        private bool stageCameraBGEnabled;
        private bool penSelectEnabled;
        private bool sizeSelectEnabled;
        private bool colorPickerEnabled;
        private bool stickyNotePopupEnabled;
        private bool browserPopupEnabled;
        private bool isZoomFlyoutVisible;
        private bool conferenceCamMaskEnabled;
        private bool savePromptVisible;
        private bool discardPromptVisible;
        private bool controlsInactiveUpdated;
        private bool controlsFullyVisible = true;
        private SolidColorBrush selectedStickyNoteBackgroundColour;

        public AnnotationViewModel(MediaItemViewModel parent)
        {
            Parent = parent;
            PenModes = new ObservableCollection<PenMode>();

            drawingAttributes = new DrawingAttributes
            {
                Color = Colors.Black,
                Width = 3,
                Height = 3,
                FitToCurve = false,
            };

            StickyNoteBackgroundColours = new ObservableCollection<SolidColorBrush>();
            foreach (var color in new[]
                     {
                         Color.FromRgb(0xFF, 0xF1, 0x76), Color.FromRgb(0xFF, 0xB7, 0x4D), Color.FromRgb(0xF4, 0x8F, 0xB1),
                         Color.FromRgb(0x81, 0xD4, 0xFA), Color.FromRgb(0xA5, 0xD6, 0xA7), Colors.White,
                     })
            {
                var swatch = new SolidColorBrush(color);
                swatch.Freeze();
                StickyNoteBackgroundColours.Add(swatch);
            }
            selectedStickyNoteBackgroundColour = StickyNoteBackgroundColours[0];

            // A pen touching the layer stamps the edit time; lifting it stamps it again.
            StylusActivated = ReactiveCommand.Create<object>(_ => { LastEditStamp = DateTime.Now; }).DisposeWith(disposables);
            StylusDeActivated = ReactiveCommand.Create<object>(_ => { LastEditStamp = DateTime.Now; }).DisposeWith(disposables);

            // Discard: the ink of the item is cleared (MultitouchInkCanvas and the item's views
            // listen on ClearStrokesObservable) and the prompt closes.
            DiscardStrokes = ReactiveCommand.Create(() =>
            {
                DiscardPromptVisible = false;
                clearStrokes.OnNext(Unit.Default);
            }).DisposeWith(disposables);
            CancelDiscard = ReactiveCommand.Create(() => { DiscardPromptVisible = false; }).DisposeWith(disposables);
            CancelSave = ReactiveCommand.Create(() => { SavePromptVisible = false; }).DisposeWith(disposables);

            // The camera settings button; the webcam item subscribes and opens its settings.
            OpenComfCamSettings = ReactiveCommand.Create(() => IsCameraSettingsSupported).DisposeWith(disposables);

            ConfirmSaveInk = new Interaction<bool, bool>();
            ShowBackupFreemiumPopup = new Interaction<bool, Unit>();

            // The save button (and the S key on the item): once the view's save dialog confirms,
            // the item saves its ink (MediaItemViewModel.InkSaveCommand; the item's view writes
            // the file). Declined: (false, null, null).
            InkSaveCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (Parent?.InkSaveCommand == null || !await ConfirmSaveInk.Handle(true))
                    return Tuple.Create(false, (string)null, (string)null);
                return await Parent.InkSaveCommand.Execute();
            }).DisposeWith(disposables);

            InitClearStrokesAndFauxModes();

            // The highlighter draws a wide, see-through stroke; the other pens an opaque one.
            this.WhenAnyValue(x => x.SelectedPenMode)
                .Subscribe(mode =>
                {
                    var da = DrawingAttributes.Clone();
                    da.IsHighlighter = mode == PenMode.Highlighter;
                    if (mode == PenMode.Highlighter)
                    {
                        da.Color = Color.FromArgb(84, da.Color.R, da.Color.G, da.Color.B);
                        da.Width = da.Height = 20;
                    }
                    else
                    {
                        da.Color = Color.FromArgb(255, da.Color.R, da.Color.G, da.Color.B);
                        da.Width = da.Height = 3;
                    }
                    DrawingAttributes = da;
                    this.RaisePropertyChanged(nameof(LaserPointerSelected));
                })
                .DisposeWith(disposables);
        }

        /// <summary>The item the layer annotates; null for a layer without an item.</summary>
        public MediaItemViewModel Parent { get; set; }

        /// <summary>The pens the item offers (MediaItemViewModel.AddPens).</summary>
        public ObservableCollection<PenMode> PenModes { get; }

        public PenMode SelectedPenMode { get => selectedPenMode; set => this.RaiseAndSetIfChanged(ref selectedPenMode, value); }

        public bool LaserPointerSelected => SelectedPenMode == PenMode.LaserPointer;

        public DrawingAttributes DrawingAttributes { get => drawingAttributes; set => this.RaiseAndSetIfChanged(ref drawingAttributes, value); }

        public int UnfurlDelayTime { get; set; } = DefaultUnfurlDelayTime;

        /// <summary>True while ink is being put on the item (pen down or toolbar pen chosen).</summary>
        public bool EditMode { get => editMode; set => this.RaiseAndSetIfChanged(ref editMode, value); }

        public FauxKeyboardEditMode FauxKeyboardEditMode { get => fauxKeyboardEditMode; set => this.RaiseAndSetIfChanged(ref fauxKeyboardEditMode, value); }

        /// <summary>When the pen last touched or left the layer.</summary>
        public DateTime LastEditStamp { get => lastEditStamp; private set => this.RaiseAndSetIfChanged(ref lastEditStamp, value); }

        public ReactiveCommand<object, Unit> StylusActivated { get; }

        public ReactiveCommand<object, Unit> StylusDeActivated { get; }

        public bool IsToolBarMoving { get => isToolBarMoving; set => this.RaiseAndSetIfChanged(ref isToolBarMoving, value); }

        public bool OverAdditionalControls { get => overAdditionalControls; set => this.RaiseAndSetIfChanged(ref overAdditionalControls, value); }

        public bool PinsReleased { get => pinsReleased; set => this.RaiseAndSetIfChanged(ref pinsReleased, value); }

        public bool IsInkSaveSupported { get => isInkSaveSupported; set => this.RaiseAndSetIfChanged(ref isInkSaveSupported, value); }

        public bool FullScreenEnabled { get => fullScreenEnabled; set => this.RaiseAndSetIfChanged(ref fullScreenEnabled, value); }

        public bool IsScatterFullScreenSupported { get => isScatterFullScreenSupported; set => this.RaiseAndSetIfChanged(ref isScatterFullScreenSupported, value); }

        public bool IsPenSelectSupported { get => isPenSelectSupported; set => this.RaiseAndSetIfChanged(ref isPenSelectSupported, value); }

        public bool IsEditModeSupported { get => isEditModeSupported; set => this.RaiseAndSetIfChanged(ref isEditModeSupported, value); }

        public bool IsCameraSettingsSupported { get => isCameraSettingsSupported; set => this.RaiseAndSetIfChanged(ref isCameraSettingsSupported, value); }

        public bool STAGECameraBGEnabled { get => stageCameraBGEnabled; set => this.RaiseAndSetIfChanged(ref stageCameraBGEnabled, value); }

        public bool PenSelectEnabled { get => penSelectEnabled; set => this.RaiseAndSetIfChanged(ref penSelectEnabled, value); }

        public bool SizeSelectEnabled { get => sizeSelectEnabled; set => this.RaiseAndSetIfChanged(ref sizeSelectEnabled, value); }

        public bool ColorPickerEnabled { get => colorPickerEnabled; set => this.RaiseAndSetIfChanged(ref colorPickerEnabled, value); }

        public bool StickyNotePopupEnabled { get => stickyNotePopupEnabled; set => this.RaiseAndSetIfChanged(ref stickyNotePopupEnabled, value); }

        public bool BrowserPopupEnabled { get => browserPopupEnabled; set => this.RaiseAndSetIfChanged(ref browserPopupEnabled, value); }

        public bool IsZoomFlyoutVisible { get => isZoomFlyoutVisible; set => this.RaiseAndSetIfChanged(ref isZoomFlyoutVisible, value); }

        public bool ConferenceCamMaskEnabled { get => conferenceCamMaskEnabled; set => this.RaiseAndSetIfChanged(ref conferenceCamMaskEnabled, value); }

        /// <summary>Whether any toolbar flyout is open.</summary>
        public bool AnySelected => PenSelectEnabled || SizeSelectEnabled || ColorPickerEnabled || StickyNotePopupEnabled
                                   || BrowserPopupEnabled || IsZoomFlyoutVisible;

        public bool SavePromptVisible { get => savePromptVisible; set => this.RaiseAndSetIfChanged(ref savePromptVisible, value); }

        public bool DiscardPromptVisible { get => discardPromptVisible; set => this.RaiseAndSetIfChanged(ref discardPromptVisible, value); }

        /// <summary>Toggled to tell the view to re-evaluate whether its controls are inactive.</summary>
        public bool ControlsInactiveUpdated { get => controlsInactiveUpdated; set => this.RaiseAndSetIfChanged(ref controlsInactiveUpdated, value); }

        public bool ControlsFullyVisible { get => controlsFullyVisible; set => this.RaiseAndSetIfChanged(ref controlsFullyVisible, value); }

        public ObservableCollection<SolidColorBrush> StickyNoteBackgroundColours { get; }

        public SolidColorBrush SelectedStickyNoteBackgroundColour
        {
            get => selectedStickyNoteBackgroundColour;
            set => this.RaiseAndSetIfChanged(ref selectedStickyNoteBackgroundColour, value);
        }

        /// <summary>Emits when the item's ink is to be cleared.</summary>
        public IObservable<Unit> ClearStrokesObservable => clearStrokes.AsObservable();

        public ReactiveCommand<Unit, Unit> DiscardStrokes { get; }

        public ReactiveCommand<Unit, Unit> CancelDiscard { get; }

        public ReactiveCommand<Unit, Unit> CancelSave { get; }

        public ReactiveCommand<Unit, bool> OpenComfCamSettings { get; }

        /// <summary>Saves the item's ink after the save dialog confirms; (saved, folder\name, extension).</summary>
        public ReactiveCommand<Unit, Tuple<bool, string, string>> InkSaveCommand { get; }

        /// <summary>Asks the view to confirm saving the ink (input: started from the save button); answers whether to save.</summary>
        public Interaction<bool, bool> ConfirmSaveInk { get; }

        /// <summary>Asks the view to show the freemium popup for background media (input: from the button).</summary>
        public Interaction<bool, Unit> ShowBackupFreemiumPopup { get; }

        /// <summary>Leaves ink editing: mouse/keyboard editing ends and the pen is put away.</summary>
        public void ResetEditMode()
        {
            EditMode = false;
            FauxKeyboardEditMode = FauxKeyboardEditMode.None;
        }

        public void EndKeyboardBasedEditMode()
        {
            FauxKeyboardEditMode = FauxKeyboardEditMode.None;
        }

        public void Dispose()
        {
            clearStrokes.OnCompleted();
            disposables.Dispose();
        }
    }
}
