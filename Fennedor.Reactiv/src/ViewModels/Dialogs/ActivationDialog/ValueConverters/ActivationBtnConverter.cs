/*
 * Turns an ActivationNavBtn into the content shown on a navigation button: a TextBlock with its
 * text when BtnText is non-blank, otherwise a ReactivIcon whose Kind is the button's Icon.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog.ValueConverters
{
    public class ActivationBtnConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value passes through unchanged.
            if (value == null)
                return value;
            // A new control is created on every conversion.
            var data = value as ActivationNavBtn;           

            if (string.IsNullOrWhiteSpace(data.BtnText))
            {
                //return the icon text
                return new Fennedor.Controls.ReactivIcon()
                {
                    Kind = data.Icon                   
                };
            }
            // return the btn text
            return new System.Windows.Controls.TextBlock
            {
                Text = data.BtnText
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
