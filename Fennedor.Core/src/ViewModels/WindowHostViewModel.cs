using System;
using ReactiveUI;
using Fennedor.Services;

namespace Fennedor.ViewModels
{
    /// <summary>
    /// Data context of a WindowHostView: the hosted view model, its view contract and the window
    /// settings. Disposing drops the reference to the hosted view model.
    /// </summary>
    public class WindowHostViewModel : ReactiveObject, IDisposable
    {
        private object viewModel;

        public WindowHostViewModel(WindowHostSettings settings, object viewModel, string contractName)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            ContractName = contractName;
        }

        public WindowHostSettings Settings { get; }

        public object ViewModel
        {
            get => viewModel;
            private set => this.RaiseAndSetIfChanged(ref viewModel, value);
        }

        public string ContractName { get; }

        public void Dispose()
        {
            ViewModel = null;
        }
    }
}
