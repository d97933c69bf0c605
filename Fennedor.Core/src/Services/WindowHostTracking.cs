using System;
using System.Windows;

namespace Fennedor.Services
{
    /// <summary>
    /// The hosted window, handed to a view model implementing IWindowHostTrackingRequired so it
    /// can follow where its window is.
    /// </summary>
    public class WindowHostTracking
    {
        public WindowHostTracking(Views.WindowHostView window)
        {
            Window = window ?? throw new ArgumentNullException(nameof(window));
        }

        public Window Window { get; }
    }
}
