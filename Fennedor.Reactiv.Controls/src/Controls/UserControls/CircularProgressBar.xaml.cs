/*
 * Shows an integer progress value as percentage text, leaving the text blank for anything outside
 * 0 to 100.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.UserControls
{
    /// <summary>
    /// Interaction logic for CircularProgressBar.xaml
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        public CircularProgressBar()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register("Progress", typeof(int), typeof(CircularProgressBar),
                new PropertyMetadata(-1, (d, e) => ((CircularProgressBar)d).UpdateProgress((int)e.NewValue)));

        public int Progress
        {
            get => (int)GetValue(ProgressProperty);
            set
            {
                SetValue(ProgressProperty, value);
                // The explicit call also updates the text when a CLR set repeats the current
                // value, since that raises no change callback.
                UpdateProgress(value);
            }
        }

        void UpdateProgress(int progress)
        {
            this.ProgressText.Text = (progress < 0 || progress > 100) ? String.Empty : $"{progress} %";
        }
    }
}
