using System;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Media;
using Fennedor.Helpers;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The app's window look: the accent colour of the current screen (Stage, Scribble, Pitch).
    /// </summary>
    public interface IWindowManager
    {
        void ChangeAccent(string color);

        IObservable<Color> CurrentUIColorChanged { get; }
    }

    /// <summary>
    /// Sets the accent brushes the views use (PrimaryHueLightBrush, PrimaryHueMidBrush) to a colour
    /// given as "#rrggbb" and tells the subscribers (the shell's themed cursors).
    /// </summary>
    public class AppWindowManager : IWindowManager
    {
        private readonly Subject<Color> currentUIColorChanged = new Subject<Color>();

        public IObservable<Color> CurrentUIColorChanged => currentUIColorChanged;

        public Color CurrentUIColor { get; private set; }

        public void ChangeAccent(string color)
        {
            var value = (Color)ColorConverter.ConvertFromString(color);
            UIThreadHelper.Run(() =>
            {
                var resources = Application.Current?.Resources;
                if (resources == null)
                    return;
                var brush = new SolidColorBrush(value);
                brush.Freeze();
                resources["PrimaryHueLightBrush"] = brush;
                resources["PrimaryHueMidBrush"] = brush;
            });
            CurrentUIColor = value;
            currentUIColorChanged.OnNext(value);
        }
    }

    /// <summary>
    /// The Windows-side dialogs of the settings pages; they open over the app's windows.
    /// </summary>
    public interface IWindowsDialogs
    {
        IWindowManager WindowManager { get; }
    }

    public class WindowsDialogs : IWindowsDialogs
    {
        public WindowsDialogs(IWindowManager windowManager)
        {
            WindowManager = windowManager;
        }

        public IWindowManager WindowManager { get; }
    }
}
