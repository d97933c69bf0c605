/*
 * The constructor only loads the RedeemOffer XAML. No events or fields are added here, so its
 * behaviour comes from the markup and its bindings.
 */
using System.Windows;
using System.Windows.Controls;
using Fennedor.Extensions;
using Fennedor.Helpers;
using Fennedor.Interfaces;
using Fennedor.Reactiv.ViewModels.Dialogs;
using WPFLocalizeExtension.Engine;

namespace Fennedor.Reactiv.Views.Dialogs.ActivationDialog
{
    public partial class RedeemOffer : UserControl
    {
        public RedeemOffer()
        {
            InitializeComponent();
           
        }


    }
}
