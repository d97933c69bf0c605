/*
 * Contract for refreshing counter-scaled controls and exposing the bottom ScaleTransform.
 */
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Fennedor.Reactiv.Controls
{
    public interface ICounterScalable
    {
        void UpdateCounterScaleControls();
        ScaleTransform BottomScaleTransform { get; }
    }
}
