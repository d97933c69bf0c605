/*
 * Backs one launcher menu button with bindable display state (icon, colours, text, shape, enabled
 * flag) and a list of marquee strings built from a comma-separated list of resource keys. The
 * constructor builds the marquee list once, then subscribes to culture changes so the list is
 * rebuilt whenever the culture changes. Select pushes this instance through the Selected stream so
 * a parent can react to the choice. Dispose ends the culture subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.ViewModels
{
    using System.Windows.Media.Imaging;

    /// <summary>
    /// The launcher menu button viewmodel
    /// </summary>
    public class LauncherMenuBtnViewModel : ReactiveObject, IDisposable
    {
        private string marqueeTextRes;
        private string iconImage;
        /// <summary>
        /// Receives this instance on each Select call and is exposed to outside code only as an
        /// IObservable through Selected.
        /// </summary>
        private Subject<LauncherMenuBtnViewModel> selected = new Subject<LauncherMenuBtnViewModel>();
        /// <summary>
        /// Holds the culture-change subscription made in the constructor. It is released only by
        /// Dispose(true).
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Background and Foreground start as the colour name "Transparent" until a caller sets
        /// them.
        /// </summary>
        private string _Background = "Transparent";
        private string _Foreground = "Transparent";
        BitmapImage _AppIconImage;
        bool _IsCircleButton;
        string _TextToShow;

        private bool enabled = true;
        /// <summary>
        /// Initializes a new instance of the <see cref="LauncherMenuBtnViewModel"/> class.
        /// </summary>
        /// <param name="marqueeTextRes">The comma separated marquee text resource keys.</param>
        /// <param name="delayMarqueeStart">The marquee start delay.</param>
        /// <param name="marqueeFontSize">The marquee font size.</param>
        /// <param name="useSeperator">Whether a separator is used.</param>
        public LauncherMenuBtnViewModel(string marqueeTextRes, int delayMarqueeStart = 0, int marqueeFontSize = 30, bool useSeperator = true)
        {
            this.marqueeTextRes = marqueeTextRes;
            this.MarqueeDelayStart = delayMarqueeStart;
            this.MarqueeFontSize = marqueeFontSize;
            this.UseSeperator = useSeperator;
            this.MarqueeTextList = GetMarqueeList(this.marqueeTextRes);
            // Skip(1) drops the first culture value the stream emits, so the list built just above
            // is not rebuilt at once. ObserveOn moves later rebuilds to the UI thread because the
            // setter raises a property change for bound views.
            LocalizationProviderHelper.Instance.CurrentCultureObservable.Skip(1).ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
            {
                // Replaces the whole collection rather than editing it in place, so bindings see
                // one PropertyChanged for MarqueeTextList.
                this.MarqueeTextList = GetMarqueeList(this.marqueeTextRes);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Mark current menu button as selected
        /// </summary>
        public void Select()
        {
            // Subscribers of Selected run synchronously on the caller's thread before this
            // returns.
            this.selected.OnNext(this);
        }

        public string AppIcon
        {
            get { return this.iconImage; }
            set
            {
                this.RaiseAndSetIfChanged(ref this.iconImage, value);
            }
        }

        public BitmapImage AppIconImage
        {
            get { return this._AppIconImage; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AppIconImage, value);
            }
        }

        public bool IsCircleButton
        {
            get { return this._IsCircleButton; }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsCircleButton, value);
            }
        }

        public string TextToShow
        {
            get { return this._TextToShow; }
            set
            {
                this.RaiseAndSetIfChanged(ref _TextToShow, value);
            }
        }

        public string Background
        {
            get { return this._Background; }
            set
            {
                this.RaiseAndSetIfChanged(ref _Background, value);
            }
        }

        public string Foreground
        {
            get { return this._Foreground; }
            set
            {
                this.RaiseAndSetIfChanged(ref _Foreground, value);
            }
        }

        private ObservableCollection<string> marqueeTextList;
        public ObservableCollection<string> MarqueeTextList
        {
            get { return this.marqueeTextList; }
            // Only the constructor and the culture subscription replace the list.
            private set { this.RaiseAndSetIfChanged(ref this.marqueeTextList, value); }
        }

        /// <summary>
        /// Gets an observable that pushes every time a menu button is selected
        /// </summary>
        public IObservable<LauncherMenuBtnViewModel> Selected
        {
            get { return this.selected; }
        }

        /// <summary>
        /// Set once in the constructor and not raised as a change.
        /// </summary>
        public int MarqueeDelayStart { get; private set; }

        private bool useSeperator;
        public bool UseSeperator
        {
            get { return this.useSeperator; }
            set { this.RaiseAndSetIfChanged(ref this.useSeperator, value); }
        }

        private int marqueeFontSize;
        public int MarqueeFontSize
        {
            get { return this.marqueeFontSize; }
            set { this.RaiseAndSetIfChanged(ref this.marqueeFontSize, value); }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { this.RaiseAndSetIfChanged(ref enabled, value); }
        }

        /// <summary>
        /// Splits on commas, trims each key, looks it up, falls back to the key itself when the
        /// lookup is null or empty, then trims and upper-cases the result. For example, "Key1,
        /// Key2" with no localized values gives ["KEY1", "KEY2"]. Null or whitespace input gives an
        /// empty collection, and an empty segment such as the middle of "a,,b" still adds an entry.
        /// </summary>
        private static ObservableCollection<string> GetMarqueeList(string marqueeString)
        {
            ObservableCollection<string> returnObservableCollection = new ObservableCollection<string>();

            if (!string.IsNullOrWhiteSpace(marqueeString))
            {
                string[] marqueeArray = marqueeString.Split(',');
                foreach (string marqueeItem in marqueeArray)
                {
                    string traverseItem = marqueeItem.Trim();

                    string localizedValue = LocalizationProviderHelper.GetLocalizedValue<string>(traverseItem);
                    if (string.IsNullOrEmpty(localizedValue))
                        localizedValue = traverseItem;

                    // ToUpper uses the current culture, so casing follows the active culture.
                    returnObservableCollection.Add(localizedValue.Trim().ToUpper());
                }
            }

            return returnObservableCollection;
        }

        #region IDisposable Support
        /// <summary>
        /// Makes repeated Dispose calls no-ops.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the explicit Dispose path releases the subscription. The finalizer passes
                // false and skips it.
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposedValue = true;
            }
        }

        ~LauncherMenuBtnViewModel()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running again for an object that has already been disposed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
