using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Ink;
using System.Windows.Media;
using System.Xml.Serialization;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A sticky note on the canvas: its text, ink and colour. The note file (a zip of text, json
    /// metadata and strokes) is read and written by StickyNoteView; the view model holds the
    /// content, tells the view when to auto-save (ScribbleAutosaveObservable) and links a canvas
    /// note to the library entry it came from. Written from its callers.
    /// </summary>
    public class StickyNoteViewModel : MediaItemViewModel
    {
        public const double DEFAULTWIDTH = 400.0;
        public const double DEFAULTHEIGHT = 400.0;

        private bool disposed;
        private readonly IDisposable autosaveTrigger;
        private StickyNoteViewModel originalVM;

        private string textNote = string.Empty;
        private StrokeCollection strokes = new StrokeCollection();
        private Color backgroundColour;
        private Color initBgColour;
        private double borderThickness;
        private bool editTextMode;
        private bool hasPermanentThumb;
        private double initialHeight;
        private bool isDirty;
        private bool isHoldingTitleBar;
        private bool isSaving;
        private bool isStickyNote = true;
        private bool isSynchronizing;
        private int lineCountProperty;
        private bool finishedLoadingFromFile;

        /// <param name="isLibraryItem">The note is a library entry, not a note on the canvas.</param>
        /// <param name="loadedFromFile">The note comes from an existing note file (dragged from the library).</param>
        /// <param name="importedDataFromCanvas">Its content is copied from a note already on the canvas.</param>
        /// <param name="original">The library entry the note was dragged from, or null.</param>
        public StickyNoteViewModel(bool isLibraryItem, bool loadedFromFile, bool importedDataFromCanvas, StickyNoteViewModel original)
        {
            IsOnCanvas = !isLibraryItem;
            LoadedFromFile = loadedFromFile;
            ImportedDataFromCanvas = importedDataFromCanvas;
            originalVM = original;
            Width = DEFAULTWIDTH;
            Height = DEFAULTHEIGHT;

            var strokeChanges = this.WhenAnyValue(x => x.Strokes)
                .Where(s => s != null)
                .Select(s => Observable.FromEventPattern<StrokeCollectionChangedEventHandler, StrokeCollectionChangedEventArgs>(
                    h => s.StrokesChanged += h, h => s.StrokesChanged -= h).Select(_ => Unit.Default))
                .Switch();
            var textChanges = this.WhenAnyValue(x => x.TextNote).Skip(1).Select(_ => Unit.Default);

            // Content edits (not copies made while synchronizing) mark the note dirty and start the view's auto-save timer.
            ScribbleAutosaveObservable = strokeChanges.Merge(textChanges)
                .Where(_ => !IsSynchronizing)
                .Do(_ => IsDirty = true)
                .Publish()
                .RefCount();
            autosaveTrigger = ScribbleAutosaveObservable.Subscribe(_ => { });
        }

        [JsonProperty]
        public string TextNote { get => textNote; set => this.RaiseAndSetIfChanged(ref textNote, value); }

        [XmlIgnore, JsonIgnore]
        public StrokeCollection Strokes { get => strokes; set => this.RaiseAndSetIfChanged(ref strokes, value); }

        [XmlIgnore, JsonIgnore]
        public Color BackgroundColour { get => backgroundColour; set => this.RaiseAndSetIfChanged(ref backgroundColour, value); }

        /// <summary>The colour read with the note; transparent black until it is known.</summary>
        [XmlIgnore, JsonIgnore]
        public Color InitBgColour { get => initBgColour; set => this.RaiseAndSetIfChanged(ref initBgColour, value); }

        [XmlIgnore, JsonIgnore]
        public double BorderThickness { get => borderThickness; set => this.RaiseAndSetIfChanged(ref borderThickness, value); }

        [XmlIgnore, JsonIgnore]
        public bool EditTextMode { get => editTextMode; set => this.RaiseAndSetIfChanged(ref editTextMode, value); }

        [XmlIgnore, JsonIgnore]
        public bool HasPermanentThumb { get => hasPermanentThumb; set => this.RaiseAndSetIfChanged(ref hasPermanentThumb, value); }

        /// <summary>The resting height the note shrinks back to; below 1 means not known yet.</summary>
        [JsonProperty]
        public double InitialHeight { get => initialHeight; set => this.RaiseAndSetIfChanged(ref initialHeight, value); }

        [XmlIgnore, JsonIgnore]
        public bool ImportedDataFromCanvas { get; }

        [XmlIgnore, JsonIgnore]
        public bool IsDirty { get => isDirty; set => this.RaiseAndSetIfChanged(ref isDirty, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsHoldingTitleBar { get => isHoldingTitleBar; set => this.RaiseAndSetIfChanged(ref isHoldingTitleBar, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsSaving { get => isSaving; set => this.RaiseAndSetIfChanged(ref isSaving, value); }

        [XmlIgnore, JsonIgnore]
        public bool IsStickyNote { get => isStickyNote; set => this.RaiseAndSetIfChanged(ref isStickyNote, value); }

        /// <summary>True while content is copied in from another note; such changes do not trigger a save.</summary>
        [XmlIgnore, JsonIgnore]
        public bool IsSynchronizing { get => isSynchronizing; set => this.RaiseAndSetIfChanged(ref isSynchronizing, value); }

        [XmlIgnore, JsonIgnore]
        public int LineCountProperty { get => lineCountProperty; set => this.RaiseAndSetIfChanged(ref lineCountProperty, value); }

        [XmlIgnore, JsonIgnore]
        public bool FinishedLoadingFromFile { get => finishedLoadingFromFile; set => this.RaiseAndSetIfChanged(ref finishedLoadingFromFile, value); }

        /// <summary>Saves the note; set by the view, which writes the note file.</summary>
        [XmlIgnore, JsonIgnore]
        public ReactiveCommand<Unit, Unit> SaveStickyNoteCommand { get; set; }

        /// <summary>Ticks on each content edit (text or ink).</summary>
        [XmlIgnore, JsonIgnore]
        public IObservable<Unit> ScribbleAutosaveObservable { get; }

        /// <summary>
        /// Links this note to the item of the same file (the library entry); accepted when that
        /// item is another sticky note of the same file.
        /// </summary>
        public bool SetOriginalVM(MediaItemViewModel vm)
        {
            if (vm is StickyNoteViewModel note && !ReferenceEquals(note, this)
                && string.Equals(note.AbsolutePath, AbsolutePath, StringComparison.OrdinalIgnoreCase))
            {
                originalVM = note;
                return true;
            }
            return false;
        }

        /// <summary>
        /// After a new thumbnail was written to the cache, the library entry of the note drops its
        /// old one so the cache queue loads the new file.
        /// </summary>
        public void RefreshThumb()
        {
            var target = originalVM ?? this;
            target.HasPermanentThumb = true;
            target.ThumbnailFailed = false;
            target.ThumbTimestamp = DateTime.MinValue;
            target.Thumbnail = null;
        }

        /// <summary>Saves the note through its view's command; a missing command or a failing save is skipped.</summary>
        public static async Task SaveSafely(StickyNoteViewModel vm)
        {
            if (vm?.SaveStickyNoteCommand == null)
                return;
            try
            {
                await vm.SaveStickyNoteCommand.Execute();
            }
            catch (Exception)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                    autosaveTrigger?.Dispose();
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
