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
    public partial class ProgressView : UserControl, IViewFor<ProgressViewModel>, IDisposable
    {
        private readonly ViewActivation activation = new ViewActivation();

        public ProgressView()
        {
            InitializeComponent();
            activation.Attach(this, () => ViewModel);
        }

        public ProgressViewModel ViewModel
        {
            get => (ProgressViewModel)DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ProgressViewModel)value;
        }

        public void Dispose()
        {
            activation.Dispose();
        }
    }
}
