using System;
using System.Windows;
using System.Windows.Controls;
using FWInstaller.ViewModels;
using ReactiveUI;

namespace FWInstaller.Views
{
    /// <summary>
    /// Wizard page view: binds to its view model and activates it while the view is loaded.
    /// </summary>
    public partial class ResultsView : UserControl, IViewFor<ResultsViewModel>, IDisposable
    {
        private readonly ViewActivation activation = new ViewActivation();

        public ResultsView()
        {
            InitializeComponent();
            activation.Attach(this, () => ViewModel);
        }

        public ResultsViewModel ViewModel
        {
            get => (ResultsViewModel)DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ResultsViewModel)value;
        }

        public void Dispose()
        {
            activation.Dispose();
        }
    }
}
