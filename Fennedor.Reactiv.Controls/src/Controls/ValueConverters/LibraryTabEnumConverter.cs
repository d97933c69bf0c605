/*
 * Maps four LibraryTabEnum members to tab indexes 0 through 3 and back, so a tab control's
 * selected index can be bound to the enum.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Fennedor.Reactiv.Enums;

namespace Fennedor.Reactiv.Controls.ValueConverters
{
    public class LibraryTabEnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null is rejected outright, because unboxing it as the enum would fail.
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            switch ((LibraryTabEnum)value)
            {
                case LibraryTabEnum.Whiteboard:
                    return 0;

                case LibraryTabEnum.MiraChat:
                    return 1;   

                case LibraryTabEnum.RemoteControl:
                    return 2;   

                case LibraryTabEnum.VizPileLogin:
                    return 3;   

                // Any other member maps to index 0, the first tab.
                default: return 0;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast requires a boxed int; any other type throws InvalidCastException.
            switch ((int)value)
            {
                case 0:
                    return LibraryTabEnum.Whiteboard;

                case 1:
                    return LibraryTabEnum.MiraChat;

                case 2:
                    return LibraryTabEnum.RemoteControl;

                case 3:
                    return LibraryTabEnum.VizPileLogin;

                // An index outside 0 through 3 returns the boxed integer 0.
                default: return 0;
            }
        }
    }
}
