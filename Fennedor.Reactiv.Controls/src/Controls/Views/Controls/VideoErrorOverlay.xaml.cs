/*
 * A WPF overlay control that shows a video error and exposes bindable settings: a message, a
 * background opacity, a mute service, a camera moniker and a retry command. While the control is
 * loaded, it watches whether any of the two mute commands or the retry command is running. It
 * disables its three buttons during that time so another action cannot start. The subscription is
 * created on Loaded and torn down on Unloaded, so each load/unload pair owns one subscription.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

using ReactiveUI;

using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Controls.Views.Controls
{
    public partial class VideoErrorOverlay : UserControl
    {
        /// <summary>
        /// Holds the subscription made in Loaded until Unloaded clears it.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public static readonly DependencyProperty UseMouseEventProperty = DependencyProperty.Register("UseMouseEvent", typeof(bool), typeof(VideoErrorOverlay),
            new PropertyMetadata((object)true, new PropertyChangedCallback(UseMouseEventPropChanged)));

        public static readonly DependencyProperty BgOpacityProperty = DependencyProperty.Register("BgOpacity", typeof(double), typeof(VideoErrorOverlay),
            new PropertyMetadata((object)1.0));

        public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register("ErrorMessage", typeof(string), typeof(VideoErrorOverlay),
            new PropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty MuteServiceProperty = DependencyProperty.Register(nameof(MuteService), typeof(ZoomTeamsMuteService), typeof(VideoErrorOverlay),
            new PropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty CamMonikerProperty =
            DependencyProperty.Register(nameof(CamMoniker), typeof(string), typeof(VideoErrorOverlay), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.None, OnCamMonikerChanged));

        public static readonly DependencyProperty RetryCommandProperty = DependencyProperty.Register("RetryCommand", typeof(ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit>), typeof(VideoErrorOverlay),
            new PropertyMetadata((PropertyChangedCallback)null));

        public VideoErrorOverlay()
        {
            InitializeComponent();
            // Wiring both events here lets the subscription be rebuilt each time the control
            // re-enters the visual tree after being unloaded.
            Loaded += VideoErrorOverlay_Loaded;
            Unloaded += VideoErrorOverlay_Unloaded;
        }

        private void VideoErrorOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            // Merges the three IsExecuting streams into one flag that is true while any command
            // runs; for example, zoom=false, teams=true, retry=false gives true, so the buttons
            // are disabled.
            this.WhenAnyObservable(x => x.MuteService.ToggleZoomMuteCommand.IsExecuting, x => x.MuteService.ToggleTeamsMuteCommand.IsExecuting,
                x => x.RetryCommand.IsExecuting, (zoom, teams, retry) => zoom || teams || retry)
                .ObserveOnDispatcher()
                .StartWith(false)
                .DistinctUntilChanged()
                .Subscribe(isRunning =>
                {
                    // Enabled is the inverse of running, so a command finishing with the other two
                    // idle re-enables all three buttons.
                    EnableButtons(!isRunning);
                })
                .DisposeWith(disposables);
        }

        private void VideoErrorOverlay_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clear disposes the current subscriptions but, unlike Dispose, leaves the
            // CompositeDisposable usable, so a later Loaded can add a fresh subscription.
            disposables.Clear();
        }

        /// <summary>
        /// Sets all three buttons together, so they are always enabled or disabled as a group.
        /// </summary>
        private void EnableButtons(bool enable)
        {
            ZoomBtn.IsEnabled = enable;
            TeamsBtn.IsEnabled = enable;
            RefreshBtn.IsEnabled = enable;
        }

        public bool UseMouseEvent
        {
            get { return (bool)GetValue(UseMouseEventProperty); }
            set { SetValue(UseMouseEventProperty, value); }
        }

        private static void UseMouseEventPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public double BgOpacity
        {
            get { return (double)GetValue(BgOpacityProperty); }
            set { SetValue(BgOpacityProperty, value); }
        }

        public string ErrorMessage
        {
            get => (string)this.GetValue(ErrorMessageProperty);
            set => this.SetValue(ErrorMessageProperty, value);
        }

        public ZoomTeamsMuteService MuteService
        {
            get { return (ZoomTeamsMuteService)GetValue(MuteServiceProperty); }
            set { SetValue(MuteServiceProperty, value); }
        }

        private static void OnCamMonikerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public string CamMoniker
        {
            get { return (string)GetValue(CamMonikerProperty); }
            set { SetValue(CamMonikerProperty, value); }
        }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RetryCommand
        {
            get { return (ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit>)GetValue(RetryCommandProperty); }
            set { SetValue(RetryCommandProperty, value); }
        }
    }
}
