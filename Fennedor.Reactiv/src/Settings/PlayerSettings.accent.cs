using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The accent colour (AccentColorHexValue, set by the accent colour settings page) as a brush,
    /// for controls that paint with it (branding image adorner thumbs). Without a valid saved
    /// value the theme's primary brush is used.
    /// </summary>
    public partial class PlayerSettings
    {
        [JsonIgnore]
        public Brush AccentColorBrush
        {
            get
            {
                if (!string.IsNullOrEmpty(AccentColorHexValue))
                {
                    try
                    {
                        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(AccentColorHexValue));
                        brush.Freeze();
                        return brush;
                    }
                    catch (System.Exception)
                    {
                    }
                }
                return Application.Current?.TryFindResource("PrimaryHueMidBrush") as Brush;
            }
        }
    }
}
