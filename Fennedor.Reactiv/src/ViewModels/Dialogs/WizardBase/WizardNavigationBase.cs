/*
 * Shared base for wizard view models: it holds the window state a wizard dialog binds to (title,
 * two navigation buttons and their contents, busy flag, Next enablement, current page) and the
 * Completed event that reports the outcome. Derived wizards switch pages by setting CurrentView
 * and calling ResetCompletedDisposable so NextEnabled follows that page's SectionComplete.
 * WindowNavBtn describes a navigation button's icon and text, and CompleteEventArgs carries the
 * selected device, optional camera, abort flag and replace-content flag to Completed subscribers.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Controls;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.ViewModels.Dialogs.WizardBase
{
    public abstract class WizardNavigationBase :  ReactiveObject, IDisposable
    {
        protected WizardNavigationBase()
        {
        }

        #region Events

        public event EventHandler<CompleteEventArgs> Completed;

        protected virtual void OnCompleted(CompleteEventArgs e)
        {
            // Copying the delegate to a local before the null check means a handler removed on
            // another thread between check and call cannot cause a null invocation.
            EventHandler<CompleteEventArgs> handler = Completed;
            handler?.Invoke(this, e);
        }

        #endregion Events

        #region Members

        /// <summary>
        /// Holds only the subscription for the currently shown page, kept apart from disposables so
        /// it can be replaced on each page change without disposing the rest.
        /// </summary>
        protected IDisposable sectionCompleteDisp;

        protected void ResetCompletedDisposable(WizardViewModelBase vm)
        {
            sectionCompleteDisp?.Dispose();

            // WhenAnyValue emits the page's current SectionComplete at once, so NextEnabled is
            // correct as soon as the page is shown, then follows later changes.
            sectionCompleteDisp = vm.WhenAnyValue(x => x.SectionComplete)
                .Subscribe(isComplete =>
                {
                    NextEnabled = isComplete;
                });
        }

        /// <summary>
        /// Raises Completed with default arguments: no device, no camera, not an abort.
        /// </summary>
        protected virtual void SetWizardCompleted()
        {
            WizardCompleted = true;
            OnCompleted(new CompleteEventArgs());
        }

        /// <summary>
        /// Only clears the flag; no event is raised.
        /// </summary>
        public void SetWizardNotCompleted()
        {
            WizardCompleted = false;
        }

        #endregion Members

        #region Nav Commands

        public ReactiveCommand<Unit, Unit> Btn1Command { get; protected set; }

        public ReactiveCommand<Unit, Unit> Btn2Command { get; protected set; }

        #endregion Nav Commands

        #region Properties

        /// <summary>
        /// Derived wizards set this alongside the abort flag they put into CompleteEventArgs.
        /// </summary>
        public bool WasAbort { get; protected set; } = false;

        public bool WizardCompleted { get; private set; } = false;

        private WizardViewModelBase _CurrentView;

        public WizardViewModelBase CurrentView
        {
            get => _CurrentView;
            set => this.RaiseAndSetIfChanged(ref _CurrentView, value);
        }

        private WindowNavBtn _Btn1Content;

        public WindowNavBtn Btn1Content
        {
            get => _Btn1Content;
            set => this.RaiseAndSetIfChanged(ref _Btn1Content, value);
        }

        private WindowNavBtn _Btn2Content;

        public WindowNavBtn Btn2Content
        {
            get => _Btn2Content;
            set => this.RaiseAndSetIfChanged(ref _Btn2Content, value);
        }

        private string _WindowTitle;

        public string WindowTitle
        {
            get => _WindowTitle;
            set => this.RaiseAndSetIfChanged(ref _WindowTitle, value);
        }

        private bool _ShowBtn1;

        public bool ShowBtn1
        {
            get => _ShowBtn1;
            set => this.RaiseAndSetIfChanged(ref _ShowBtn1, value);
        }

        private bool _ShowBtn2;

        public bool ShowBtn2
        {
            get => _ShowBtn2;
            set => this.RaiseAndSetIfChanged(ref _ShowBtn2, value);
        }

        private bool _WindowIsBusy;

        public bool WindowIsBusy
        {
            get => _WindowIsBusy;
            set => this.RaiseAndSetIfChanged(ref _WindowIsBusy, value);
        }

        private bool _NextEnabled = false;

        public bool NextEnabled
        {
            get => _NextEnabled;
            set => this.RaiseAndSetIfChanged(ref _NextEnabled, value);
        }

        #endregion Properties

        #region IDisposable Support

        private bool disposedValue = false;

        protected CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Guarded by disposedValue so a second call releases nothing again; managed resources are
        /// released only when disposing is true, and the composite is skipped if it was already
        /// disposed elsewhere.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    sectionCompleteDisp?.Dispose();
                    sectionCompleteDisp = null;

                    if (disposables != null && !disposables.IsDisposed)
                    {
                        disposables?.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Support
    }

    /// <summary>
    /// Icon can be changed after construction while BtnText is fixed.
    /// </summary>
    public class WindowNavBtn
    {
        public ReactivIconKind Icon { get; set; }

        public string BtnText { get; }

        public WindowNavBtn(ReactivIconKind icon, string btnText)
        {
            Icon = icon;
            BtnText = btnText;
        }

        /// <summary>
        /// Text-only buttons get ReactivIconKind.Down as their icon.
        /// </summary>
        public WindowNavBtn(string btnText) : this(ReactivIconKind.Down, btnText)
        {
        }

        /// <summary>
        /// Icon-only buttons have a null BtnText.
        /// </summary>
        public WindowNavBtn(ReactivIconKind icon) : this(icon, null)
        {
        }
    }

    public class CompleteEventArgs
    {
        /// <summary>
        /// Every argument is optional, so new CompleteEventArgs() describes a non-aborted
        /// completion with nothing selected.
        /// </summary>
        public CompleteEventArgs(BaseThumbnailViewModel selectedDevice = null, IConfDeviceComboItem selectedCamera = null, bool abort = false, bool replaceContentOnly = false)
        {
            WasAbort = abort;
            SelectedDevice = selectedDevice;
            SelectedCamera = selectedCamera;
            ReplaceContentOnly = replaceContentOnly;
        }

        public bool WasAbort { get; }

        public bool ReplaceContentOnly { get; set; }

        public BaseThumbnailViewModel SelectedDevice { get; set; }

        public IConfDeviceComboItem SelectedCamera { get; set; }
    }
}
