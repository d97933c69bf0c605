using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using ReactiveUI;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Hands the camera over to a running Zoom or Teams meeting and back. Scan looks for the
    /// meeting apps' top-level windows; the toggle commands bring the app's window to the front
    /// and send it the app's own keyboard shortcut (video on/off, screen share). The outside
    /// programs are reached only through their windows; nothing is sent when no window was found.
    /// </summary>
    public class ZoomTeamsMuteService : ReactiveObject
    {
        // Process names of the meeting apps (classic and new Teams client).
        private static readonly string[] ZoomProcesses = { "Zoom" };
        private static readonly string[] TeamsProcesses = { "Teams", "ms-teams" };

        private IntPtr zoomWindow = IntPtr.Zero;
        private IntPtr teamsWindow = IntPtr.Zero;

        private bool zoomActive;
        private bool teamsActive;
        private bool foundZoomWindow;
        private bool foundTeamsWindow;
        private string lastZoomCameraMonikerToggled;
        private string lastTeamsCameraMonikerToggled;

        public ZoomTeamsMuteService()
        {
            // The parameter is the camera view model that asked (or nothing); the scan itself
            // does not depend on it.
            this.ScanCommand = ReactiveCommand.CreateFromTask<object, Unit>(async _ =>
            {
                await Task.Run(() => this.Scan());
                return Unit.Default;
            });

            this.ResetCommand = ReactiveCommand.Create<object, Unit>(_ =>
            {
                this.zoomWindow = IntPtr.Zero;
                this.teamsWindow = IntPtr.Zero;
                this.FoundZoomWindow = false;
                this.FoundTeamsWindow = false;
                this.ZoomActive = false;
                this.TeamsActive = false;
                this.LastZoomCameraMonikerToggled = null;
                this.LastTeamsCameraMonikerToggled = null;
                return Unit.Default;
            });

            // Zoom: Alt+V starts/stops the video, Alt+S starts a share.
            this.ToggleZoomMuteCommand = ReactiveCommand.Create(() => { SendShortcut(this.zoomWindow, VK_MENU, 'V'); });
            this.ShowZoomScreenShareCommand = ReactiveCommand.Create(() => { SendShortcut(this.zoomWindow, VK_MENU, 'S'); });

            // Teams: Ctrl+Shift+O turns the camera on/off, Ctrl+Shift+E starts a share.
            this.ToggleTeamsMuteCommand = ReactiveCommand.Create(() => { SendShortcut(this.teamsWindow, VK_CONTROL, VK_SHIFT, 'O'); });
            this.ShowTeamsScreenShareCommand = ReactiveCommand.Create(() => { SendShortcut(this.teamsWindow, VK_CONTROL, VK_SHIFT, 'E'); });
        }

        public ReactiveCommand<object, Unit> ScanCommand { get; }

        public ReactiveCommand<object, Unit> ResetCommand { get; }

        public ReactiveCommand<Unit, Unit> ToggleZoomMuteCommand { get; }

        public ReactiveCommand<Unit, Unit> ToggleTeamsMuteCommand { get; }

        public ReactiveCommand<Unit, Unit> ShowZoomScreenShareCommand { get; }

        public ReactiveCommand<Unit, Unit> ShowTeamsScreenShareCommand { get; }

        /// <summary>A Zoom window was found by the last scan and can take the camera.</summary>
        public bool ZoomActive
        {
            get => this.zoomActive;
            set => this.RaiseAndSetIfChanged(ref this.zoomActive, value);
        }

        /// <summary>A Teams window was found by the last scan and can take the camera.</summary>
        public bool TeamsActive
        {
            get => this.teamsActive;
            set => this.RaiseAndSetIfChanged(ref this.teamsActive, value);
        }

        public bool FoundZoomWindow
        {
            get => this.foundZoomWindow;
            set => this.RaiseAndSetIfChanged(ref this.foundZoomWindow, value);
        }

        public bool FoundTeamsWindow
        {
            get => this.foundTeamsWindow;
            set => this.RaiseAndSetIfChanged(ref this.foundTeamsWindow, value);
        }

        /// <summary>Moniker of the camera last handed to Zoom; cleared by Reset.</summary>
        public string LastZoomCameraMonikerToggled
        {
            get => this.lastZoomCameraMonikerToggled;
            set => this.RaiseAndSetIfChanged(ref this.lastZoomCameraMonikerToggled, value);
        }

        /// <summary>Moniker of the camera last handed to Teams; cleared by Reset.</summary>
        public string LastTeamsCameraMonikerToggled
        {
            get => this.lastTeamsCameraMonikerToggled;
            set => this.RaiseAndSetIfChanged(ref this.lastTeamsCameraMonikerToggled, value);
        }

        private void Scan()
        {
            var zoom = FindMainWindow(ZoomProcesses);
            var teams = FindMainWindow(TeamsProcesses);

            this.zoomWindow = zoom;
            this.teamsWindow = teams;

            RxApp.MainThreadScheduler.Schedule(() =>
            {
                this.FoundZoomWindow = zoom != IntPtr.Zero;
                this.FoundTeamsWindow = teams != IntPtr.Zero;
                this.ZoomActive = this.FoundZoomWindow;
                this.TeamsActive = this.FoundTeamsWindow;
            });
        }

        private static IntPtr FindMainWindow(string[] processNames)
        {
            foreach (var name in processNames)
            {
                Process[] processes;
                try
                {
                    processes = Process.GetProcessesByName(name);
                }
                catch
                {
                    continue;
                }

                foreach (var p in processes)
                {
                    try
                    {
                        var handle = p.MainWindowHandle;
                        if (handle != IntPtr.Zero && IsWindowVisible(handle))
                            return handle;
                    }
                    catch
                    {
                        // The process ended while it was read.
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }

            return IntPtr.Zero;
        }

        private static void SendShortcut(IntPtr window, params int[] keys)
        {
            if (window == IntPtr.Zero || !IsWindow(window))
                return;

            SetForegroundWindow(window);

            foreach (var k in keys)
                keybd_event((byte)k, 0, 0, UIntPtr.Zero);

            foreach (var k in Enumerable.Reverse(keys))
                keybd_event((byte)k, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
    }
}
