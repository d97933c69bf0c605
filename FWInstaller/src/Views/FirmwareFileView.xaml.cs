/*
 * Shows the firmware-file page: the view model lives in DataContext, so bindings and the typed
 * property share one value, and ViewActivation runs its WhenActivated blocks between Loaded and
 * Unloaded.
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
    public partial class FirmwareFileView : UserControl, IViewFor<FirmwareFileViewModel>, IDisposable
    {
        private readonly ViewActivation activation = new ViewActivation();

        public FirmwareFileView()
        {
            InitializeComponent();
            // The lambda reads ViewModel at each Loaded, so a model set after construction is the
            // one activated.
            activation.Attach(this, () => ViewModel);
        }

        public FirmwareFileViewModel ViewModel
        {
            get => (FirmwareFileViewModel)DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (FirmwareFileViewModel)value;
        }

        public void Dispose()
        {
            activation.Dispose();
        }
    }
}
