using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// State of one throw of the canvas (or of a page) to a cast screen: a view starts it with
    /// <see cref="SetStart"/> on a hold, the shell content view moves the thrown visual with the
    /// touch, keeps the last per-sample deltas and lets it glide with <see cref="Velocity"/> and
    /// <see cref="Drag"/> until it hits a cast screen's bounds or comes to rest.
    /// </summary>
    public class ThrowToCastController : ReactiveObject
    {
        private bool active;
        private Visual castThumb;
        private Visual castThrowVisual;
        private Visual defaultVisual;

        /// <summary>Velocity of the throw in pixels per sample; a field so callers set X/Y in place.</summary>
        public Point Velocity;

        /// <summary>True from <see cref="SetStart"/> until the throw has landed or been dropped.</summary>
        public bool Active
        {
            get => this.active;
            set => this.RaiseAndSetIfChanged(ref this.active, value);
        }

        /// <summary>Visual shown under the finger while throwing.</summary>
        public Visual CastThumb
        {
            get => this.castThumb;
            set => this.RaiseAndSetIfChanged(ref this.castThumb, value);
        }

        /// <summary>Visual handed to the cast screen when the throw lands.</summary>
        public Visual CastThrowVisual
        {
            get => this.castThrowVisual;
            set => this.RaiseAndSetIfChanged(ref this.castThrowVisual, value);
        }

        /// <summary>The screen visual, used when no page thumb was set.</summary>
        public Visual DefaultVisual
        {
            get => this.defaultVisual;
            set => this.RaiseAndSetIfChanged(ref this.defaultVisual, value);
        }

        /// <summary>True when the whole screen is mirrored, false when a single page is cast.</summary>
        public bool IsMirror { get; set; }

        /// <summary>Id of the cast page, -1 for none.</summary>
        public int CastPageId { get; set; } = -1;

        /// <summary>Id of the touch that drives the throw, -1 once it was released.</summary>
        public int TouchId { get; set; } = -1;

        public Point StartPosition { get; private set; }

        public Vector? LastTouchPos { get; set; }

        /// <summary>The previous and the newest per-sample movement.</summary>
        public List<Point> Deltas { get; } = new List<Point>();

        public double DeltaX { get; set; }

        public double DeltaY { get; set; }

        /// <summary>Factor applied to the velocity on each frame of the glide.</summary>
        public double Drag { get; set; } = 0.9;

        /// <summary>Size of the thrown page thumb; empty for a mirror throw.</summary>
        public Size ThrowVisualSize { get; set; }

        /// <summary>Starts a throw held by touch <paramref name="touchId"/> at <paramref name="position"/>.</summary>
        public void SetStart(int touchId, Point position)
        {
            this.TouchId = touchId;
            this.StartPosition = position;
            this.LastTouchPos = null;
            this.Deltas.Clear();
            this.DeltaX = 0;
            this.DeltaY = 0;
            this.Velocity = new Point(0, 0);
            this.Active = true;
        }

        /// <summary>The driving touch was released: the throw glides on with its velocity.</summary>
        public void End()
        {
            this.TouchId = -1;
        }
    }
}
