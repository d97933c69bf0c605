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
    public partial class SensorBarView : UserControl, IViewFor<SensorBarViewModel>, IDisposable
    {
        private readonly ViewActivation activation = new ViewActivation();

        public SensorBarView()
        {
            InitializeComponent();
            activation.Attach(this, () => ViewModel);
        }

        public SensorBarViewModel ViewModel
        {
            get => (SensorBarViewModel)DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (SensorBarViewModel)value;
        }

        public void Dispose()
        {
            activation.Dispose();
        }
    }
}
