/*
 * Classifies a horizontal drag as a left or right swipe by checking a signed distance, and
 * optionally a signed speed, against fixed thresholds. Negative values count as leftward and
 * positive as rightward.
 */
namespace Fennedor.Reactiv.Controls.Services
{
    public class SimpleGestureHelper
    {
        public const double HorizDistThreshold = 130, HorizSpeedThreshold = 1.3;
        public static bool SwipeLeft(double dist)
        {
            if (dist < -HorizDistThreshold)
                return true;
            return false;
        }
        public static bool SwipeRight(double dist)
        {
            if (dist > HorizDistThreshold)
                return true;
            return false;
        }
        /// <summary>
        /// Both limits must be passed strictly. For example, dist -150 with speed -1.0 is not a
        /// swipe, because the speed's magnitude is under 1.3.
        /// </summary>
        public static bool SwipeLeft(double dist, double speed)
        {
            return dist < -HorizDistThreshold && speed < -HorizSpeedThreshold;
        }

        public static bool SwipeRight(double dist, double speed)
        {
            if (dist > HorizDistThreshold && speed > HorizSpeedThreshold)
                return true;

            return false;
        }
    }
}
