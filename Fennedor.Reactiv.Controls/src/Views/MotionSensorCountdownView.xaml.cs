/*
 * Runs a countdown for a MotionSensorCountdownViewModel. On activation it loads a beep sound and
 * starts a one-second DispatcherTimer. Each tick lowers the count, beeps and shows the number.
 * Once the count has reached zero, the view model is told the countdown is complete and its
 * session is closed. Deactivation stops and unhooks the timer. The count is kept in a field that
 * activation does not reset.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Services;
using Splat;
using System.Media;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for MotionSensorCountdownView.xaml
    /// </summary>
    public partial class MotionSensorCountdownView : UserControl, IViewFor<MotionSensorCountdownViewModel>, IDisposable
    {
        public MotionSensorCountdownViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as MotionSensorCountdownViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as MotionSensorCountdownViewModel;
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MotionSensorCountdownViewModel), typeof(MotionSensorCountdownView));

        private readonly IStandardMessageBoxService messageBox = Locator.Current.GetService<IStandardMessageBoxService>();
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private DispatcherTimer Timer;
        /// <summary>
        /// Seconds left, starting at 10.
        /// </summary>
        private int time = 10;
        System.Media.SoundPlayer player;

        public MotionSensorCountdownView()
        {
            InitializeComponent();

            this.WhenActivated(waDisposable =>
                {
                    var audio = Application.GetResourceStream(new Uri(@"pack://application:,,,/Fennedor.Reactiv.Resources;component/Sounds/Beep.wav"));
                    if (audio != null)
                    using (var stream = audio.Stream)
                    {
                        player = new SoundPlayer(stream);
                        // Load reads the whole sound while the stream is still open, before the
                        // using block closes it.
                        player.Load();
                    }

                    Timer = new DispatcherTimer();

                    Timer = new DispatcherTimer();
                    // With time at 10, ticks one to ten show 9 down to 0. The eleventh tick, about
                    // eleven seconds after start, completes the countdown.
                    Timer.Interval = new TimeSpan(0, 0, 1);
                    Timer.Tick += Timer_Tick;
                    Timer.Start();

                    // Unhooking Timer_Tick means a stopped timer no longer calls this view.
                    // Setting Timer to null is why the tick handler uses Timer?.Stop.
                    Disposable.Create(() =>
                    {
                        Timer.Stop();
                        Timer.Tick -= Timer_Tick;
                        Timer = null;
                    })
                    .DisposeWith(waDisposable);
                });
        }

        /// <summary>
        /// Each tick either counts down with a beep or, once time is 0, finishes the countdown.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (time > 0)
            {
                time --;
                player.Play();
                CTimer.Text = $@"{time}";
            }
            else
            {
                // Completion is signalled before the session closes. Stopping the timer keeps this
                // branch from running again on later ticks.
                ViewModel?.SetCountdownComplete();
                Timer?.Stop();

                ViewModel.Session.Close();
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only sets the flag; the timer is released by the deactivation cleanup instead.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
