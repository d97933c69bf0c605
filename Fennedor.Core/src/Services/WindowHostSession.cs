/*
 * Wraps one WindowHostView so a view model can drive it. Each operation runs on the UI thread
 * through UIThreadHelper. A one-shot Closed handler, attached in the constructor, sets IsClosed.
 * Both Close methods check IsClosed and do nothing once the window has closed. When a modeless
 * window closes, the handler also reactivates the application's main window.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Linq;
using Fennedor.Helpers;
using Application=System.Windows.Application;
using Screen=Fennedor.Helpers.Screen;
using System.Threading.Tasks;

namespace Fennedor.Services
{
    public class WindowHostSession : IWindowHostSession
    {
        /// <summary>
        /// Only the Closed handler sets this to true. It never goes back to false, so a session is
        /// of no further use after its window closes.
        /// </summary>
        public bool IsClosed { get; private set; }
        
        private Fennedor.Views.WindowHostView window;

        public WindowHostSession(Views.WindowHostView w)
        {
            window = w;
            IsClosed = false;

            EventHandler closedHandler = null;
            // Detaches itself, then activates the main window only for windows shown modeless, so
            // closing a dialog does not steal focus from its owner.
            closedHandler = (sender, args) =>
            {
                window.Closed -= closedHandler;

                if (!window.IsModal)
                {
                    Application.Current.MainWindow?.Activate();
                }

                IsClosed = true;
            };
            window.Closed += closedHandler;
        }

        /// <summary>
        /// Fullscreen has no state of its own here; it reads Maximized, exactly like IsMaximixed.
        /// </summary>
        public bool IsFullscreen
        {
            get
            {
                return this.window.WindowState == WindowState.Maximized;
            }
        }

        public bool IsNormal
        {
            get
            {
                return this.window.WindowState == WindowState.Normal;
            }
        }

        public bool IsMaximixed
        {
            get
            {
                return this.window.WindowState == WindowState.Maximized;
            }
        }

        public bool IsMinimized
        {
            get
            {
                return this.window.WindowState == WindowState.Minimized;
            }
        }

        public void Show()
        {
            UIThreadHelper.Run(() =>
            {
                window.Show();
            });
        }

        /// <summary>
        /// ShowDialog blocks inside the queued delegate until the window closes.
        /// </summary>
        public Task ShowDialogAsync()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                window.ShowDialog();
            });
        }

        public void Hide()
        {
            UIThreadHelper.Run(() =>
            {
                window.Hide();
            });
        }

        public void Activate()
        {
            UIThreadHelper.Run(() =>
            {
                window.Activate();
            });
        }

        public void FocusToControl(string controlName)
        {
            // A null name is ignored without switching to the UI thread.
            if (controlName == null)
                return;

            UIThreadHelper.Run(() =>
            {
                window.FocusToControl(controlName);
            });
        }

        public void Close()
        {
            UIThreadHelper.Run(() =>
            {
                if (!IsClosed)
                {
                    window.Close();
                }
            });
        }

        public void Close(object parameter)
        {
            UIThreadHelper.Run(() =>
            {
                if (!IsClosed)
                {
                    // A new result object closes the window through its change callback; the same
                    // object (e.g. null again) raises no change, so the window is closed here.
                    bool unchanged = ReferenceEquals(window.DialogResultEx, parameter);
                    window.DialogResultEx = parameter;
                    if (unchanged)
                    {
                        window.Close();
                    }
                }
            });
        }

        public void Minimize()
        {
            UIThreadHelper.Run(() =>
            {
                window.WindowState = WindowState.Minimized;
            });
        }

        public void Maximize()
        {
            UIThreadHelper.Run(() =>
            {
                window.WindowState = WindowState.Maximized;
            });
        }

        public void Restore()
        {
            UIThreadHelper.Run(() =>
            {
                window.WindowState = WindowState.Normal;
            });
        }

        public void Fullscreen()
        {
            UIThreadHelper.Run(() =>
            {
                window.WindowState = WindowState.Maximized;
            });
        }

        /// <summary>
        /// An id that matches no screen leaves the window unchanged.
        /// </summary>
        public void MoveToScreen(int screenId)
        {
            UIThreadHelper.Run(() =>
            {
                var screen = Screen.AllScreens.FirstOrDefault(s => s.Id == screenId);
                if (screen != null)
                {
                    var restoreState = window.WindowState;
                    var restoreSizeToContentState = window.SizeToContent;

                    // Normal state and Manual sizing let the Left, Top, Width and Height set below
                    // take effect. Both are put back at the end.
                    window.WindowState = WindowState.Normal;
                    window.SizeToContent = SizeToContent.Manual;

                    window.Left = screen.WorkingArea.Left;
                    window.Top = screen.WorkingArea.Top;
                    // The window is moved onto the target screen before GetDpi, so the scale is
                    // read with the window on that screen.
                    window.Height = 1;
                    window.Width = 1;
                    
                    var dpi = VisualTreeHelper.GetDpi(window);
                    // Example: a 1920x1040 px working area at scale 1.25 gives a height of
                    // max(990, 800) / 1.25 = 792 and a width of 1870 / 1.25 = 1496. The left then
                    // becomes the area's Left + (1920 - 1496) / 1.25 / 2 = Left + 169.6.
                    var height = Math.Max(screen.WorkingArea.Height - 50, 800) / dpi.DpiScaleY;
                    var width = Math.Max(screen.WorkingArea.Width - 50, 600) / dpi.DpiScaleX; ;

                    // Calculate position of window when opened in center of current screen
                    var left = screen.WorkingArea.Left + (screen.WorkingArea.Width - width) / dpi.DpiScaleX / 2;
                    var top = screen.WorkingArea.Top + (screen.WorkingArea.Height - height) / dpi.DpiScaleY / 2;

                    window.Left = left;
                    window.Top = top;
                    window.Height = height;
                    window.Width = width;

                    // Restoring the saved state can maximize or minimize the window again, now on
                    // the new screen.
                    window.WindowState = restoreState;
                    window.SizeToContent = restoreSizeToContentState;
                }
            });
        }
    }
}
