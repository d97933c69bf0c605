/*
 * Shows a help document in a dialog as a read-only rich-text control. The document is an RTF file
 * named by HelpDocPath and found relative to the executing assembly's folder. The constructor adds
 * one dialog button, then registers an activation block that reads the file on every activation.
 * The block falls back to plain text when the file is missing or unreadable and publishes the
 * result through HelpRichText. That block also sets ButtonsEnabled from IsFirstLoad, so callers
 * set HelpDocPath and IsFirstLoad before the view activates.
 */
using ReactiveUI;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Services;
using Fennedor.ViewModels;
using File = Fennedor.Helpers.IO.File;

namespace Fennedor.Reactiv.ViewModels
{
    public class HelpDialogViewModel : ReactiveObject, IReactiveObject<CustomMessageBoxResult>, IEnableLogger, IActivatableViewModel, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        public ViewModelActivator Activator { get; set; } = new ViewModelActivator();

        private string _HelpDocPath;

        public string HelpDocPath
        {
            get => _HelpDocPath;
            set => this.RaiseAndSetIfChanged(ref _HelpDocPath, value);
        }

        private ObservableCollection<CustomMessageBoxButtonViewModel> _ButtonList = new ObservableCollection<CustomMessageBoxButtonViewModel>();

        public ObservableCollection<CustomMessageBoxButtonViewModel> ButtonList
        {
            get => _ButtonList;
            set => this.RaiseAndSetIfChanged(ref _ButtonList, value);
        }

        public HelpDialogViewModel()
        {
            // The only button is labelled with the localized "OK" text but returns the Cancel
            // result, so closing the help dialog reports Cancel to the caller.
            ButtonList.Add(new CustomMessageBoxButtonViewModel(LocalizationProviderHelper.GetLocalizedValue<string>("OK"), CustomMessageBoxResult.Cancel));

            // The folder is resolved once, at construction, and every activation combines
            // HelpDocPath with it.
            var appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            this.WhenActivated((CompositeDisposable waDisposables) =>
            {
                // HelpDocPath must be non-null by activation because Path.Combine throws on null;
                // if HelpDocPath is an absolute path, Path.Combine ignores appPath and returns
                // HelpDocPath.
                var filePath = Path.Combine(appPath, HelpDocPath);
                var rtfText = "FILE NOT FOUND";
                // isRtf becomes true only after a successful read, so the missing-file placeholder
                // and the error text are shown as plain text and never passed to the RTF parser.
                var isRtf = false;
                if (File.Exists(filePath))
                {
                    try
                    {
                        rtfText = File.ReadAllText(filePath);
                        isRtf = true;
                    }
                    catch(Exception ex)
                    {
                        this.Log().Error(ex, "Error reading help file: " + filePath);
                        // The message box is queued without being awaited, so activation carries
                        // on and shows the localized LoadingError text in the view.
                        UIThreadHelper.RunAsync(async () =>
                        {
                            var ms = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                            if(ms != null) { await ms.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FileLoadError") + ": " + ex.Message, LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error); }
                        });
                        rtfText = LocalizationProviderHelper.GetLocalizedValue<string>("LoadingError");
                    }
                }

                // TextRange.Load needs a stream, so the text is turned back into bytes here; the
                // stream is read only in the RTF branch.
                using (MemoryStream memoryStream = new MemoryStream(System.Text.Encoding.Default.GetBytes(rtfText)))
                {
                    FlowDocument flowDocument = new FlowDocument();
                    TextRange textRange = new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd);
                    if (isRtf)
                    {
                        textRange.Load(memoryStream, System.Windows.DataFormats.Rtf);
                    }
                    else
                    {
                        textRange.Text = rtfText;
                    }
                    
                    // Each activation builds a new control and replaces the previous one.
                    // IsHitTestVisible false makes the control ignore mouse input, so it only
                    // displays text.
                    HelpRichText = new System.Windows.Controls.RichTextBox(flowDocument)
                    {
                        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                        Foreground = System.Windows.Media.Brushes.White,
                        IsHitTestVisible = false,
                        IsInactiveSelectionHighlightEnabled = false,
                        IsReadOnly = true,
                    };
                }
                // The dialog buttons are disabled when IsFirstLoad is true and enabled otherwise.
                ButtonsEnabled = !IsFirstLoad;

                Disposable.Create(() =>
                {
                }).DisposeWith(waDisposables);
            });
        }

        private bool _ButtonsEnabled = false;
        public bool ButtonsEnabled {
            get => _ButtonsEnabled;
            set => this.RaiseAndSetIfChanged(ref _ButtonsEnabled, value);
        }

        private FrameworkElement _HelpRichText;
        public FrameworkElement HelpRichText {
            get => _HelpRichText;
            set => this.RaiseAndSetIfChanged(ref _HelpRichText, value);
        }

        /// <summary>
        /// The internal setter lets code in this assembly mark the first load before activation
        /// reads the flag.
        /// </summary>
        public bool IsFirstLoad { get; internal set; }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
