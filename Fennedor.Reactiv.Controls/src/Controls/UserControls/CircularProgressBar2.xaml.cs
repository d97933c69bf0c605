/*
 * A busy indicator user control that lays out nine ellipses on a ring when the canvas loads and
 * uses a DispatcherTimer to rotate the whole ring in 36-degree steps while the control is visible.
 * Visibility changes start and stop the timer, and unloading the canvas stops it as well. Start
 * attaches the tick handler and Stop detaches it, so each Start is meant to be paired with a Stop.
 * A separate Progress property drives a percentage label and clears it for values outside 0 to
 * 100.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Fennedor.Reactiv.Controls.UserControls
{
    /// <summary>
    /// Interaction logic for CircularProgressBar2.xaml
    /// </summary>
    public partial class CircularProgressBar2
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register
            (
                nameof(Minimum),
                typeof(int),
                typeof(CircularProgressBar2),
                new UIPropertyMetadata(1)
            );

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register
            (
                nameof(Maximum),
                typeof(int),
                typeof(CircularProgressBar2),
                new UIPropertyMetadata(1)
            );

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register
            (
                nameof(Value),
                typeof(int),
                typeof(CircularProgressBar2),
                new UIPropertyMetadata(100)
            );

        /// <summary>
        /// Defaults to -1, which lies outside 0 to 100, so the label starts empty, and
        /// OnProgressChanged runs on every change.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register
            (
                nameof(Progress),
                typeof(int),
                typeof(CircularProgressBar2),
                new PropertyMetadata(-1, OnProgressChanged)
            );

        private readonly DispatcherTimer _animationTimer;

        public CircularProgressBar2()
        {
            InitializeComponent();

            IsVisibleChanged += OnVisibleChanged;

            // ContextIdle priority lets ticks wait behind pending input and rendering work, and 75
            // ms per tick at 36 degrees per tick gives one full turn every 750 ms.
            _animationTimer = new DispatcherTimer(
                DispatcherPriority.ContextIdle,
                Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(75)
            };
        }

        public int Minimum
        {
            get => (int)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public int Maximum
        {
            get => (int)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public int Value
        {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public int Progress
        {
            get => (int)GetValue(ProgressProperty);
            // The change callback refreshes the text, also for values set by binding, style or
            // SetValue.
            set
            {
                SetValue(ProgressProperty, value);
            }
        }

        /// <summary>
        /// Places an ellipse on a circle of radius 50 centred at (50,50), and Canvas.Left/Top set
        /// the ellipse's corner rather than its centre. For index 0 with offset pi, sin is 0 and
        /// cos is -1, which gives Left 50 and Top 0, the top of the ring.
        /// </summary>
        private static void SetPosition(DependencyObject ellipse, double offset, double posOffSet, double step)
        {
            ellipse.SetValue(Canvas.LeftProperty, 50 + Math.Sin(offset + posOffSet * step) * 50);
            ellipse.SetValue(Canvas.TopProperty, 50 + Math.Cos(offset + posOffSet * step) * 50);
        }

        private void Start()
        {
            _animationTimer.Tick += OnAnimationTick;
            _animationTimer.Start();
        }

        private void Stop()
        {
            _animationTimer.Stop();
            _animationTimer.Tick -= OnAnimationTick;
        }

        #region Event handlers

        private void OnAnimationTick(object sender, EventArgs e)
        {
            // The modulo wraps the angle back below 360 so it never grows without bound.
            _spinnerRotate.Angle = (_spinnerRotate.Angle + 36) % 360;
        }

        private void OnCanvasLoaded(object sender, RoutedEventArgs e)
        {
            const double offset = Math.PI;
            // This makes ten slots of 36 degrees, matching the 36-degree tick, but only nine are
            // filled, so one slot stays empty as the ring turns.
            const double step = Math.PI * 2 / 10.0;

            SetPosition(_circle0, offset, 0, step);
            SetPosition(_circle1, offset, 1, step);
            SetPosition(_circle2, offset, 2, step);
            SetPosition(_circle3, offset, 3, step);
            SetPosition(_circle4, offset, 4, step);
            SetPosition(_circle5, offset, 5, step);
            SetPosition(_circle6, offset, 6, step);
            SetPosition(_circle7, offset, 7, step);
            SetPosition(_circle8, offset, 8, step);
        }

        private void OnCanvasUnloaded(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is the new IsVisible value, so showing the control starts the spinner and
            // hiding it stops the spinner.
            if ((bool)e.NewValue)
            {
                Start();
            }
            else
            {
                Stop();
            }
        }

        #endregion

        private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CircularProgressBar2)d).UpdateProgress((int)e.NewValue);
        }

        /// <summary>
        /// For example, 42 becomes 42 %, while -1 or 101 clear the text.
        /// </summary>
        private void UpdateProgress(int progress)
        {
            // In the change callback
            ProgressText.Text = progress < 0 || progress > 100 ? string.Empty : $"{progress} %";
        }
    }
}
