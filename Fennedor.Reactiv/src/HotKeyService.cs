/*
 * Tracks Ctrl, Shift and Alt for a WPF window and republishes its key events as Rx subjects. The
 * constructor hooks the window's PreviewKeyDown and PreviewKeyUp, so keys are seen as they tunnel
 * down, before child controls can mark them handled. A modifier key-down sets a static Was flag at
 * once. The matching key-up restarts a one-shot timer, and when that timer elapses the flag is
 * cleared, so each Was flag stays true for ModifierkeysGraceTime milliseconds after release. Key
 * events are forwarded to HotKeyDownObservable or HotKeyUpObservable, and Dispose detaches the
 * window and timer handlers.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Reactive.Subjects;

namespace Fennedor.Reactiv
{
    public class HotKeyService : IDisposable
    {
        /// <summary>
        /// Static, so every HotKeyService instance shares these three flags. They are set on the UI
        /// thread by key-down and cleared by the grace timers, which raise Elapsed on a thread-pool
        /// thread.
        /// </summary>
        public static bool WasCTRLKeyDown { get; private set; }
        public static bool WasShiftKeyDown { get; private set; }
        public static bool WasAltKeyDown { get; private set; }
        public static bool WasCTRLOrShiftKeyDown
        {
            get
            {
                return WasCTRLKeyDown || WasShiftKeyDown;
            }
        }
        public static bool WasModifierKeyDown
        {
            get
            {
                return WasCTRLKeyDown || WasShiftKeyDown || WasAltKeyDown;
            }
        }
        /// <summary>
        /// Unlike the Was flags, these read the live keyboard state through WPF's Keyboard class
        /// and check both the left and right key. They turn false the moment the key is released.
        /// </summary>
        public static bool IsCTRLKeyDown
        {
            get {
                return (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
            }
        }
        public static bool IsShiftKeyDown
        {
            get
            {
                return (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
            }
        }
        public static bool IsAltKeyDown
        {
            get
            {
                return (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt));
            }
        }
        public Subject<KeyEventArgs> HotKeyUpObservable { get; private set; } = new Subject<KeyEventArgs>();
        public Subject<KeyEventArgs> HotKeyDownObservable { get; private set; } = new Subject<KeyEventArgs>();
        /// <summary>
        /// Value is in milliseconds and is read only in the constructor, so changing it affects
        /// only services created afterwards.
        /// </summary>
        public static double ModifierkeysGraceTime = 150;

        private System.Timers.Timer ctrlGraceTimer = new Timer();
        private System.Timers.Timer shiftGraceTimer = new Timer();
        private System.Timers.Timer altGraceTimer = new Timer();
        private Window ownerWindow;

        public HotKeyService(Window owner)
        {
            // Attach to window events
            ownerWindow = owner;
            owner.PreviewKeyUp += OwnerWindow_KeyUp;
            owner.PreviewKeyDown += Owner_KeyDown;

            ctrlGraceTimer.Interval = ModifierkeysGraceTime;
            shiftGraceTimer.Interval = ModifierkeysGraceTime;
            altGraceTimer.Interval = ModifierkeysGraceTime;

            ctrlGraceTimer.Elapsed += CtrlDownReset;
            shiftGraceTimer.Elapsed += ShiftDownReset;
            altGraceTimer.Elapsed += AltDownReset;

            ctrlGraceTimer.Enabled = true;
            shiftGraceTimer.Enabled = true;
            altGraceTimer.Enabled = true;

            ctrlGraceTimer.AutoReset = false;
            shiftGraceTimer.AutoReset = false;
            altGraceTimer.AutoReset = false;
        }

        void Owner_KeyDown(object sender, KeyEventArgs e)
        {
            // Auto-repeat key-downs while a key is held are dropped, so subscribers get one down
            // event per press. Key-ups are not filtered this way.
            if (e.IsRepeat)
                return;

            var ctrlPressed = (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl);
            var shiftPressed = (e.Key == Key.LeftShift || e.Key == Key.RightShift);
            var altPressed = (e.Key == Key.LeftAlt || e.Key == Key.RightAlt);

            if (ctrlPressed)
                WasCTRLKeyDown = true;

            if (shiftPressed)
                WasShiftKeyDown = true;

            if (altPressed)
                WasAltKeyDown = true;

            HotKeyDownObservable.OnNext(e);
        }

        void CtrlDownReset(object sender, ElapsedEventArgs e)
        {
            WasCTRLKeyDown = false;
        }

        void ShiftDownReset(object sender, ElapsedEventArgs e)
        {
            WasShiftKeyDown = false;
        }

        void AltDownReset(object sender, ElapsedEventArgs e)
        {
            WasAltKeyDown = false;
        }

        void OwnerWindow_KeyUp(object sender, KeyEventArgs e)
        {
            var ctrlPressed = (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl);
            var shiftPressed = (e.Key == Key.LeftShift || e.Key == Key.RightShift);
            var altPressed = (e.Key == Key.LeftAlt || e.Key == Key.RightAlt);

            if (ctrlPressed)
            {
                // Stop before Start restarts the countdown from the full interval. On an already
                // running System.Timers.Timer, Start alone would leave the earlier countdown in
                // place.
                ctrlGraceTimer.Stop();
                ctrlGraceTimer.Start();
            }

            if (shiftPressed)
            {
                shiftGraceTimer.Stop();
                shiftGraceTimer.Start();
            }

            if (altPressed)
            {
                altGraceTimer.Stop();
                altGraceTimer.Start();
            }

            HotKeyUpObservable.OnNext(e);
        }

        /// <summary>
        /// Detaches the window and Elapsed handlers so neither keeps calling into this instance.
        /// The subjects are left as they are.
        /// </summary>
        public void Dispose()
        {
            ownerWindow.PreviewKeyUp -= OwnerWindow_KeyUp;
            ownerWindow.PreviewKeyDown -= Owner_KeyDown;

            ctrlGraceTimer.Elapsed -= CtrlDownReset;
            shiftGraceTimer.Elapsed -= ShiftDownReset;
            altGraceTimer.Elapsed -= AltDownReset;

            ctrlGraceTimer = null;
            shiftGraceTimer = null;
            altGraceTimer = null;
        }
    }
}
