using System;
using System.IO;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using ReactiveUI;
using Splat;
using Fennedor.Services.Tools;
using Fennedor.Reactiv.Services;
using System.Xml.Serialization;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Represents an image or video that will be played or displayed in an interactive area of screen. <para/>
    /// This media will be sourced together in an xml-block, a tmd file.
    /// </summary>
    public class DocumentViewModel : MediaItemViewModel, IActivatableViewModel
    {
        private bool disposed;
        private bool processed;
        private bool enableHyperlinks;
        private PptNotesViewModel pptNotesViewModel;
        private bool pptNotesViewerVisible;
        private bool pptNotesViewerButtonVisible;
        private bool _IsEmpty;

        public event EventHandler PPTNotesViewerOpenedEvent;
        public event EventHandler NextPageRequested;
        public event EventHandler PrevPageRequested;

        private CompositeDisposable disposables = new CompositeDisposable();

        private int currentPageNumber = -1;


         

        public DocumentViewModel()
        {
            Activator = new ViewModelActivator();
            // Everything here is built on each activation and torn down on deactivation.
            // TogglePptNotesViewerCommand stays null until the first activation and is replaced
            // every time the view model is activated.
            this.WhenActivated(d =>
            {
                // used for converting clicked "link-pos" to internal item id to be used to determine
                // if this clicked item has a link attached to it
                this.EnableHyperlinksObs()
                    .Subscribe(x =>
                    {
                        EnableHyperlinks = x;
                    })
                    .DisposeWith(d);

                // ppt notes viewer,
                // when used to view ppt files, requires to launch a PowerpointNotesViewer window,
                // which will use display info exposed by the ppt renderer to render vertical slides, with secondary notes, 
                this.WhenAnyValue(x => x.AbsolutePath, x => x.SourceFileMissing, (source, missing) => !missing && source != null && source.IsPowerpointFile())
                    .Subscribe(x => PptNotesViewerButtonVisible = x)
                    .DisposeWith(d);

                // The command can run only for an existing PowerPoint source while IO is allowed.
                // The button visibility above does not check CanExecuteIO.
                var canExecute = this.WhenAnyValue(x => x.AbsolutePath, x => x.SourceFileMissing, x => x.CanExecuteIO, 
                            (source, missing, canio) => !missing & canio && source != null && source.IsPowerpointFile());
                // A null parameter does nothing, true shows the notes viewer and false hides it.
                this.TogglePptNotesViewerCommand = ReactiveCommand.CreateFromTask<bool?>(async x =>
                {
                    await LaunchPowerPointNotesViewerAsync(x);
                }, canExecute)
                .DisposeWith(d);

                // disable flag on deactivate
                Disposable.Create(() =>
                {
                    EnableHyperlinks = false;
                })
                .DisposeWith(d);
            });
        }

        /// <summary>
        /// Flag to indicate whether `ms-link` can be execute or not. This `ms-link` is used to determine if the clicked position is eligible
        /// for requesting the short-link value at that point (so that then the short-link is converted to a item-id, which will then be used
        /// to determine if the item at that location has a web-link or other functions attached to it).
        /// </summary>
        [XmlIgnore]
        public bool EnableHyperlinks
        {
            get { return enableHyperlinks; }
            set { this.RaiseAndSetIfChanged(ref enableHyperlinks, value); }
        }


        [XmlIgnore]
        public bool Processed
        {
            get { return processed; }
            set { this.RaiseAndSetIfChanged(ref processed, value); }
        }


        [XmlIgnore]
        public int CurrentPageNumber
        {
            get { return currentPageNumber; }
            set { this.RaiseAndSetIfChanged(ref currentPageNumber, value); }
        }

        [XmlIgnore]
        public bool IsEmpty
        {
            get { return _IsEmpty; }
            set { this.RaiseAndSetIfChanged(ref _IsEmpty, value); }
        }

        public ReactiveCommand<bool?, Unit> TogglePptNotesViewerCommand { get; private set; }

        public bool PptNotesViewerVisible
        {
            get { return pptNotesViewerVisible; }
            set { this.RaiseAndSetIfChanged(ref pptNotesViewerVisible, value); }
        }

        public bool PptNotesViewerButtonVisible
        {
            get { return pptNotesViewerButtonVisible; }
            set { this.RaiseAndSetIfChanged(ref pptNotesViewerButtonVisible, value); }
        }

        [XmlIgnore]
        public ViewModelActivator Activator { get; }
      


        /// <summary>
        /// Raised synchronously on the caller's thread. Nothing happens if there are no handlers.
        /// </summary>
        public void RequestNextPage()
        {
            NextPageRequested?.Invoke(this, new EventArgs());
        }
        public void RequestPrevPage()
        {
            PrevPageRequested?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// In every enabling branch, hyperlinks are on only while the item is pinned and not being
        /// edited. All other apps always get false.
        /// </summary>
        private IObservable<bool> EnableHyperlinksObs()
        {
            var currentAppID = AppInfo.Instance.CurrentApp;
            switch (currentAppID)
            {
                case AppID.Scribble:
                    // if in Scribble Edit mode, then disable MS-LINK handling, so that the Device lookup for the item at that
                    // point, is also disabled, so that the user CAN indeed add/delete weblinks then. 
                    // Otherwise, in Present mode, we do want to handle user-clicks, in which case, we need this to be enabled
                    var vm = Locator.Current.GetService<IShellContentViewModel>();
                    return Observable.CombineLatest(
                        this.WhenAnyValue(x => x.IsPinned),
                        vm.ScribbleViewModel.Tools.WhenAnyValue(x => x.FauxPenMode),
                        (isPinned, isEditMode) => isPinned && !isEditMode);
                case AppID.Speech: 
                case AppID.Stage:
                    // WhenAnyValue emits nothing through this chain while AnnotationViewModel is
                    // null, so EnableHyperlinks keeps its current value until then.
                    return this.WhenAnyValue(x => x.IsPinned, x => x.AnnotationViewModel.EditMode, (isPinned, isEditMode) => isPinned && !isEditMode);

                default:
                    // other apps to use `false` for now
                    return Observable.Return(false);
            }

        }

        /// <summary>
        /// The viewer is created lazily on the first show and then reused. A hide request before
        /// any show is a no-op.
        /// </summary>
        private async Task LaunchPowerPointNotesViewerAsync(bool? isEnabled)
        {
            if (isEnabled == null)
            {
                return;
            }

            bool showing = isEnabled.Value;

            if (pptNotesViewModel is null)
            {
                if (!showing)
                { // user trying to hide it when nothing was shown
                    return;
                }

                pptNotesViewModel = new PptNotesViewModel(this);
                // The viewer is tied to this view model's lifetime, not to the activation, so it
                // survives deactivation and is disposed only with this instance.
                pptNotesViewModel.DisposeWith(this.disposables);
            }

            await pptNotesViewModel.ShowNotes(showing);
            // Raised after hiding as well as after showing.
            PPTNotesViewerOpenedEvent?.Invoke(this, EventArgs.Empty);
        }

        public override void AddPens(AnnotationViewModel vm)
        {
            vm.PenModes.Add(PenMode.Pencil);
            vm.PenModes.Add(PenMode.Highlighter);
            vm.PenModes.Add(PenMode.Eraser);
        }

        /// <summary>
        /// The null and IsDisposed checks let this run safely after disposables has already been
        /// released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (disposables is not null && !disposables.IsDisposed)
                    {
                        disposables.Dispose();
                    }
                    disposables = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
