/*
 * Converts a scatter item's matrix transform into a margin that offsets a focus border, scaled by
 * the transform's horizontal scale factor.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace Fennedor.Reactiv.Controls.ValueConverters
{
    public class OffsetFocusBorderOverScatterItemConverter : DependencyObject, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MatrixTransform ScatterElementTransferGroup = (MatrixTransform)value;

            // M11 is taken as the scale. Example: at 1.5 the margin is 45 left and right, -22.5 at
            // the top and 0 at the bottom.
            double currentScaleLevel = ScatterElementTransferGroup.Matrix.M11;
            double currentRotationLevel = ScatterElementTransferGroup.Matrix.M22;

            double marginTop = -15 * currentScaleLevel;
            double marginSide = 30 * currentScaleLevel;

            return new Thickness(marginSide, marginTop, marginSide, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
