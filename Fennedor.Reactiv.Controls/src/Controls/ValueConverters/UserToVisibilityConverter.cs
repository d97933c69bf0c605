/*
 * Shows an element only when the bound user's type matches the name given as the converter
 * parameter; every other case collapses it.
 */
using System;
using System.Windows;
using System.Windows.Data;
using VReactiv = Fennedor.Reactiv.Models.UserManagement;

namespace Fennedor.Reactiv.Controls.ValueConverters
{
    public class UserToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A missing or non-string parameter goes straight to Collapsed. Example: a NetworkUser
            // with "GuestUser" collapses, while the same user with "NetworkUser" is visible.
            if (parameter is string strparam)
            {
                if (value is VReactiv.GuestUser guest)
                {
                    if (strparam == "GuestUser")
                    {
                        return Visibility.Visible;
                    }
                } else if (value is VReactiv.NetworkUser networkUser) {
                    if (strparam == "NetworkUser")
                    {
                        return Visibility.Visible;
                    }
                } else if (value is VReactiv.CloudUser cloudUser) { 
                    if (strparam == "CloudUser")
                    {
                        return Visibility.Visible;
                    }
                }

                return Visibility.Collapsed;
            }
            return Visibility.Collapsed;
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
