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
    public partial class StartView : UserControl, IViewFor<StartViewModel>, IDisposable
    {
        private readonly ViewActivation activation = new ViewActivation();

        public StartView()
        {
            InitializeComponent();
            activation.Attach(this, () => ViewModel);
        }

        public StartViewModel ViewModel
        {
            get => (StartViewModel)DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (StartViewModel)value;
        }

        public void Dispose()
        {
            activation.Dispose();
        }
    }
}
