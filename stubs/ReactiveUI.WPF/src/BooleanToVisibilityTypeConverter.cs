// Stand-in for ReactiveUI.WPF: the binding converter between bool and Visibility (true is Visible, false is
// Collapsed, or Hidden with the UseHidden hint; the Inverse hint swaps them), used by the app's OneWayBind calls.
using System;
using System.Windows;

namespace ReactiveUI
{
    [Flags]
    public enum BooleanToVisibilityHint
    {
        None = 0,
        Inverse = 1 << 1,
        UseHidden = 1 << 2,
    }

    public class BooleanToVisibilityTypeConverter : IBindingTypeConverter
    {
        public int GetAffinityForObjects(Type fromType, Type toType)
        {
            if (fromType == typeof(bool) && toType == typeof(Visibility))
            {
                return 10;
            }

            if (fromType == typeof(Visibility) && toType == typeof(bool))
            {
                return 10;
            }

            return 0;
        }

        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            var hint = conversionHint is BooleanToVisibilityHint h ? h : BooleanToVisibilityHint.None;

            if (toType == typeof(Visibility) && from is bool flag)
            {
                if ((hint & BooleanToVisibilityHint.Inverse) != 0)
                {
                    flag = !flag;
                }

                var hidden = (hint & BooleanToVisibilityHint.UseHidden) != 0 ? Visibility.Hidden : Visibility.Collapsed;
                result = flag ? Visibility.Visible : hidden;
                return true;
            }

            if (toType == typeof(bool) && from is Visibility visibility)
            {
                var visible = visibility == Visibility.Visible;
                result = (hint & BooleanToVisibilityHint.Inverse) != 0 ? !visible : visible;
                return true;
            }

            result = null;
            return false;
        }
    }
}
