/*
 * Backs a message box with one to four caller-labelled buttons, which return Custom1 to Custom4 in
 * that order. The constructor stores the text, caption, image and default result, then checks the
 * button texts and builds the button list. It then wires reactive subscriptions: the title drives
 * TitleVisibility, the Image drives the icon, its colour and its visibility, and a ForceClose
 * signal from DialogHostLocator closes the current Session with Abort. All these subscriptions sit
 * in one CompositeDisposable and stay active until Dispose(true) releases them and clears Session.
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

    public class CustomMessageBoxViewModel : ReactiveObject<CustomMessageBoxResult>, IDisposable
    {
        /// <summary>
        /// Assigned through the out parameter of ToProperty in the main constructor, which is why
        /// it can be readonly; the designer constructor chains to that constructor, so every
        /// instance gets it.
        /// </summary>
        private readonly ObservableAsPropertyHelper<Visibility> titleVisibility;
        private ReactivIconKind imageIcon;
        private Brush imageForegroundColor;
        private Visibility imageVisibility;
        private DialogSession session;
        private bool disposed = false;

        /// <summary>
        /// Passing null for the third and fourth texts with Custom1 as default passes every check
        /// in the main constructor, giving the designer a two-button box.
        /// </summary>
        [Obsolete("For designer use only")]
        public CustomMessageBoxViewModel()
            : this("The contents of the infomation that you are working on has changed and will be lost if you exit the program.\n\nDo you wish to save the changes?", "Save Settings", "Button 1", "Button 2", null, null, CustomMessageBoxImage.Information, CustomMessageBoxResult.Custom1)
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

        private CustomMessageBoxImage image = CustomMessageBoxImage.None;
        public CustomMessageBoxImage Image
        {
            get { return this.image; }

            set { this.RaiseAndSetIfChanged(ref this.image, value); }
        }

        private CustomMessageBoxResult result = CustomMessageBoxResult.None;
        public CustomMessageBoxResult Result
        {
            get { return this.result; }

            set { this.RaiseAndSetIfChanged(ref result, value); }
        }

    public Visibility TitleVisibility => titleVisibility.Value;

    /// <summary>
    /// ImageIcon, ImageForegroundColor and ImageVisibility are set only by the Image subscription
    /// in the constructor, so change Image to change them.
    /// </summary>
    public ReactivIconKind ImageIcon
    {
        get { return this.imageIcon; }
        private set { this.RaiseAndSetIfChanged(ref this.imageIcon, value); }
    }
    public Brush ImageForegroundColor
    {
        get { return this.imageForegroundColor; }
        private set { this.RaiseAndSetIfChanged(ref this.imageForegroundColor, value); }
    }

    public Visibility ImageVisibility
    {
        get { return this.imageVisibility; }
        private set { this.RaiseAndSetIfChanged(ref this.imageVisibility, value); }
    }

    /// <summary>
    /// Filled once in the constructor in button order, so index 0 always carries Custom1.
    /// </summary>
    private  ObservableCollection<CustomMessageBoxButtonViewModel> buttonList = new ObservableCollection<CustomMessageBoxButtonViewModel>();
    public  ObservableCollection<CustomMessageBoxButtonViewModel> ButtonList
        {
            get { return this.buttonList; }
            private set { this.RaiseAndSetIfChanged(ref this.buttonList, value); }
        }

        /// <summary>
        /// Read only when ForceClose fires and cleared by Dispose(true); this class never assigns a
        /// live session itself.
        /// </summary>
        internal DialogSession Session
        {
            get { return this.session; }
            set { this.RaiseAndSetIfChanged(ref this.session, value); }
        }

        /// <summary>
        /// Holds every constructor subscription so Dispose(true) ends them together; it is then set
        /// to null and must not be used afterwards.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Button texts must be given in order: a null text ends the list, a later non-null text
        /// then throws, and a text that is empty or whitespace throws. The default result may not
        /// name a button past the last one given, compared by the enum's order. For example, texts
        /// "Yes", "No", null, null with Custom3 pass the text checks, then throw because Custom3
        /// &gt; Custom2.
        /// </summary>
        public CustomMessageBoxViewModel(string messageBoxText, string caption, string buttonText1, string buttonText2, string buttonText3, string buttonText4, CustomMessageBoxImage image, CustomMessageBoxResult defaultResult)
        {
            Content = messageBoxText;
            Title = caption;
            Image = image;
            Result = defaultResult;

            if (string.IsNullOrWhiteSpace(buttonText1))
            {
                throw new ArgumentException("buttonText1");
            }

            ButtonList.Add(new CustomMessageBoxButtonViewModel(buttonText1, CustomMessageBoxResult.Custom1));

            if (buttonText2 != null)
            {
                if (string.IsNullOrWhiteSpace(buttonText2))
                {
                    throw new ArgumentException("buttonText2");
                }

                ButtonList.Add(new CustomMessageBoxButtonViewModel(buttonText2, CustomMessageBoxResult.Custom2));

                if (buttonText3 != null)
                {
                    if (string.IsNullOrWhiteSpace(buttonText3))
                    {
                        throw new ArgumentException("buttonText3");
                    }

                    ButtonList.Add(new CustomMessageBoxButtonViewModel(buttonText3, CustomMessageBoxResult.Custom3));

                    // defaultResult is only bounded when the fourth text is absent; with four
                    // texts this check is skipped.
                    if (buttonText4 != null)
                    {
                        if (string.IsNullOrWhiteSpace(buttonText4))
                        {
                            throw new ArgumentException("buttonText4");
                        }

                        ButtonList.Add(new CustomMessageBoxButtonViewModel(buttonText4, CustomMessageBoxResult.Custom4));
                    }
                    else if (defaultResult > CustomMessageBoxResult.Custom3)
                    {
                        throw new ArgumentException("defaultResult");
                    }
                }
                else
                {
                    // A fourth text without a third breaks the ordering rule.
                    if (buttonText4 != null)
                    {
                        throw new ArgumentException("buttonText4");
                    }
                    else if (defaultResult > CustomMessageBoxResult.Custom2)
                    {
                        throw new ArgumentException("defaultResult");
                    }
                }
            }
            else
            {
                // With a single button, any later text or a default beyond Custom1 is rejected.
                if (buttonText3 != null)
                {
                    throw new ArgumentException("buttonText3");
                }
                else if (buttonText4 != null)
                {
                    throw new ArgumentException("buttonText4");
                }
                else if (defaultResult > CustomMessageBoxResult.Custom1)
                {
                    throw new ArgumentException("defaultResult");
                }
            }

            // IsNullOrEmpty decides, so a caption of " " keeps the title Visible while null or ""
            // collapses it.
            this.WhenAnyValue(mb => mb.Title, t => string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible)
                .ToProperty(this, x => x.TitleVisibility, out titleVisibility)
                .DisposeWith(disposables);

            // WhenAnyValue emits the current Image first, so the value set above is mapped too.
            // None keeps an Information icon but collapses it. Asterisk and any value not listed
            // show a blue Information icon.
            this.WhenAnyValue(mb => mb.Image)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(img =>
                {
                    switch (img)
                    {
                        case CustomMessageBoxImage.None:
                            ImageIcon = ReactivIconKind.Information;
                            ImageForegroundColor = System.Windows.Media.Brushes.Blue;
                            ImageVisibility = Visibility.Collapsed;
                            break;
                        case CustomMessageBoxImage.Error:
                        case CustomMessageBoxImage.Hand:
                        case CustomMessageBoxImage.Stop:
                            ImageIcon = ReactivIconKind.AlertOctagon;
                            ImageForegroundColor = System.Windows.Media.Brushes.Red;
                            ImageVisibility = Visibility.Visible;
                            break;
                        case CustomMessageBoxImage.Question:
                            ImageIcon = ReactivIconKind.HelpCircle;
                            ImageForegroundColor = System.Windows.Media.Brushes.Blue;
                            ImageVisibility = Visibility.Visible;
                            break;
                        case CustomMessageBoxImage.Exclamation:
                        case CustomMessageBoxImage.Warning:
                            ImageIcon = ReactivIconKind.AlertOutline;
                            ImageForegroundColor = System.Windows.Media.Brushes.DarkGoldenrod;
                            ImageVisibility = Visibility.Visible;
                            break;
                        case CustomMessageBoxImage.Asterisk:
                        default:
                            ImageIcon = ReactivIconKind.Information;
                            ImageForegroundColor = System.Windows.Media.Brushes.Blue;
                            ImageVisibility = Visibility.Visible;
                            break;
                    }
                })
                .DisposeWith(disposables);

            // If DialogHostLocator.ForceClose is null, the null-conditional skips the whole chain
            // and no subscription is made. Otherwise each signal closes the current Session, if
            // one is set, with Abort.
            DialogHostLocator.ForceClose?
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => this.Session?.Close(CustomMessageBoxResult.Abort))
                .DisposeWith(disposables);
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. Only the disposing path releases the
        /// subscriptions and Session; the finalizer path just sets the flag.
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

        ~CustomMessageBoxViewModel()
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
