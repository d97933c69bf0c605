/*
 * Static front end for a splash window. Show, Hide and Close run their window call on the window's
 * dispatcher thread, and ShowText lets any thread post status messages. Messages go into a locked
 * queue that one background task at a time drains, writing each to the window's
 * SplashScreenViewModel.Message and holding it for about 100 ms before the next. BeginDots and
 * ShowTimedOperation build on ShowText and return disposables that stop the dots or post a
 * completion message. Close clears SplashScreen first, which makes ShowText do nothing and stops a
 * running drain.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;

namespace Fennedor.Reactiv
{
    public class SplashScreenHelper
    {
        /// <summary>
        /// Show starts this timer. Close stops it and sets it to null, so a later Show cannot
        /// restart it.
        /// </summary>
        private static Stopwatch? START_TIMER = new Stopwatch();
        private static readonly object QUEUE_LOCK = new object();
        private static readonly Queue<string> MESSAGE_QUEUE = new Queue<string>();
        /// <summary>
        /// Guarded by QUEUE_LOCK. It is true while a drain task exists, so at most one drain runs
        /// at a time.
        /// </summary>
        private static bool IS_PROCESSING_QUEUE = false;

        public static ISplashScreenView? SplashScreen { get; set; } = null;
        public static SplashScreenViewModel? SplashViewModel { get; set; } = null;

        #region splash-screen

        // =============================
        // Pop Up
        // =============================
        private const bool SHOW_START_TIMER_TEXT = false;
        /// <summary>
        /// Sets the minimum time each message stays up. For example, five messages posted at once
        /// take about 500 ms to show in turn.
        /// </summary>
        private const int MIN_DISPLAY_MS = 100;

        // =============================
        // Testing sample text
        // =============================
        private static void RunTestText()
        {
            // Posts a randomly chosen one of these every second through ShowText.
            var demoMessages = new[]
            {
                "Test 1 2 3",
                "Intailizing things",
                "Intializing stuff",
                "Things",
                "Stuff........"
            };

            var rnd = new Random();
            Observable
                .Interval(TimeSpan.FromSeconds(1))
                .Subscribe(_ =>
                {
                    var msg = demoMessages[rnd.Next(demoMessages.Length)];
                    ShowText(msg);
                });
        }


        // =============================
        // Public API
        // =============================
        public static void Show()
        {
            var splashScreen = SplashScreen;
            if (splashScreen == null) return;

            // Invoke waits for Show to finish on the UI thread before the timer below starts.
            if (!splashScreen.Dispatcher.CheckAccess())
            {
                splashScreen.Dispatcher.Invoke(() =>
                {
                    splashScreen.Show();
                });
            }
            else
            {
                splashScreen.Show();
            }

            START_TIMER?.Start();
        }

        public static void Hide()
        {
            var splashScreen = SplashScreen;
            if (splashScreen == null) return;

            if (!splashScreen.Dispatcher.CheckAccess())
            {
                splashScreen.Dispatcher.Invoke(() =>
                {
                    splashScreen.Hide();
                });
                return;
            }
            
            splashScreen.Hide();
        }

        public static void Close()
        {
            var splashScreen = SplashScreen;
            if (splashScreen == null) return;

            // SplashScreen is cleared before the window closes, so ShowText drops new messages and
            // the drain loop stops at its next check.
            SplashScreen = null;

            if (START_TIMER != null)
            {
                var timer = START_TIMER;
                START_TIMER = null;
                timer.Stop();
            }

            if (!splashScreen.Dispatcher.CheckAccess())
            {
                splashScreen.Dispatcher.Invoke(() =>
                {
                    splashScreen.Close();
                });
                return;
            }
            
            splashScreen.Close();
        }

        /// <summary>
        /// Enqueue a message; ensures at least ~100ms per message if many messages arrive quickly.
        /// </summary>
        public static void ShowText(string text)
        {
            if (SplashScreen == null) return;

            // Enqueue and (re)start processing if idle.
            lock (QUEUE_LOCK)
            {
                MESSAGE_QUEUE.Enqueue(text);
                if (!IS_PROCESSING_QUEUE)
                {
                    // Enqueueing, setting this flag and the drain's empty check all share one
                    // lock. A message added just as a drain finishes is either dequeued by that
                    // drain or starts a new one, so none are stranded.
                    IS_PROCESSING_QUEUE = true; // Set flag before starting the task
                    StartProcessingQueue();
                }
            }
        }

        private static void StartProcessingQueue()
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    string? next = null;
                    lock (QUEUE_LOCK)
                    {
                        if (MESSAGE_QUEUE.Count > 0)
                        {
                            next = MESSAGE_QUEUE.Dequeue();
                        }
                        else
                        {
                            IS_PROCESSING_QUEUE = false;
                            break;
                        }
                    }

                    // Publish next message to UI
                    var win = SplashScreen;
                    // SplashScreen is re-read on every pass, so Close takes effect between
                    // messages.
                    if (win == null)
                    {
                        // If splash went away, drop remaining items & stop.
                        lock (QUEUE_LOCK)
                        {
                            MESSAGE_QUEUE.Clear();
                            IS_PROCESSING_QUEUE = false;
                        }
                        break;
                    }

                    try
                    {
                        if (!win.Dispatcher.CheckAccess())
                        {
                            // InvokeAsync is awaited, so the message is set before the 100 ms hold
                            // begins. A DataContext that is not a SplashScreenViewModel throws,
                            // and the catch below swallows that exception.
                            await win.Dispatcher.InvokeAsync(() => ((SplashScreenViewModel)win.DataContext).Message = next);
                        }
                        else
                        {
                            ((SplashScreenViewModel)win.DataContext).Message = next;
                        }
                    }
                    catch
                    {
                        // UI might be gone; stop processing.
                    }

                    // Keep each message on screen at least ~100ms
                    try
                    {
                        await Task.Delay(MIN_DISPLAY_MS);
                    }
                    catch { /* ignore */ }
                }
            });
        }

        /// <summary>
        /// Shows a repeating "..." pattern until disposed.
        /// dispose the returned object when the long operation completes.
        /// </summary>
        public static IDisposable BeginDots(string label, int intervalMs = 700)
        {
            var cts = new CancellationTokenSource();
            var token = cts.Token;

            // Example with label "Loading": Loading, Loading., Loading.., Loading..., Loading, and
            // so on, one per interval, each passing through the message queue.
            int dots = 0;
            _ = Task.Run(async () =>
            {
                // Cancellation is checked only at the top of each pass, and Task.Delay gets no
                // token. After Dispose, the loop ends once the current delay finishes, without
                // posting again.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        ShowText(label + new string('.', dots % 4)); // 0..3 dots
                        dots++;
                    }
                    catch { /* UI gone */ }

                    await Task.Delay(intervalMs);
                }
            }, token);

            // Disposing cancels the token, and the TimedOperation wrapper makes repeat disposes
            // harmless.
            return new TimedOperation(() => { try { cts.Cancel(); } catch { } });
        }

        /// <summary>
        /// Convenience: shows a start message; when disposed, shows "label done (..s)".
        /// </summary>
        public static IDisposable ShowTimedOperation(string label)
        {
            var sw = Stopwatch.StartNew();
            ShowText(label + "...");

            // Elapsed time is shown in seconds with up to two decimals: 1234 ms gives "label done
            // (1.23s)", and 2000 ms gives "label done (2s)".
            return new TimedOperation(() =>
            {
                sw.Stop();
                ShowText($"{label} done ({(sw.ElapsedMilliseconds / 1000.0):0.##}s)");
            });
        }

        private sealed class TimedOperation : IDisposable
        {
            private readonly Action onDispose;
            private int disposed;

            public TimedOperation(Action onDispose)
            {
                this.onDispose = onDispose;
                disposed = 0;
            }

            public void Dispose()
            {
                // Interlocked.Exchange lets only the first Dispose call run onDispose, even across
                // threads. Any exception from onDispose is swallowed.
                if (Interlocked.Exchange(ref disposed, 1) == 0)
                {
                    try { onDispose?.Invoke(); } catch { }
                }
            }
        }
        #endregion
    }
}
