/*
 * Start page of the activation wizard. Its button raises ActivationWizardStartCompleted with empty
 * arguments, and whichever subscriber listens decides what happens next.
 */
using System;
using System.Windows;
using System.Windows.Controls;
namespace Fennedor.Reactiv.Views.Dialogs.ActivationDialog
{
    public partial class ActivationWizardStart : UserControl
    {
        public event EventHandler ActivationWizardStartCompleted;

        public ActivationWizardStart()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ActivationWizardStartCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
