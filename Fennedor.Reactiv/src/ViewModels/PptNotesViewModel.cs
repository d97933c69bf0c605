using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DocumentFormat.OpenXml.Packaging;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.OpenXml.PowerPoint;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The speaker notes of one PowerPoint document on the canvas: the notes of each slide (read
    /// from the .pptx), a thumbnail of each slide (rendered from the document's cached PDF) and
    /// the slide shown. Shown in the notes window (PptNotesViewerViewModel, PowerPointNotesView).
    /// </summary>
    public class PptNotesViewModel : ReactiveObject, IEnableLogger, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private List<FlowDocument> slideNotes = new List<FlowDocument>();
        private bool loaded;
        private bool disposed;
        private int currentPageIndex;
        private FlowDocument notes;
        private double fontSize = 16;

        public PptNotesViewModel(DocumentViewModel documentViewModel)
        {
            DocVM = documentViewModel ?? throw new ArgumentNullException(nameof(documentViewModel));
            WindowTitle = Path.GetFileName(documentViewModel.AbsolutePath);

            // The slide shown follows the document's page; the notes follow the slide.
            this.WhenAnyValue(x => x.DocVM.CurrentPageNumber)
                .Where(x => x >= 0)
                .Subscribe(x => CurrentPageIndex = x)
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.CurrentPageIndex)
                .Subscribe(_ => UpdateNotes())
                .DisposeWith(disposables);
        }

        public DocumentViewModel DocVM { get; }

        public string WindowTitle { get; }

        public int CurrentPageIndex { get => currentPageIndex; set => this.RaiseAndSetIfChanged(ref currentPageIndex, value); }

        /// <summary>The notes of the slide shown (an empty document for a slide without notes).</summary>
        public FlowDocument Notes { get => notes; private set => this.RaiseAndSetIfChanged(ref notes, value); }

        public ObservableCollection<ImageSource> PageThumbImages { get; } = new ObservableCollection<ImageSource>();

        public DocumentViewModel GetDoc() => DocVM;

        /// <summary>Grows (or, negative, shrinks) the notes text; never below 6.</summary>
        public void IncrementFontSize(double delta)
        {
            fontSize = Math.Max(6, fontSize + delta);
            foreach (var doc in slideNotes)
                doc.FontSize = fontSize;
        }

        /// <summary>Opens (reading the notes and slides the first time) or closes the notes window.</summary>
        public async Task ShowNotes(bool show)
        {
            var viewer = Locator.Current.GetService<PptNotesViewerViewModel>();
            if (show)
            {
                if (!loaded)
                {
                    await LoadAsync();
                    loaded = true;
                }
                viewer?.Show(this);
            }
            else
            {
                viewer?.Close();
            }
            DocVM.PptNotesViewerVisible = show;
        }

        private async Task LoadAsync()
        {
            var path = DocVM.AbsolutePath;
            try
            {
                slideNotes = await Task.Run(() =>
                {
                    using (var presentation = PresentationDocument.Open(path, false))
                        return presentation.GetSlideNotes();
                });
                foreach (var doc in slideNotes)
                    doc.FontSize = fontSize;
            }
            catch (Exception e)
            {
                this.Log().Warn(e, "Reading the slide notes failed: " + path);
                slideNotes = new List<FlowDocument>();
            }

            var thumbs = await Task.Run(() => RenderSlides(ReactivSuite.GetBackingFilePath(path)));
            PageThumbImages.Clear();
            foreach (var thumb in thumbs)
                PageThumbImages.Add(thumb);

            UpdateNotes();
        }

        /// <summary>A frozen thumbnail of each page of the document's cached PDF (none when it is missing).</summary>
        private List<ImageSource> RenderSlides(string pdfPath)
        {
            var ret = new List<ImageSource>();
            if (!System.IO.File.Exists(pdfPath))
                return ret;
            try
            {
                using (var pdf = PdfiumViewer.PdfDocument.Load(pdfPath))
                {
                    var thumb = ReactivSuite.ThumbSize;
                    for (var i = 0; i < pdf.PageCount; i++)
                    {
                        var page = pdf.PageSizes[i];
                        var scale = Math.Min(thumb.Width / page.Width, thumb.Height / page.Height);
                        using (var image = pdf.Render(i, (int)(page.Width * scale), (int)(page.Height * scale), 96, 96, false))
                            ret.Add(ImageHelper.GetBitmapImage(image));
                    }
                }
            }
            catch (Exception e)
            {
                this.Log().Warn(e, "Rendering the slides failed: " + pdfPath);
            }
            return ret;
        }

        private void UpdateNotes()
        {
            var index = CurrentPageIndex;
            Notes = index >= 0 && index < slideNotes.Count ? slideNotes[index] : new FlowDocument();
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            disposables.Dispose();
        }
    }
}
