/*
 * Only loads its XAML; the code-behind adds no handlers or state of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Splat;
using Fennedor.Interfaces;

namespace Fennedor.Reactiv.Views.Dialogs.ActivationDialog
{
    public partial class LanguageSelector : UserControl
    {
        public LanguageSelector()
        {
            InitializeComponent();
        }
    }
}
