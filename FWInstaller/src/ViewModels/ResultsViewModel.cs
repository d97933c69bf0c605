/*
 * Final wizard page that shows the upgrade outcome. Activating it sets DeviceInfo.PerformReset,
 * and it allows Next and Exit but never Back.
 */
using System;
using ReactiveUI;
using System.Reactive.Disposables;
using MaterialDesignThemes.Wpf;

namespace FWInstaller.ViewModels
{
    public class ResultsViewModel : WizardPageViewModel
    {
        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();

        [Obsolete("Use only for designer support")]
        public ResultsViewModel() : this(null) { }
        public ResultsViewModel(WizardViewModel wvm) :
            base(wvm, PackIconKind.FileDocument, "TabName_ReviewResults")
        {
            this.WhenActivated(d =>
            {
                // The flag is set again on every activation, and nothing on this page clears it.
                DeviceInfo.PerformReset = true;

                Disposable.Create(() => { }).DisposeWith(d);
            });
        }

        public override bool CanPressExit => true;
        public override bool CanPressBack => false;
        public override bool CanPressNext => true;

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
