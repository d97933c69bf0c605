/*
 * Erases a stroke from its start over time, driven by WPF's per-frame Rendering event. Each batch
 * of points is queued with a due time of "now plus duration" on a private stopwatch. When a batch
 * falls due, that many points are trimmed from the front, and the next batch is taken. Once no
 * batches remain and StrokeEnded has been called, it unhooks itself and hands the stroke to the
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Ink;
using System.Windows.Media;

namespace Fennedor.Reactiv.Controls
{
    public class EraseStroke
    {
        private Stroke stroke;

        /// <summary>
        /// Each tuple is (points to remove, due time in stopwatch milliseconds), in the order
        /// batches were added.
        /// </summary>
        Queue<Tuple<int, int>> erasePointCounts = new Queue<Tuple<int, int>>();
        /// <summary>
        /// The batch being waited on; its Item2 is still used as the due time after its points are
        /// gone.
        /// </summary>
        private Tuple<int, int> strokePointCounter;

        /// <summary>
        /// Delay in milliseconds between adding a batch and erasing it.
        /// </summary>
        private int duration;
        private Action<Stroke> onCompleted;
        private bool strokeEnded;

        Stopwatch sw;

        public EraseStroke(Stroke stroke, int duration, Action<Stroke> onCompleted)
        {
            this.stroke = stroke;
            this.duration = duration;
            this.onCompleted = onCompleted;

            sw = new Stopwatch();
            sw.Start();

            // Every point on the stroke at creation forms the first batch. For example, with 10
            // points and a duration of 500, all are due at about 500 ms.
            AddPointCount(stroke.StylusPoints.Count);
            strokePointCounter = erasePointCounts.Dequeue();

            CompositionTarget.Rendering += CompositionTarget_Rendering;
        }

        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {

            // A batch taken early from the queue waits here until its due time.
            if (sw.ElapsedMilliseconds < strokePointCounter.Item2)
            {
                //waiting
                return;
            }

            if (stroke.StylusPoints.Count > 0)
            {
                for (int n = 0; n < strokePointCounter.Item1; n++)
                {

                    // Never removes the last point, so the 10-point example leaves 1 point, and
                    // the callback gets a one-point stroke.
                    if (stroke.StylusPoints.Count > 1)
                    {
                        stroke.StylusPoints.RemoveAt(0);
                    }
                }
            }
            // The current batch has been removed; keep its due time but nothing more to remove.
            strokePointCounter = new Tuple<int, int>(0, strokePointCounter.Item2);
            // The next batch is dequeued at once even if it is not yet due. The time check above
            // holds it back on later frames.
            if (erasePointCounts.Count > 0)
            {
                strokePointCounter = erasePointCounts.Dequeue();
                return;
            }

            // With the queue empty but the stroke not ended, later frames find nothing to remove
            // until a batch is added or StrokeEnded is called.
            if (strokeEnded)
            {
                Dispose();
                onCompleted(stroke);
            }
        }


        public void AddPointCount(int segmentCount)
        {
            // For example, 3 points added at 200 ms with a duration of 500 come due at 700 ms.
            long time = sw.ElapsedMilliseconds + duration;
            Tuple<int, int> counter = new Tuple<int, int>(segmentCount, (int)time);
            erasePointCounts.Enqueue(counter);
        }

        public void StrokeEnded()
        {
            strokeEnded = true;
        }

        /// <summary>
        /// Stop animated erasing, leaves the erased strokes
        /// </summary>
        public void Clear()
        {
            Dispose();
        }

        /// <summary>
        /// Stops animating erasing
        /// </summary>
        public void Dispose()
        {
            if (sw != null)
            {
                sw.Stop();
                sw = null;
            }

            // Unhooking stops further frame callbacks; points already removed stay removed.
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            erasePointCounts.Clear();

        }
    }
}
