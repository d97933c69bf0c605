using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// State of the app's web browser (LauncherWebControl): whether it is showing, and the
    /// request to clear its history when the workspaces change. ClearHistoryObservable replays
    /// one initial value to each subscriber, which subscribers skip.
    /// </summary>
    public class WebBrowserService : ReactiveObject
    {
        /// <summary>
        /// The search host used when text sent to the app is not an address.
        /// </summary>
        public static string DefaultWebBrowser { get; } = "www.google.com";

        private readonly BehaviorSubject<Unit> clearHistory = new BehaviorSubject<Unit>(Unit.Default);

        public IObservable<Unit> ClearHistoryObservable => clearHistory.AsObservable();

        private bool _BrowserShowing;

        public bool BrowserShowing
        {
            get => _BrowserShowing;
            set => this.RaiseAndSetIfChanged(ref _BrowserShowing, value);
        }

        public void ClearBrowserHistory()
        {
            clearHistory.OnNext(Unit.Default);
        }

        public void StopBrowser()
        {
            BrowserShowing = false;
        }
    }
}
