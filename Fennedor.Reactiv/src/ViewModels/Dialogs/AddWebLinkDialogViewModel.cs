/*
 * Backs a dialog that collects a link name and URL, with OK and Cancel commands. The view binds
 * the two text properties and shows error marks from the two validity flags. OK sets both flags
 * from the current text and closes the Session with OK only when both fields hold text. Cancel
 * blanks the fields, clears the marks and closes with Cancel. Both commands are held in one
 * CompositeDisposable that Dispose releases.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Fennedor.Reactiv.Events;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// Dialog that collects a web link's display name and URL. Only presence is checked, so any
    /// non-empty strings pass.
    /// </summary>
    public class AddWebLinkDialogViewModel : ReactiveObject<StandardMessageBoxResult>, IDialogHostSessionRequired, IActivatableViewModel, IDisposable
    {
        /// <summary>
        /// Assigned from outside after construction; both commands check it for null before
        /// closing.
        /// </summary>
        public IDialogHostSession Session { get; set; }
        public ViewModelActivator Activator { get; set; }

        /// <summary>
        /// The constructor always overwrites this initializer, so the parameter default false
        /// applies unless true is passed.
        /// </summary>
        private bool _ShowNextBtn = true;
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Starts null and becomes string.Empty after Cancel; IsNullOrEmpty treats both as missing.
        /// </summary>
        private string _WebLinkName;
        /// <summary>
        /// Both flags start true so no error mark shows before the first OK press.
        /// </summary>
        private bool _IsValidWebLinkName = true;
        private string _WebLinkUrl;
        private bool _IsValidWebLinkUrl = true;

        public ReactiveCommand<Unit, Unit> OkButtonCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> CancelButtonCommand { get; private set; }

        /// <summary>
        /// useNextBtn only sets ShowNextBtn for the view. The commands behave the same either way.
        /// </summary>
        public AddWebLinkDialogViewModel(bool useNextBtn = false)
        {
            Activator = new ViewModelActivator();

            this.ShowNextBtn = useNextBtn;

            this.OkButtonCommand = ReactiveCommand.Create(() =>
            {
                // Both flags are set on every press, so a field corrected since the last attempt
                // loses its error mark. Whitespace counts as filled.
                if(string.IsNullOrEmpty(WebLinkName) && string.IsNullOrEmpty(WebLinkUrl))
                {
                    this.IsValidWebLinkName = false;
                    this.IsValidWebLinkUrl = false;
                }
                else
                {
                    // Example: an empty name with URL "a" marks only the name; name "Docs" with a
                    // null URL falls to the next branch and marks only the URL.
                    if(string.IsNullOrEmpty(WebLinkName))
                    {
                        this.IsValidWebLinkName = false;
                        this.IsValidWebLinkUrl = true;
                    }
                    else if(string.IsNullOrEmpty(WebLinkUrl))
                    {
                        this.IsValidWebLinkName = true;
                        this.IsValidWebLinkUrl = false;
                    }
                    else
                    {
                        // Only this branch closes the dialog, so a failed check leaves it open for
                        // correction.
                        this.IsValidWebLinkName = true;
                        this.IsValidWebLinkUrl = true;
                        // With no Session attached, Ok only updates the validity flags.
                        Session?.Close(StandardMessageBoxResult.OK);
                    }
                }
            }).DisposeWith(disposables);


            // Clears the fields and error marks so a reused instance opens blank.
            this.CancelButtonCommand = ReactiveCommand.Create(() =>
            {
                WebLinkName = string.Empty;
                IsValidWebLinkName = true;
                WebLinkUrl = string.Empty;
                IsValidWebLinkUrl = true;
                Session?.Close(StandardMessageBoxResult.Cancel);
            }).DisposeWith(disposables);
        }

        public bool ShowNextBtn
        {
            get
            {
                return _ShowNextBtn;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _ShowNextBtn, value);
            }
        }

        public string WebLinkName
        {
            get
            {
                return _WebLinkName;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _WebLinkName, value);
            }
        }

        public bool IsValidWebLinkName
        {
            get
            {
                return _IsValidWebLinkName;
            }
            set
            {
                // RaiseAndSetIfChanged stores and notifies only when the value differs, so the
                // repeated equal assignments from OK raise no change events.
                this.RaiseAndSetIfChanged(ref _IsValidWebLinkName, value);
            }
        }

        public string WebLinkUrl
        {
            get
            {
                return _WebLinkUrl;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _WebLinkUrl, value);
            }
        }

        public bool IsValidWebLinkUrl
        {
            get
            {
                return _IsValidWebLinkUrl;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsValidWebLinkUrl, value);
            }
        }

        public void Dispose()
        {
            // Releases both commands. CompositeDisposable ignores later Dispose calls, so calling
            // this twice does nothing more.
            disposables.Dispose();
        }
    }
}
