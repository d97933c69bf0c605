/*
 * Decides whether a pointer contact stayed down and nearly still long enough to count as a hold.
 * On pointer down, a caller awaits CheckSingleTouchHold or CheckMultiTouchHold, which store the
 * contact in a shared dictionary keyed by pointer id and then wait out a delay. While they wait,
 * HoldOnMove adds up the distance the contact travels and HoldOnUp drops its entry. When the delay
 * ends, a hold is reported only if the entry still exists, the contact is still over the element,
 * and the distance travelled is below a threshold taken from a player setting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ReactiveUI;
using Splat;
using Fennedor.Input;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Services
{
    public class TouchHoldService
    {
        private double holdTimeThresholdInSeconds = 0.75;
        private double multiHoldTimeThresholdInSeconds = .575;
        private double distanceThreshold = 20;

        private Dictionary<int, TouchInfo> currentTouchForHold = new Dictionary<int, TouchInfo>();

        /// <summary>
        /// Holds -1 unless the latest single-touch check found a hold, in which case it holds that
        /// pointer id; multi-touch checks never change it.
        /// </summary>
        public int WasHoldIndex { get; private set; } = -1;

        public TouchHoldService()
        {
            holdTimeThresholdInSeconds = 0.75;
            multiHoldTimeThresholdInSeconds = 0.575;
            // Overwritten by UnpinDeadBand once the subscription below runs, because WhenAnyValue
            // emits the current value when subscribed.
            distanceThreshold = 40;

            Locator.Current.GetService<PlayerSettings>().WhenAnyValue(x => x.UnpinDeadBand).Subscribe(x => distanceThreshold = x);
        }

        public async Task<bool> CheckSingleTouchHold(UIElement element, ReactivPointerArgs e, CancellationToken cancellationToken = default, double scale = 1.0)
        {
            WasHoldIndex = -1;

            var ctk = cancellationToken;
            var currentContactLocation = e.GetPosition(element);

            // Clearing drops any other contact still being tracked, so a pending check for a
            // different id will find its entry gone and return false.
            currentTouchForHold.Clear();
            var touch = new TouchInfo(e.Id, currentContactLocation, e.Timestamp);
            currentTouchForHold.Add(e.Id, touch);

            try
            {
                // Waits 750 ms (0.75 × 1000); cancelling throws, the empty catch swallows it, and
                // the check below then returns false.
                await Task.Delay((int)(holdTimeThresholdInSeconds * 1000), ctk);
            }
            catch
            { }

            if (!ctk.IsCancellationRequested)
            {
                // The entry is missing if HoldOnUp ran during the wait or another single-touch
                // check cleared the dictionary.
                if (!currentTouchForHold.ContainsKey(e.Id))
                {
                    return false;
                }

                bool wasHold = false;
                // A contact that has slid off the element gives false, however little it moved.
                foreach (var t in element.TouchesOver)
                {
                    if (t.Id == e.Id)
                    {
                        // Delta is total path length, not net displacement: moving 25 px right and
                        // 25 px back gives 50, which fails a 40 px threshold.
                        if (currentTouchForHold[e.Id].Delta < distanceThreshold)
                        {
                            wasHold = true;
                            WasHoldIndex = e.Id;
                        }
                        break;
                    }
                }

                // Removing the entry stops later moves of this contact from being counted.
                currentTouchForHold.Remove(e.Id);

                return wasHold;
            }

            return false;
        }

        public async Task<bool> CheckMultiTouchHold(UIElement element, ReactivPointerArgs e)
        {
            var currentContactLocation = e.GetPosition(element);
            var touch = new TouchInfo(e.Id, currentContactLocation, e.Timestamp);
            // Unlike the single-touch check, this does not clear the dictionary, so Add throws if
            // this id is already tracked.
            currentTouchForHold.Add(e.Id, touch);

            // Waits 575 ms and cannot be cancelled.
            await Task.Delay((int)(multiHoldTimeThresholdInSeconds * 1000));

            if (!currentTouchForHold.ContainsKey(e.Id))
            {
                return false;
            }

            bool wasHold = false;
            foreach (var t in element.TouchesOver)
            {
                if (t.Id == e.Id)
                {
                    if (currentTouchForHold[e.Id].Delta < distanceThreshold)
                    {
                        wasHold = true;
                    }
                    break;
                }
            }

            currentTouchForHold.Remove(e.Id);
            return wasHold;
        }

        public void HoldOnMove(UIElement element, ReactivPointerArgs e)
        {
            // Only ids with a check still waiting are updated; other moves are ignored.
            if (currentTouchForHold.TryGetValue(e.Id, out var touch))
            {
                var currentLocation = e.GetPosition(element);

                // Adds the straight-line length of this step; since TouchInfo is a class, the
                // change alters the dictionary's entry directly.
                touch.Delta += Point.Subtract(currentLocation, touch.Location).Length;
                touch.Location = currentLocation;

                touch.TimeStamp = e.Timestamp;
            }
        }

        public void HoldOnUp(UIElement element, ReactivPointerArgs e)
        {
            // Removing the entry makes any check still waiting for this id return false.
            currentTouchForHold.Remove(e.Id);
        }

        public double HoldTimeThresholdInSeconds
        {
            get
            {
                return holdTimeThresholdInSeconds;
            }
            private set
            {
                holdTimeThresholdInSeconds = value;
            }
        }

        public double MultiHoldTimeThresholdInSeconds
        {
            get
            {
                return multiHoldTimeThresholdInSeconds;
            }
            private set
            {
                multiHoldTimeThresholdInSeconds = value;
            }
        }

        public double DistanceThreshold
        {
            get
            {
                return distanceThreshold;
            }
            private set
            {
                distanceThreshold = value;
            }
        }

        /// <summary>
        /// Tracks one contact's state while a hold check waits: last position, time and total
        /// distance moved.
        /// </summary>
        public class TouchInfo
        {
            public TouchInfo(int id, Point location, int timeStamp)
            {
                Id = id;
                Location = location;
                TimeStamp = timeStamp;
                Delta = 0.0;
            }

            public int Id { get;  }
            public Point Location { get; set; }
            public int TimeStamp { get; set; }
            public double Delta { get; set; }
        }
    }
}
