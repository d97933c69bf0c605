using System;

using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Disposables;

namespace Fennedor.Reactiv.ViewModels
{
    public abstract class WizardPageBase : ReactiveObject, IDisposable 
    {
        private bool disposed;

        private PlayerSettings playerSettings;
        public PlayerSettings PlayerSettings
        {
            get => playerSettings;
            set => this.RaiseAndSetIfChanged(ref playerSettings, value);
        }

        /// <summary>
        /// disposing is true from Dispose() and false from the finalizer. Managed objects should be
        /// released only when it is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }
                this.disposed = true;
            }
        }

        ~WizardPageBase()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Skips the finalizer once Dispose has run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived pages add their subscriptions here.
        /// </summary>
        public CompositeDisposable disposables = new CompositeDisposable();
    }
}
