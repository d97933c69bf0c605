/*
 * Backs a dialog shown in a Material Design dialog host, whose fixed display properties feed the
 * view. Its two commands close the hosted session with Yes for OK or No for Cancel. The session is
 * assigned from outside, so it must be set before either command runs. Both commands are held in a
 * composite disposable that Dispose releases.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using Microsoft.WindowsAPICodePack.Shell;
using Fennedor.Services;
using System.Reactive;
using Fennedor.Reactiv.Resources.Properties;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    public class WebImportDialogViewModel : ReactiveObject<StandardMessageBoxResult>, IDialogHostSessionRequired, IActivatableViewModel, IDisposable
    {
        private string importFileName;
        public IDialogHostSession Session { get; set; }
        public ViewModelActivator Activator { get; set; }
        /// <summary>
        /// Collects both commands so that a single Dispose call releases them together.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();

        public string Title { get; set; } = "Web Import";
        public bool TitleVisiblity { get; set; } = true;
        public string Content { get; set; } = "Web Import Stuff";
        public Brush ImageForegroundColor { get; set; } = Brushes.Blue;
        public PackIconKind ImageIcon { get; set; } = PackIconKind.FileImport;
        public PackIconKind ButtonOKPackIcon { get; set; } = PackIconKind.Check;
        public PackIconKind ButtonCancelPackIcon { get; set; } = PackIconKind.Close;
        public bool ImageVisiblity { get; set; } = true;


        public WebImportDialogViewModel()
        {
            // Gives the view an activator to use, though no activation work is registered here.
            Activator = new ViewModelActivator();

            OkButtonCommand = ReactiveCommand.Create(() =>
            {
                HandleClose(StandardMessageBoxResult.Yes);
            }).DisposeWith(disposables);

            CancelButtonCommand = ReactiveCommand.Create(() =>
            {
                HandleClose(StandardMessageBoxResult.No);
            }).DisposeWith(disposables);
        }

        public string ImportFileName
        {
            get { return importFileName; }
            // Raises a change notification only when the new value differs, so bindings refresh on
            // real edits.
            set { this.RaiseAndSetIfChanged(ref importFileName, value); }
        }

        public ReactiveCommand<Unit, Unit> OkButtonCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> CancelButtonCommand { get; private set; }

        private void HandleClose(StandardMessageBoxResult result)
        {
            // Throws a NullReferenceException if no session was assigned before a button was
            // pressed.
            Session.Close(result);
        }

        public void Dispose()
        {         
            disposables.Dispose();
        }
    }
}
