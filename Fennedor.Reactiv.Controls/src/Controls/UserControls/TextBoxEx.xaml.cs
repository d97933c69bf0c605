/*
 * Code-behind for a user control that carries a boolean IsPassword dependency property, which
 * defaults to false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Fennedor.Reactiv.Controls.UserControls
{
    /// <summary>
    /// Interaction logic for TextBoxEx.xaml
    /// </summary>
    public partial class TextBoxEx : UserControl
    {
        /// <summary>
        /// Registered with RegisterAttached, so it can also be set on other elements, yet it is
        /// read through the instance property below, and AffectsRender requests a redraw on each
        /// change.
        /// </summary>
        public static readonly DependencyProperty IsPasswordProperty = DependencyProperty.RegisterAttached("IsPassword", typeof(bool), typeof(TextBoxEx), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));


        public TextBoxEx()
        {
            InitializeComponent();
        }

        public bool IsPassword
        {
            get { return (bool)GetValue(IsPasswordProperty); }
            set { SetValue(IsPasswordProperty, value); }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {

        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {


        }


    }
}
