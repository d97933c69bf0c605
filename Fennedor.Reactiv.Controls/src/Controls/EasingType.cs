/*
 * Eleven easing kinds with explicit values 0 through 10, so stored or cast integers map to fixed
 * members.
 */
namespace Fennedor.Reactiv.Controls
{
    public enum EasingType
    {
        BackEase = 0,
        BounceEase = 1,
        CircleEase = 2,
        CubicEase = 3,
        ElasticEase = 4,
        ExponentialEase = 5,
        PowerEase = 6,
        QuadraticEase = 7,
        QuarticEase = 8,
        QuinticEase = 9,
        SineEase = 10,
    }
}
