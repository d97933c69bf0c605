/*
 * A TextBox with a 4-pixel red border while IsValidEntry is false and no border while it is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fennedor.Reactiv.Controls.UserControls
{
    /// <summary>
    /// Interaction logic for TextBoxIsValid.xaml
    /// </summary>
    public partial class TextBoxIsValid : TextBox
    {
        public TextBoxIsValid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The default is true and the callback runs only on a change, so the border stays as
        /// styled until the value first becomes false.
        /// </summary>
        public static readonly DependencyProperty IsValidEntryProperty =
            DependencyProperty.RegisterAttached(nameof(IsValidEntry), typeof(bool), typeof(TextBoxIsValid),
                   new FrameworkPropertyMetadata(true, OnValidityChanged));


        /// <summary>
        /// Reads the value through the IsValidEntry wrapper rather than e.NewValue; both hold the
        /// new value when the callback runs.
        /// </summary>
        private static void OnValidityChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as TextBoxIsValid;

            if (element.IsValidEntry)
            {
                element.BorderBrush = Brushes.Transparent;
                element.BorderThickness = new Thickness(0);
            }
            else
            {
                element.BorderBrush = Brushes.Red;
                element.BorderThickness = new Thickness(4, 4, 4, 4);
            }
        }

        public bool IsValidEntry
        {
            get => (bool)GetValue(IsValidEntryProperty);
            set => SetValue(IsValidEntryProperty, value);
        }
    }
}
