// Stand-in for MaterialDesignThemes' PackIcon: a control with a Kind. The real one draws the icon's vector
// path; this stand-in has no icon data and shows the kind's name, scaled into the control's size.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(PackIconKind.None));

        static PackIcon()
        {
            var box = new FrameworkElementFactory(typeof(Viewbox));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Kind)) { RelativeSource = RelativeSource.TemplatedParent });
            text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(Foreground)) { RelativeSource = RelativeSource.TemplatedParent });
            box.AppendChild(text);
            TemplateProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(new ControlTemplate(typeof(PackIcon)) { VisualTree = box }));
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }
}
