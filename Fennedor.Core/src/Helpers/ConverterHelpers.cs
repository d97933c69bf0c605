/*
 * Static conversion helpers: two Try methods turn a string into a WPF brush or an enum value and
 * report failure by returning false with a null out value instead of throwing, two methods fold an
 * object array into one boolean, and one tests for null or DBNull.
 */
using System;
using System.Windows.Media;

namespace Fennedor.Helpers
{
    public static class ConverterHelpers
    {
        public static bool TryParseBrush(string str, out Brush val)
        {
            try
            {
                val = new SolidColorBrush((Color)ColorConverter.ConvertFromString(str));
                return true;
            }
            catch (Exception)
            {
                val = null;
                return false;
            }
        }

        public static bool TryParseEnum(Type type, string str, out object val)
        {
            try
            {
                val = Enum.Parse(type, str);
                return true;
            }
            catch (Exception)
            {
                val = null;
                return false;
            }
        }

        /// <summary>
        /// Stops at the first false; an empty array gives true, and a null element converts to
        /// false.
        /// </summary>
        public static bool AndOperation(object[] values)
        {
            foreach (var v in values)
            {
                if (!Convert.ToBoolean(v))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stops at the first true; an empty array gives false.
        /// </summary>
        public static bool OrOperation(object[] values)
        {
            foreach (var v in values)
            {
                if (Convert.ToBoolean(v))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsNullValue(object value)
        {
            return value == null || value == DBNull.Value;
        }
    }
}
