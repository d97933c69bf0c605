using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Windows;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The short hints shown over the app (pinned, casting started, full screen entered, screen
    /// recording countdown, …).
    /// </summary>
    public enum HelpOverlayVisEnum
    {
        None,
        Logo,
        Pin,
        ScreenMirrorPin,
        ScreenRecording,
        CastingStarted,
        CastingUnavailable,
        ThrowToCast,
        FullFennedor,
        FullScreenEntered,
        FullScreenExited,
        RotationSnapped,
        RotationReleased,
        StageScreenshot,
        Spreadsheet_NoTouch,
        TouchbackKeyboard
    }

    /// <summary>
    /// State of the help overlay (HelpOverlayView): which hint shows, where, for how long and how
    /// fast it fades. ShowMessage sets it all and shows it; the view hides it again after
    /// Duration (or when the countdown of a screen recording ends).
    /// </summary>
    public partial class HelpOverlayViewModel : ReactiveObject
    {
        public const int DefaultDuration = 2000;
        public const int DefaultFadeTime = 250;

        /// <summary>
        /// Shows a hint. With x and y both 0 it is centred; otherwise it is centred on that point
        /// (window coordinates). fadeTime is the fade in and out in milliseconds, scale the size
        /// of the message panel.
        /// </summary>
        public void ShowMessage(HelpOverlayVisEnum visibility, bool withCloseButton, double x, double y,
            int duration = DefaultDuration, double fadeTime = DefaultFadeTime, double scale = 1d)
        {
            bool centred = x == 0d && y == 0d;

            WithCloseButton = withCloseButton;
            XPos = x;
            YPos = y;
            HorizAlign = centred ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            VertAlign = centred ? VerticalAlignment.Center : VerticalAlignment.Top;
            Duration = Math.Max(0, duration);
            FadeTime = (int)Math.Max(0d, fadeTime);
            MessagePanelScale = scale > 0d ? scale : 1d;
            CountdownSeconds = string.Empty;
            VisibilityEnum = visibility;

            // A hint shown while one is up keeps the overlay up and restarts its timer.
            if (ShowHelpOverlay && visibility != HelpOverlayVisEnum.None)
            {
                restartTimer.OnNext(Unit.Default);
                return;
            }
            ShowHelpOverlay = visibility != HelpOverlayVisEnum.None;
        }

        private readonly Subject<Unit> restartTimer = new Subject<Unit>();

        /// <summary>
        /// Fires when a hint is shown while the overlay is already up.
        /// </summary>
        public IObservable<Unit> RestartTimerObservable => restartTimer;

        private HelpOverlayVisEnum visibilityEnum;
        public HelpOverlayVisEnum VisibilityEnum
        {
            get => visibilityEnum;
            set => this.RaiseAndSetIfChanged(ref visibilityEnum, value);
        }

        private bool showHelpOverlay;
        public bool ShowHelpOverlay
        {
            get => showHelpOverlay;
            set => this.RaiseAndSetIfChanged(ref showHelpOverlay, value);
        }

        private bool withCloseButton;
        public bool WithCloseButton
        {
            get => withCloseButton;
            set => this.RaiseAndSetIfChanged(ref withCloseButton, value);
        }

        private double xPos;
        public double XPos
        {
            get => xPos;
            set => this.RaiseAndSetIfChanged(ref xPos, value);
        }

        private double yPos;
        public double YPos
        {
            get => yPos;
            set => this.RaiseAndSetIfChanged(ref yPos, value);
        }

        private HorizontalAlignment horizAlign = HorizontalAlignment.Center;
        public HorizontalAlignment HorizAlign
        {
            get => horizAlign;
            set => this.RaiseAndSetIfChanged(ref horizAlign, value);
        }

        private VerticalAlignment vertAlign = VerticalAlignment.Center;
        public VerticalAlignment VertAlign
        {
            get => vertAlign;
            set => this.RaiseAndSetIfChanged(ref vertAlign, value);
        }

        private int duration = DefaultDuration;
        public int Duration
        {
            get => duration;
            set => this.RaiseAndSetIfChanged(ref duration, value);
        }

        private int fadeTime = DefaultFadeTime;
        public int FadeTime
        {
            get => fadeTime;
            set => this.RaiseAndSetIfChanged(ref fadeTime, value);
        }

        private double messagePanelScale = 1d;
        public double MessagePanelScale
        {
            get => messagePanelScale;
            set => this.RaiseAndSetIfChanged(ref messagePanelScale, value);
        }

        private string screenRecordingText;
        public string ScreenRecordingText
        {
            get => screenRecordingText;
            set => this.RaiseAndSetIfChanged(ref screenRecordingText, value);
        }

        private string countdownSeconds;
        public string CountdownSeconds
        {
            get => countdownSeconds;
            set => this.RaiseAndSetIfChanged(ref countdownSeconds, value);
        }
    }
}
