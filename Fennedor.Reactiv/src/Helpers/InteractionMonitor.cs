using System;
using System.Windows;
using System.Windows.Threading;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Raises TimeoutElapsed after a quiet spell with no mouse, key, touch or stylus release in one
    /// window. Every release restarts the countdown.
    /// </summary>
    public static class InteractionMonitor
    {
        public static bool UseTimeOut { get; set; }

        // Events for the monitor
        public static event EventHandler TimeoutElapsed;
        public static event EventHandler UserInteractedEvent;

        private static DispatcherTimer interactionTimeoutTimer;
        private static Window windowToMonitor;

        // Simple flag to stop the monitor running more than once.
        private static bool initialised;

        // Initialize the monitor with it's initial values. In this case between the MainWindow and App starting InkCanvas.
        public static void Initialize(Window window, bool useTimeout, TimeSpan timeoutDuration)
        {
            // Later calls are ignored, even with another window or duration. Use SetTimeout to
            // change the timing.
            if (initialised)
            {
                return;
            }

            initialised = true;
            UseTimeOut = useTimeout;
            windowToMonitor = window;

            // Setup the timer and start it ticking
            interactionTimeoutTimer = new DispatcherTimer { Interval = timeoutDuration };
            // DispatcherTimer repeats, so TimeoutElapsed fires again every interval while the user
            // stays idle. Ticks run on the dispatcher of the thread that called Initialize.
            interactionTimeoutTimer.Tick += InternalInteractionTimeoutElapsed;

            // Create handlers for interactions.
            windowToMonitor.PreviewMouseUp += UserInteracted;
            // Preview events tunnel down from the window, so input a child control marks handled
            // still restarts the countdown.
            windowToMonitor.PreviewKeyUp += UserInteracted;
            windowToMonitor.PreviewTouchUp += UserInteracted;
            windowToMonitor.PreviewStylusUp += UserInteracted;

            // Start the process
            Reset();
        }

        // Set the properties of the monitor, useTimeout is a bool, timeout is a TimeSpan
        public static void SetTimeout(bool useTimeout, TimeSpan timeout)
        {
            // Calls made before Initialize are dropped and not remembered.
            if (interactionTimeoutTimer == null)
            {
                return;
            }

            UseTimeOut = useTimeout;
            interactionTimeoutTimer.Interval = timeout;
            // Restarting here makes the new duration count from now, not from the last
            // interaction.
            Reset();
        }

        // Method to stop the monitor
        public static void Stop()
        {
            // Handlers stay attached, so the next interaction calls Reset and restarts the timer
            // if UseTimeOut is set.
            interactionTimeoutTimer?.Stop();
        }

        // Resets the timer within the monitor
        public static void Reset()
        {
            // Stop then Start restarts the full interval. With UseTimeOut off, the timer stays
            // stopped.
            interactionTimeoutTimer?.Stop();
            if (UseTimeOut)
            {
                interactionTimeoutTimer?.Start();
            }
        }

        // Events called for the monitor. Basically if UseTimeout is set, fire off the event for the parent/calling app to consume.
        private static void InternalInteractionTimeoutElapsed(object sender, EventArgs e)
        {
            // UseTimeOut can be cleared directly without Reset, leaving the timer running. This
            // check keeps that from raising the event.
            if (!UseTimeOut)
            {
                return;
            }
            TimeoutElapsed?.Invoke(sender, e);
        }

        // Reset the timer and fire the event out to the parent/calling app for the interaction.
        private static void UserInteracted(object sender, EventArgs e)
        {
            Reset();
            UserInteractedEvent?.Invoke(sender, e);
        }
    }
}
