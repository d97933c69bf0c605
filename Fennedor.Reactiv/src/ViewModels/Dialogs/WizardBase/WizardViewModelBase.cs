using System;
using System.Reactive.Disposables;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A page of a wizard (activation, first start, add/edit workspace, PITCH). SectionComplete
    /// tells the wizard (WizardNavigationBase) that the page's input is complete, which enables
    /// its Next button; disposables holds the page's subscriptions until Dispose.
    /// </summary>
    public abstract class WizardViewModelBase : ReactiveObject, IDisposable
    {
        protected CompositeDisposable disposables = new CompositeDisposable();

        private bool _SectionComplete;

        public bool SectionComplete
        {
            get => _SectionComplete;
            set => this.RaiseAndSetIfChanged(ref _SectionComplete, value);
        }

        public virtual void Dispose()
        {
            disposables?.Dispose();
        }
    }
}
