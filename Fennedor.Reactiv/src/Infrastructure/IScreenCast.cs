using System.Windows;

namespace Fennedor.Reactiv.Infrastructure
{
    /// <summary>
    /// A cast screen window (ScreenCast), registered once per position under the contracts
    /// CastLeft, CastRight, CastTop, CastTopLeft and CastTopRight.
    /// </summary>
    public interface IScreenCast
    {
        Window Window { get; }

        /// <summary>True while the cast window is shown.</summary>
        bool IsActive { get; }
    }
}
