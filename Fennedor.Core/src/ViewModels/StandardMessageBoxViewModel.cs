/*
 * Provides a message box view model driven by a fixed button set, with a small view model for each
 * button. The main constructor stores its inputs and wires subscriptions: the caption drives
 * TitleVisibility, and the Image drives the icon, its colour and its visibility. The latest
 * culture combined with the Button choice rebuilds ButtonList with localized texts whenever either
 * changes. A ForceClose signal from DialogHostLocator aborts an open Session.
 * GetDefaultResultFromButton gives the positive result for each button set. All subscriptions
 * share one CompositeDisposable, released by Dispose(true).
 */
namespace Fennedor.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Reactive.Concurrency;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Windows;
    using System.Windows.Media;
    using MaterialDesignThemes.Wpf;
    using ReactiveUI;
    using Fennedor.Controls;
    using Fennedor.Extensions;
    using Fennedor.Helpers;
    using Fennedor.Services;

    /// <summary>
    /// One button of the standard box: its label, the result it returns, and an icon with a flag
    /// for whether that icon is shown; by default the icon is Check and hidden.
    /// </summary>
    public class StandardMessageBoxButtonViewModel : ReactiveObject
    {
        public StandardMessageBoxButtonViewModel(string text, StandardMessageBoxResult result, ReactivIconKind icon = ReactivIconKind.Check, bool packIconVisible = false)
        {
            Text = text;
            Result = result;
            ButtonPackIcon = icon;
            PackIconVisible = packIconVisible;
        }

        private string text = string.Empty;
        public string Text
        {
            get
            {
                return this.text;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.text, value);
            }
        }

        private StandardMessageBoxResult result = StandardMessageBoxResult.None;
        public StandardMessageBoxResult Result
        {
            get
            {
                return this.result;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.result, value);
            }
        }

        private ReactivIconKind buttonPackIcon;
        public ReactivIconKind ButtonPackIcon
        {
            get
            {
                return this.buttonPackIcon;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.buttonPackIcon, value);
            }
        }

        private bool packIconVisible;
        public bool PackIconVisible
        {
            get
            {
                return this.packIconVisible;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref this.packIconVisible, value);
            }
        }
    }

    public class StandardMessageBoxViewModel : ReactiveObject<StandardMessageBoxResult>, IDisposable
    {
        /// <summary>
        /// Gives the designer a YesNo box with sample text, the Information image, No as the
        /// default and no icons.
        /// </summary>
        [Obsolete("For designer use only")]
        public StandardMessageBoxViewModel()
                : this("The contents of the information that you are working on has changed and will be lost if you exit the program.\n\nDo you wish to save the changes?", "Save Settings", StandardMessageBoxButton.YesNo, StandardMessageBoxImage.Information, StandardMessageBoxResult.No, false)
        {
        }

        private string content = string.Empty;
        public string Content 
        {
            get { return this.content; } 

            set { this.RaiseAndSetIfChanged(ref this.content, value); } 
        }

        private string title = string.Empty;
        public string Title
        {
            get { return this.title; }

            set { this.RaiseAndSetIfChanged(ref this.title, value); }
        }

        private StandardMessageBoxButton button;
        public StandardMessageBoxButton Button
        {
            get { return this.button; }

            set { this.RaiseAndSetIfChanged(ref this.button, value); }
        }

        private StandardMessageBoxImage image;
        public StandardMessageBoxImage Image
        {
            get { return this.image; }

            set { this.RaiseAndSetIfChanged(ref this.image, value); }
        }

        private StandardMessageBoxResult result = StandardMessageBoxResult.None;
        public StandardMessageBoxResult Result
        {
            get { return this.result; }

            set { this.RaiseAndSetIfChanged(ref this.result, value); }
        }

        private readonly ObservableAsPropertyHelper<Visibility> titleVisibility;
        public Visibility TitleVisibility => titleVisibility.Value;

        private ReactivIconKind imageIcon;
        public ReactivIconKind ImageIcon
        {
            get { return this.imageIcon; }
            private set { this.RaiseAndSetIfChanged(ref this.imageIcon, value); }
        }

        private Brush imageForegroundColor;
        public Brush ImageForegroundColor
        {
            get { return this.imageForegroundColor; }
            private set { this.RaiseAndSetIfChanged(ref this.imageForegroundColor, value); }
        }

        private Visibility imageVisibility;
        public Visibility ImageVisibility
        {
            get { return this.imageVisibility; }
            private set { this.RaiseAndSetIfChanged(ref this.imageVisibility, value); }
        }

        /// <summary>
        /// Starts as default(Visibility), which is Visible. The constructor can only set it to
        /// Collapsed, and does so once, so later changes to Content leave it as is.
        /// </summary>
        private Visibility _ContentVisibility;
        public Visibility ContentVisibility
        {
            get { return _ContentVisibility; }
            private set { this.RaiseAndSetIfChanged(ref _ContentVisibility, value); }
        }

        /// <summary>
        /// Starts empty and is replaced, never edited, by the button subscription. CombineLatest
        /// emits nothing until the culture observable has produced a value, so the list stays empty
        /// until then.
        /// </summary>
        private  ObservableCollection<StandardMessageBoxButtonViewModel> buttonList = new ObservableCollection<StandardMessageBoxButtonViewModel>();
        public  ObservableCollection<StandardMessageBoxButtonViewModel> ButtonList
        {
            get { return this.buttonList; }
            private set { this.RaiseAndSetIfChanged(ref this.buttonList, value); }
        }

        /// <summary>
        /// Read when ForceClose fires and cleared by Dispose(true); this class never assigns a live
        /// session itself.
        /// </summary>
        private DialogSession session;
        internal DialogSession Session
        {
            get { return this.session; }
            set { this.RaiseAndSetIfChanged(ref this.session, value); }
        }

        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// The button subscription captures useIcons, so it is fixed for the object's lifetime,
        /// unlike Button. defaultResult is stored in Result as given and is not checked against the
        /// button set.
        /// </summary>
        public StandardMessageBoxViewModel(string messageBoxText, string caption, StandardMessageBoxButton button, StandardMessageBoxImage image, StandardMessageBoxResult defaultResult, bool useIcons)
        {
            Content = messageBoxText;
            Title = caption;
            Button = button;
            Image = image;
            Result = defaultResult;

            // A caption that is null or "" collapses the title; whitespace-only text still counts
            // as present here, unlike the content check below.
            this.WhenAnyValue(mb => mb.Title, t => string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.TitleVisibility, out titleVisibility)
                .DisposeWith(disposables);

            // This check runs once: null, "" or "  " content collapses the content area.
            if (string.IsNullOrWhiteSpace(Content))
            {
                ContentVisibility = Visibility.Collapsed;
            }

            // The icon is shown only for Error, Hand, Stop, Exclamation and Warning. None,
            // Question, Information and any unlisted value still set an icon and colour but
            // collapse it. WhenAnyValue emits the current Image first, so the initial value is
            // mapped too.
            this.WhenAnyValue(mb => mb.Image)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(img =>
                {
                    switch (img)
                    {
                        case StandardMessageBoxImage.None:
                            ImageIcon = ReactivIconKind.InformationOutline;
                            ImageForegroundColor = System.Windows.Media.Brushes.Green;
                            ImageVisibility = Visibility.Collapsed;
                            break;
                        case StandardMessageBoxImage.Error:
                        case StandardMessageBoxImage.Hand:
                        case StandardMessageBoxImage.Stop:
                            ImageIcon = ReactivIconKind.AlertOctagon;
                            ImageForegroundColor = System.Windows.Media.Brushes.Red;
                            ImageVisibility = Visibility.Visible;
                            break;
                        case StandardMessageBoxImage.Question:
                            ImageIcon = ReactivIconKind.HelpCircle;
                            ImageForegroundColor = System.Windows.Media.Brushes.Blue;
                            ImageVisibility = Visibility.Collapsed;
                            break;
                        case StandardMessageBoxImage.Exclamation:
                        case StandardMessageBoxImage.Warning:
                            ImageIcon = ReactivIconKind.AlertOutline;
                            ImageForegroundColor = System.Windows.Media.Brushes.DarkGoldenrod;
                            ImageVisibility = Visibility.Visible;
                            break;
                        case StandardMessageBoxImage.Information:
                        default:
                            ImageIcon = ReactivIconKind.Information;
                            ImageForegroundColor = System.Windows.Media.Brushes.Blue;
                            ImageVisibility = Visibility.Collapsed;
                            break;
                    }
                })
                .DisposeWith(disposables);

            // CombineLatest fires again whenever the culture or Button changes, once each has
            // produced a value. It drops the culture and passes on only the button set, so the
            // handler's job is to rerun GetText under the new culture. Each run builds a fresh
            // collection and assigns it, so bindings see one property change instead of edits item
            // by item.
            LocalizationProviderHelper.Instance.CurrentCultureObservable.CombineLatest(this.WhenAnyValue(mb => mb.Button), (cult, btn) => btn)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(btn =>
                {
                    var newButtons = new ObservableCollection<StandardMessageBoxButtonViewModel>();
                    var okIcon = ReactivIconKind.Check;
                    var cancelIcon = ReactivIconKind.Close;
                    // With icons, the negative choice (Cancel or No) gets the Close icon and the
                    // positive one gets Check, and both icons are shown. The negative button is
                    // added first, so OKCancel yields Cancel then OK.
                    if (useIcons)
                    {
                        if (btn == StandardMessageBoxButton.OK)
                        {
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("OK"), StandardMessageBoxResult.OK, okIcon, true));
                        }
                        if (btn == StandardMessageBoxButton.OKCancel)
                        {
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("Cancel"), StandardMessageBoxResult.Cancel, cancelIcon, true));
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("OK"), StandardMessageBoxResult.OK, okIcon, true));
                        }
                        if (btn == StandardMessageBoxButton.YesNo || btn == StandardMessageBoxButton.YesNoCheckMarkAndX)
                        {
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("No"), StandardMessageBoxResult.No, cancelIcon, true)); 
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("Yes"), StandardMessageBoxResult.Yes, okIcon, true));
                        }
                    }
                    else
                    {
                        // Without icons, OK, OKCancel and both Yes/No variants produce buttons.
                        // YesNoCheckMarkAndX gets the same Yes/No buttons as YesNo.
                        if (btn == StandardMessageBoxButton.OK)
                        {
                            // Every button here is given Check, but PackIconVisible is false, so
                            // no icon is shown.
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("OK"), StandardMessageBoxResult.OK, ReactivIconKind.Check, false));
                        }
                        if (btn == StandardMessageBoxButton.OKCancel)
                        {
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("Cancel"), StandardMessageBoxResult.Cancel, ReactivIconKind.Check, false));
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("OK"), StandardMessageBoxResult.OK, ReactivIconKind.Check, false));
                        }
                        if (btn == StandardMessageBoxButton.YesNo || btn == StandardMessageBoxButton.YesNoCheckMarkAndX)
                        {
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("No"), StandardMessageBoxResult.No, ReactivIconKind.Check, false));
                            newButtons.Add(new StandardMessageBoxButtonViewModel(LocalLocalizationHelper.GetText("Yes"), StandardMessageBoxResult.Yes, ReactivIconKind.Check, false));
                        }

                    }

                    // Assigning a new collection raises a change notice for ButtonList. A Button
                    // value that matches none of the checks above leaves this list empty.
                    ButtonList = newButtons;
                })
                .DisposeWith(disposables);

            // IsEnded is checked first, so only an open session is closed with Abort; a null or
            // ended session is left alone.
            DialogHostLocator.ForceClose?
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    if (this.Session != null && !this.Session.IsEnded)
                        this.Session?.Close(StandardMessageBoxResult.Abort);
                })
                .DisposeWith(disposables);
        }

        /// <summary>
        /// Maps a button set to its positive result: OK for OK and OKCancel, and Yes for both
        /// Yes/No sets. Any other value throws ArgumentOutOfRangeException. It reads no instance
        /// state.
        /// </summary>
        public static StandardMessageBoxResult GetDefaultResultFromButton(StandardMessageBoxButton button)
        {
            switch(button)
            {
                case StandardMessageBoxButton.OK:
                case StandardMessageBoxButton.OKCancel:
                    return StandardMessageBoxResult.OK;
                case StandardMessageBoxButton.YesNo:
                    return StandardMessageBoxResult.Yes;
                case StandardMessageBoxButton.YesNoCheckMarkAndX:
                    return StandardMessageBoxResult.Yes;
                default:
                    throw new ArgumentOutOfRangeException("button");
            }
        }

        private bool disposed = false;

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. Only the disposing path releases the
        /// subscriptions and Session.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.disposables.Dispose();
                    this.disposables = null;
                    this.Session = null;
                }

                this.disposed = true;
            }
        }

        ~StandardMessageBoxViewModel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Finalization is suppressed after the managed cleanup because the finalizer would have
        /// nothing left to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
