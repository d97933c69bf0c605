using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Ink;
using System.Windows.Input;

namespace Fennedor.Reactiv.Controls.Helpers
{
    /// <summary>
    /// Keeps recent strokes newest first. A later point close enough in space and time claims one
    /// stroke, and that stroke is removed so it matches only once.
    /// </summary>
    public class PhantomStrokeTracker : IDisposable
    {
        bool disposed;
        ReaderWriterLockSlim updateLock;

        List<PhantomStrokeEntry> strokes;
        double maxDistance;
        uint maxTimespan;

        public PhantomStrokeTracker(double maxDistance, int maxTimespan)
        {
            updateLock = new ReaderWriterLockSlim();
            strokes = new List<PhantomStrokeEntry>(20);

            // Stored squared so WithinRange needs no square root. For example, 5 becomes 25.
            this.maxDistance = maxDistance * maxDistance;
            // A negative value casts to a very large uint, so entries then never expire.
            this.maxTimespan = (uint)maxTimespan;
        }

        public void AddStroke(StylusPoint point, int timestamp, System.Windows.Ink.Stroke stroke)
        {
            updateLock.EnterWriteLock();

            try
            {
                // Inserting at the front keeps entries newest first. The expiry cut in
                // TryGetStroke depends on timestamps arriving in nondecreasing order.
                strokes.Insert(0, new PhantomStrokeEntry()
                {
                    Timestamp = timestamp,
                    Point = point,
                    Stroke = stroke
                });
            }
            finally
            {
                updateLock.ExitWriteLock();
            }
        }

        public bool TryGetStroke(StylusPoint point, int timestamp, out Stroke stroke)
        {
            stroke = null;

            // A write lock is needed because lookups also remove entries.
            updateLock.EnterWriteLock();

            try
            {
                for (int i = 0; i < strokes.Count; i++)
                {
                    //check if the stroke is still within the timespan boundary
                    if (!WithinTime(strokes[i].Timestamp, timestamp))
                    {
                        //if out of boundary, remove all entries from this point onwards
                        //since the entires are stacked by timestamps, all other should be out of range as well

                        int count = (strokes.Count - i);

                        // Everything from the first stale entry onward is dropped.
                        strokes.RemoveRange(i, count);

                        break;
                    }
                }

                //do this each time to avoid having to correctly place the stroke in the list
                //this way, most recent strokes will be check first and get a potential speed boost

                //enumerate all strokes
                for (int i = 0; i < strokes.Count; i++)
                {
                    //this point is within a reasonable range of the new point
                    if (WithinRange(strokes[i].Point, point))
                    {
                        //return the stroke object
                        stroke = strokes[i].Stroke;

                        //remove from the list
                        strokes.RemoveAt(i);

                        break;
                    }
                }
            }
            finally
            {
                updateLock.ExitWriteLock();
            }

            return stroke != null;
        }

        bool WithinRange(StylusPoint point1, StylusPoint point2)
        {
            //compare the squared distance of both points with the squared boundary
            var x = (point2.X - point1.X);
            var y = (point2.Y - point1.Y);

            var distance = (x * x) + (y * y);

            return distance <= this.maxDistance;
        }

        /// <summary>
        /// Timestamps are compared as unsigned so a wrapped counter still gives a small difference.
        /// </summary>
        bool WithinTime(int time1, int time2)
        {
            var timestamp1 = (uint)time1;
            var timestamp2 = (uint)time2;
            uint diff;

            //handle possible unsigned integer overflow gracefully (overflow will occur once every ~25 days)
            if (timestamp2 >= timestamp1)
            {
                diff = timestamp2 - timestamp1;
            }
            else
            {
                // For example, time1 = uint.MaxValue - 5 and time2 = 10 give diff = 5 + 10 = 15.
                diff = (uint.MaxValue - timestamp1) + timestamp2;
            }

            return diff <= maxTimespan;
        }

        class PhantomStrokeEntry
        {
            public int Timestamp;
            public StylusPoint Point;
            public System.Windows.Ink.Stroke Stroke;
        }

        /// <summary>
        /// Clearing is done only on the first dispose. Later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    strokes.Clear();
                    strokes = null;
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
