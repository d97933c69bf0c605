/*
 * Shows the profile-selection page; DataContext holds its view model, and ViewActivation activates
 * that model on Loaded and disposes the activation on Unloaded or Dispose.
 */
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
    public partial class SelectProfileView : UserControl, IViewFor<SelectProfileViewModel>, IDisposable
    {
        private readonly ViewActivation activation = new ViewActivation();

        public SelectProfileView()
        {
            InitializeComponent();
            // Passing a getter rather than the current value lets the model be assigned after the
            // constructor and still be activated.
            activation.Attach(this, () => ViewModel);
        }

        public SelectProfileViewModel ViewModel
        {
            get => (SelectProfileViewModel)DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (SelectProfileViewModel)value;
        }

        public void Dispose()
        {
            activation.Dispose();
        }
    }
}
