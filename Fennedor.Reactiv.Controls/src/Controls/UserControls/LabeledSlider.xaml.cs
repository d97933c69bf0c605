/*
 * Exposes a label text and a slider's value, minimum and maximum as dependency properties that a
 * parent can set or bind; the code-behind holds no other logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.UserControls
{
    /// <summary>
    /// Interaction logic for LabeledSlider.xaml
    /// </summary>
    public partial class LabeledSlider : UserControl
    {
        public LabeledSlider()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered without metadata, so the label defaults to null.
        /// </summary>
        public static readonly DependencyProperty LabelTextProperty = DependencyProperty.Register("LabelText", typeof(string), typeof(LabeledSlider));
        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }

        /// <summary>
        /// With no metadata, the value defaults to 0.0.
        /// </summary>
        public static readonly DependencyProperty SliderValueProperty = DependencyProperty.Register("SliderValue", typeof(double), typeof(LabeledSlider));
        public double SliderValue
        {
            get => (double)GetValue(SliderValueProperty);
            set => SetValue(SliderValueProperty, value);
        }

        /// <summary>
        /// Both range bounds default to 0.0 because no metadata is given, so minimum and maximum
        /// start equal until set.
        /// </summary>
        public static readonly DependencyProperty SliderMaximumProperty = DependencyProperty.Register("SliderMaximum", typeof(double), typeof(LabeledSlider));
        public double SliderMaximum
        {
            get => (double)GetValue(SliderMaximumProperty);
            set => SetValue(SliderMaximumProperty, value);
        }

        public static readonly DependencyProperty SliderMinimumProperty = DependencyProperty.Register("SliderMinimum", typeof(double), typeof(LabeledSlider));
        public double SliderMinimum
        {
            get => (double)GetValue(SliderMinimumProperty);
            set => SetValue(SliderMinimumProperty, value);
        }

    }
}
