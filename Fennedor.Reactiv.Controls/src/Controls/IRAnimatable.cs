/*
 * Contract exposing an AnimationTimeline, its current value as object, a Begin call and a settable
 * Action<object> callback.
 */
using System;
using System.Windows.Media.Animation;

namespace Fennedor.Reactiv.Controls
{
    public interface IRAnimatable
    {
        AnimationTimeline Animation { get; }
        object CurrentValue { get; }
        void Begin();

        // Run on animation time
        Action<object> FrameCallback { get; set; }
    }

}
