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
    public partial class SaveProfileView : UserControl, IViewFor<SaveProfileViewModel>, IDisposable
    {
        private readonly ViewActivation activation = new ViewActivation();

        public SaveProfileView()
        {
            InitializeComponent();
            activation.Attach(this, () => ViewModel);
        }

        public SaveProfileViewModel ViewModel
        {
            get => (SaveProfileViewModel)DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (SaveProfileViewModel)value;
        }

        public void Dispose()
        {
            activation.Dispose();
        }
    }
}
