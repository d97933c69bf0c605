/*
 * After a start delay, fades a stroke to transparent on the UI thread and then passes it to the
 * callback. The stroke's points are left as they are.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Media;
using System.Windows.Ink;
using System.Threading.Tasks;
using ReactiveUI;

namespace Fennedor.Reactiv.Controls
{
    public class UnfurlStroke
    {
        private Stroke stroke;
        private int unfurlDelay;
        private Action<Stroke> onUnfurlCompleted;

        private int unfurlDuration = 400;

        public UnfurlStroke(Stroke stroke, int unfurlStartDelay, Action<Stroke> onCompleted)
        {

            this.stroke = stroke;
            unfurlDelay = unfurlStartDelay;
            onUnfurlCompleted = onCompleted;

            // Declared before the subscription so the callback can dispose the one-shot timer
            // subscription.
            IDisposable unfurlStartDisposable = null;

            //User stops drawing this stroke, stroke remains on canvas an unfurl animation starts after delay
            unfurlStartDisposable = Observable.Timer(TimeSpan.FromMilliseconds(unfurlDelay)).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async unfurlStartDisposable2 =>
            {
                // The null check covers the callback running before Subscribe has returned and
                // assigned the variable.
                unfurlStartDisposable?.Dispose();

                int totalPoints = stroke.StylusPoints.Count;
                // For example, 400 ms over 100 points gives 4 ms per point.
                double unfurlSpeed = (double)unfurlDuration / totalPoints;

                //stroke subtly fades out
                Color strokeColor = stroke.DrawingAttributes.Color;
                int alpha = 255;
                // 255 drops by 17 fifteen times to reach exactly 0, about 20 ms apart, so the fade
                // takes roughly 300 ms.
                while (alpha > 0)
                {

                    await Task.Delay(20);

                    alpha = alpha - 17;
                    // Only alpha changes; the Max guard keeps the byte from going negative.
                    stroke.DrawingAttributes.Color = Color.FromArgb((byte)Math.Max(alpha, 0), strokeColor.R, strokeColor.G, strokeColor.B);
                }

                // Runs after the fade, on the UI thread.
                onUnfurlCompleted(stroke);
            });
        }
    }
}
