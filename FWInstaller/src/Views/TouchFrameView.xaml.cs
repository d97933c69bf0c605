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
    public partial class TouchFrameView : UserControl, IViewFor<TouchFrameViewModel>, IDisposable
    {
        private readonly ViewActivation activation = new ViewActivation();

        public TouchFrameView()
        {
            InitializeComponent();
            activation.Attach(this, () => ViewModel);
        }

        public TouchFrameViewModel ViewModel
        {
            get => (TouchFrameViewModel)DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TouchFrameViewModel)value;
        }

        public void Dispose()
        {
            activation.Dispose();
        }
    }
}
