using System;
using System.Reactive.Disposables;
using ReactiveUI;
using Fennedor.Reactiv.Resources;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The floating control toolbar the shell makes at its start (ShellContentViewModel) and
    /// shows through FloatingControlToolbarView. Written from its callers: it knows its shell and
    /// its title.
    /// </summary>
    public class FloatingControlToolbarViewModel : ReactiveObject, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed;

        public FloatingControlToolbarViewModel(IShellContentViewModel shell)
        {
            Shell = shell;
        }

        public IShellContentViewModel Shell { get; }

        public string Title => NonTranslatedStrings.FloatingControlToolbarTitle;

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            disposables.Dispose();
        }
    }
}
