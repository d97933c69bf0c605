/*
 * Formats a PIN string for display by inserting a separator between digit groups counted from the
 * right, and reverses this by deleting every separator.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace Fennedor.Reactiv.Controls.ValueConverters
{
    [ValueConversion(typeof(string), typeof(string))]
    public class HuddleIdValueConverter : DependencyObject, IValueConverter
    {
        /// <summary>
        /// Default separator '-'; it is a dependency property, so it can be set per converter
        /// instance.
        /// </summary>
        public static readonly DependencyProperty SeparatorCharProperty =
            DependencyProperty.Register("SeparatorChar", typeof(char), typeof(HuddleIdValueConverter),
                new PropertyMetadata('-'));

        public char SeparatorChar
        {
            get => (char)GetValue(SeparatorCharProperty);
            set => SetValue(SeparatorCharProperty, value);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null passes this check and later becomes an empty string; any non-string value
            // throws.
            if (value != null && value.GetType() != typeof(string))
            {
                throw new ArgumentException("value");
            }

            if (targetType != typeof(string))
            {
                throw new ArgumentException("targetType");
            }

            if (value is not string culturePIN)
            {
                return string.Empty;
            }

            var separatorStr = SeparatorChar.ToString();

            var displayPIN = culturePIN;

            // The length checks use the original PIN, while each insert position is measured on
            // the string as it has grown. Groups from the right are 4, 3, 3, then the rest:
            // "1234567890" gives "123-456-7890".
            if (culturePIN.Length > 4)
            {
                displayPIN = displayPIN.Insert(displayPIN.Length - 4, separatorStr);
            }

            if (culturePIN.Length > 7)
            {
                displayPIN = displayPIN.Insert(displayPIN.Length - 8, separatorStr);
            }

            if (culturePIN.Length > 10)
            {
                // Example: "123456789012" becomes "12345678-9012", then "12345-678-9012", then
                // "12-345-678-9012".
                displayPIN = displayPIN.Insert(displayPIN.Length - 12, separatorStr);
            }

            return displayPIN;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value.GetType() != typeof(string))
            {
                throw new ArgumentException("value");
            }

            if (targetType != typeof(string))
            {
                throw new ArgumentException("targetType");
            }

            // Null maps back to null; otherwise every separator is removed.
            return value is not string displayPIN ? null : StripInvalidChars(displayPIN);
        }

        private string StripInvalidChars(string str)
        {
            var returnBuilder = new StringBuilder(str.Length);

            foreach (var c in str)
            {
                // Every occurrence of SeparatorChar is dropped, including any that was part of the
                // PIN itself.
                if (c != SeparatorChar)
                {
                    returnBuilder.Append(c);
                }
            }

            return returnBuilder.ToString();
        }
    }
}
