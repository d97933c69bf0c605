/*
 * Shows and hides a help overlay driven by the HelpOverlayViewModel in DataContext. Each
 * DataContext change drops the old subscriptions and watches ShowHelpOverlay. When it turns true,
 * the view positions MainGrid and fades it in, then starts a three-second recording countdown, a
 * timed fade-out or nothing, depending on VisibilityEnum. The timers share one
 * CancellationTokenSource through RestartCountdown, so a new timer or a hide cancels the pending
 * one. Every hide path only sets ShowHelpOverlay false and lets the same subscription react.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views;

using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ReactiveUI;
using Splat;




public partial class HelpOverlayView
{
    private HelpOverlayViewModel _viewModel;
    private static readonly PlayerSettings _playerSettings = Locator.Current.GetService<PlayerSettings>();
    private readonly CompositeDisposable _disposables = new CompositeDisposable();
    private CancellationTokenSource _countdownCts;
    private IDisposable? _showSub;
    /// <summary>
    /// Starts as Disposable.Empty so the unconditional Dispose in OnDataContextChanged works before
    /// any view model arrives.
    /// </summary>
    private IDisposable? _restartTimerDisposable = Disposable.Empty;
    private IDisposable? _interactionDisp;

    public HelpOverlayView()
	{
		InitializeComponent();

        this.Events().DataContextChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => OnDataContextChanged())
            .DisposeWith(_disposables);
		
	}
    


    
    private void OnDataContextChanged()
    {
        
        // Subscriptions to the previous view model are dropped first so its property changes stop
        // driving this view.
        _showSub?.Dispose();
         _interactionDisp?.Dispose();
        _restartTimerDisposable.Dispose();

        
        _viewModel = DataContext as HelpOverlayViewModel;
        if (_viewModel is null)
        {
            return;
        }
        // WhenAnyValue emits the current value on subscribe, so a view model that already has
        // ShowHelpOverlay true shows the overlay at once.
        _showSub = _viewModel
            .WhenAnyValue(vm => vm.ShowHelpOverlay)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnShowHelpOverlay);
        _restartTimerDisposable = _viewModel
            .RestartTimerObservable
            .Subscribe(a =>
            {
                if (_viewModel.VisibilityEnum == HelpOverlayVisEnum.Pin)
                {
                    if (_viewModel.ShowHelpOverlay)
                    {
                    }
                }
            });
        
        
    }

    
    
    
    private void OnShowHelpOverlay(bool isVisible)
    {
        // Clearing first keeps repeated true values from adding the touch handler twice.
        CloseOnInteractionSubscription(unsubscribe: true);
       
        if (isVisible)
        {
            
            // Releases the helper's opacity animator on MainGrid before forcing Opacity to 0, so
            // every show fades in from transparent.
            UIAnimationHelper.ReleaseOpacityAnimator(MainGrid);
            MainGrid.Opacity = 0;
            MainGrid.HorizontalAlignment = _viewModel.HorizAlign;
            MainGrid.VerticalAlignment   = _viewModel.VertAlign;
            
            PositionOverlay();

            // screen‐recording logic
            if (_viewModel.VisibilityEnum == HelpOverlayVisEnum.ScreenRecording)
            {
                StartScreenRecordingCountdown();
            }

            // fade in
            UIAnimationHelper.OpacityToAnimator(
                MainGrid, 
                opacity: 1.0, 
                durationMs: _viewModel.FadeTime,
                onComplete: ()=>
                {
                   
                    // start timeout, if needed
                    if (_viewModel.VisibilityEnum != HelpOverlayVisEnum.Pin &&
                      _viewModel.VisibilityEnum != HelpOverlayVisEnum.ScreenRecording)
                    {
                        
                        // The timeout starts only when the fade-in finishes, so Duration counts
                        // from full visibility.
                        StartGenericTimeout();
                    }
                    
                }
            );
            
            // Enable interactive dismissal
            if ( _viewModel.VisibilityEnum != HelpOverlayVisEnum.ScreenRecording &&
                 _viewModel.VisibilityEnum != HelpOverlayVisEnum.Pin &&
                _viewModel.VisibilityEnum != HelpOverlayVisEnum.Logo &&
                 _viewModel.VisibilityEnum != HelpOverlayVisEnum.None
                 )
            {
                CloseOnInteractionSubscription(unsubscribe: false);
            }
            
        }
        else
        {
            // Hide immediately — cancel countdown if running
            _countdownCts?.Cancel();
            CloseOnInteractionSubscription(unsubscribe: true);
        }
    }
    
    
    
    private void PositionOverlay()
    {
        if (_viewModel.VisibilityEnum != HelpOverlayVisEnum.Logo && _viewModel.VisibilityEnum != HelpOverlayVisEnum.None) 
        {
            
            // ActualWidth and ActualHeight stay 0 until a layout pass, which would make the
            // centering math use a zero size, so the grid is measured unconstrained and arranged
            // at its desired size.
            if (MainGrid.ActualWidth == 0 || MainGrid.ActualHeight == 0)
            {
                // Force layout pass
                MainGrid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                MainGrid.Arrange(new Rect(0, 0, MainGrid.DesiredSize.Width, MainGrid.DesiredSize.Height));
                UpdateLayout();
            }
            var overlayWidth = (MainGrid.ActualWidth) * _viewModel.MessagePanelScale;
            var overlayHeight = (MainGrid.ActualHeight) * _viewModel.MessagePanelScale;

            if (_viewModel.VisibilityEnum == HelpOverlayVisEnum.ScreenRecording)
            {
                // Center overlay
                var leftX = (ActualWidth - overlayWidth) * 0.5;
                var topY = (ActualHeight - overlayHeight) * 0.5;
                GridTransform.X = Math.Max(leftX, 0);
                GridTransform.Y = Math.Max(topY, 0);
            }
            else
            {
                // With a 200x80 grid, scale 1, an 800x600 view and the point (50, 100), leftX = 50
                // - 100 = -50 clamps to 0 and topY = 100 - 40 = 60 stays. For a grid wider than
                // the view, Min applies last and the offset goes negative.
                var leftX = _viewModel.XPos - (overlayWidth) * 0.5;
                var topY = _viewModel.YPos - (overlayHeight) * 0.5;
                leftX = Math.Min(Math.Max(leftX, 0), ActualWidth - overlayWidth);
                topY = Math.Min(Math.Max(topY, 0), ActualHeight - overlayHeight);
                GridTransform.X = leftX;
                GridTransform.Y = topY;
            }
        }
        else
        {
            // Center overlay
            MainGrid.HorizontalAlignment = HorizontalAlignment.Center;
            MainGrid.VerticalAlignment = VerticalAlignment.Center;
            GridTransform.X = 0;
            GridTransform.Y = 0;
        }
    }

    
    /// <summary>
    /// Shows "Recording in 3 ...", then 2 and 1 on the next ticks. The third tick shows
    /// "Recording...", stops the interval and hides the overlay 500 ms later, about 3.5 s in all
    /// unless the token is cancelled.
    /// </summary>
    private void StartScreenRecordingCountdown()
    {
        var ct = RestartCountdown();
        int count = 3;
        _viewModel.ScreenRecordingText = string.Format("Recording in {0} ...", count);

        // Declared before assignment so the tick handler can dispose its own subscription.
        IDisposable countdownSubscription = null;

        countdownSubscription = Observable
            .Interval(TimeSpan.FromSeconds(1))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(c =>
            {
                count--;
                if (count > 0)
                {
                    _viewModel.ScreenRecordingText = string.Format("Recording in {0} ...", count);
                }
                else
                {
                    _viewModel.ScreenRecordingText = "Recording...";

                    // Dispose countdown timer
                    countdownSubscription?.Dispose();

                    // Delay hiding overlay 0.5s
                    Task.Delay(500).ContinueWith(_ =>
                    {
                        // The delay continuation runs on the thread pool, so it marshals to the UI
                        // thread and hides only if nothing cancelled this countdown.
                        Dispatcher.Invoke(() =>
                        {
                            if (!ct.IsCancellationRequested)
                                _viewModel.ShowHelpOverlay = false;
                        });
                    }, TaskScheduler.Default);
                }
            });
        // Cancelling the token, through a new countdown or a hide, also stops the interval
        // mid-count.
        ct.Register(() => countdownSubscription?.Dispose());
    }

    
    /// <summary>
    /// Waits Duration ms, then fades out over FadeTime and hides, checking the token before the
    /// fade and again after it, since a cancel can land in either gap.
    /// </summary>
    private void StartGenericTimeout()
    {
        var ct = RestartCountdown();
        Task.Delay(_viewModel.Duration)
            .ContinueWith(_ =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (ct.IsCancellationRequested)
                        return;
                    UIAnimationHelper.OpacityToAnimator(
                        MainGrid, 
                        opacity: 0.0, 
                        durationMs: _viewModel.FadeTime, 
                        onComplete: () =>
                        {  
                            if (!ct.IsCancellationRequested)
                                _viewModel.ShowHelpOverlay = false;
                        }
                        
                        );
                });
            }, TaskScheduler.Default);
    }
    /// <summary>
    /// Cancels the running countdown and returns the token of a new one.
    /// </summary>
    private CancellationToken RestartCountdown()
    {
        // Cancel comes before Dispose so waits holding the old token see the cancellation, and
        // callers capture the returned token in their closures.
        _countdownCts?.Cancel();
        _countdownCts?.Dispose();
        _countdownCts = new CancellationTokenSource();
        return _countdownCts.Token;
    }

    /// <summary>
    /// Waits until 10 s before Duration ends, then counts 10 down to 1 in CountdownSeconds and
    /// fades out. Duration 25000 gives startMs 15000, while Duration 5000 gives 0 and still counts
    /// a full 10 s.
    /// </summary>
    private void RestartPinTimeout()
    {
        // cancel existing countdown
        var ct = RestartCountdown();

        int duration = _viewModel.Duration;
        int startMs = Math.Max(0, duration - 10_000);

        // Runs on the dispatcher at ContextIdle, so each await resumes on the UI thread before
        // CountdownSeconds is set.
        this.Dispatcher.InvokeAsync(async () =>
        {
            _viewModel.CountdownSeconds = "";
            try
            {
                // wait until 10s before end, unless we have been cancelled
                await Task.Delay(startMs, ct);

                // count down
                for (int sec = 10; sec > 0 && !ct.IsCancellationRequested; sec--)
                {
                    _viewModel.CountdownSeconds = sec.ToString();

                    // wait one second, or until we have been cancelled
                    await Task.Delay(1000, ct);
                }   
            }
            catch (OperationCanceledException) { }
            // clear the text and fade out
            _viewModel.CountdownSeconds = "";
         
            // A cancel thrown from either delay is swallowed and the text is still cleared, but
            // only an uncancelled run fades out and hides.
            if (!ct.IsCancellationRequested)
            {
                UIAnimationHelper.OpacityToAnimator(
                    MainGrid, 
                    opacity: 0.0, 
                    durationMs: _viewModel.FadeTime, 
                    onComplete: () =>
                    {  _viewModel.ShowHelpOverlay = false;
                    }
                    
                );
            }
            

        }
        , DispatcherPriority.ContextIdle
        );
    }

    /// <summary>
    /// Always drops the hotkey subscription, and the flag decides whether the touch handler is
    /// removed or added. Removing a handler that was never added has no effect, and with no host
    /// window only the hotkey path is wired.
    /// </summary>
    private void CloseOnInteractionSubscription(bool unsubscribe = false)
    {
        // Dispose existing subscriptions if any
        _interactionDisp?.Dispose();

        // Handle window preview touch
        var window = Window.GetWindow(this);
        if (window != null)
        {
            if (unsubscribe)
                window.PreviewTouchDown -= Window_PreviewTouchDown;
            else
                window.PreviewTouchDown += Window_PreviewTouchDown;
        }

        // Subscribe to hotkey if subscribing
        if (!unsubscribe)
        {
            var hotKeyService = Locator.Current.GetService<HotKeyService>();
            _interactionDisp = hotKeyService.HotKeyUpObservable
                .Subscribe(_ =>
                {
                    // The first hotkey release hides the overlay and ends the subscription.
                    _viewModel.ShowHelpOverlay = false;
                    _interactionDisp.Dispose();
                });
        }
    }

        
    /// <summary>
    /// Runs in the tunneling preview phase for a touch anywhere in the window and leaves Handled
    /// false, so the touch still reaches its target.
    /// </summary>
    private void Window_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        _viewModel.ShowHelpOverlay = false;
    }
}
