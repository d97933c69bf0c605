/*
 * Final wizard page. When it loads, it picks its logo image from the product SKU and loads it by
 * pack URI from the Fennedor.Reactiv.Resources assembly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Fennedor;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Resources;

namespace Fennedor.Reactiv.Views.Dialogs.ActivationDialog
{
    public partial class Complete : UserControl
    {
        public Complete()
        {
            InitializeComponent();
            Loaded += Complete_Loaded;
        }

        private void Complete_Loaded(object sender, RoutedEventArgs e)
        {
            // The SKU is read on every Loaded, so the logo is chosen again whenever the control is
            // reloaded.
            switch (AppInfo.Instance.ProductSku)
            {
                case ProductSku.Wall:
                    LogoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Reactiv_SUITE_WALL_White.png"));
                    break;
                case ProductSku.IWB:
                    LogoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Reactiv_SUITE_IWB_White.png"));
                    break;
                // Any SKU other than Wall or IWB, including ones added later, gets the PRO logo.
                default:
                    LogoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Reactiv_SUITE_PRO_White.png"));
                    break;
            }
        }
    }
}
