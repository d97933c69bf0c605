using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Library base tab viewmodel
    /// </summary>
    public class LibraryBaseTabViewModel : ReactiveObject, IDisposable
    {
        private CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed;
        public ObservableAsPropertyHelper<string> tabName;

        /// <summary>
        /// Initializes a new instance of the <see cref="LibraryBaseTabViewModel"/> class.
        /// </summary>
        /// <param name="libraryTab">The library tab.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="name">The name.</param>
        public LibraryBaseTabViewModel(LibraryTabEnum libraryTab, PackIconKind icon, string name)
        {
            this.LibraryTab = libraryTab;
            this.TabIcon = icon;

            // There is no Skip here, because the first culture value supplies the initial title.
            // Later values re-read the same key. Until a value reaches the UI thread, TabName
            // stays null.
            LocalizationProviderHelper.Instance.CurrentCultureObservable.Select(c => LocalizationProviderHelper.GetLocalizedValue<string>(name)).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.TabName, out tabName).DisposeWith(disposables);
        }

        /// <summary>
        /// Gets the tab icon.
        /// </summary>
        /// <value>
        /// The tab icon.
        /// </value>
        public PackIconKind TabIcon { get; private set; }

        /// <summary>
        /// Gets the library tab.
        /// </summary>
        /// <value>
        /// The library tab.
        /// </value>
        public LibraryTabEnum LibraryTab { get; private set; }

        /// <summary>
        /// Gets the name of the tab.
        /// </summary>
        /// <value>
        /// The name of the tab.
        /// </value>
        public string TabName { get { return this.tabName.Value; } }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.disposables.Dispose();
                    // Nulling the field is safe only because the disposed flag stops a second
                    // Dispose from reaching it.
                    this.disposables = null;
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        ~LibraryBaseTabViewModel()
        {
            // Passing false skips managed cleanup, since the subscriptions may already be
            // finalized.
            this.Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
