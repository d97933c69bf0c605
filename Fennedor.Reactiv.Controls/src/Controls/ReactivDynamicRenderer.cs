/*
 * A DynamicRenderer that can be switched off and that remaps incoming stylus points before they
 * are drawn. While DisableDrawing is set, the down, move and up callbacks skip the base renderer.
 * Otherwise, when Scale and Offset are not the identity, they rewrite non-mouse points through the
 * InkHelpers Clone overload. OnStylusDownProcessed then reports the target as verified only for
 * stylus input, or for any input in FauxDrawMode.
 */
using System;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
using Fennedor.Input;

namespace Fennedor.Reactiv.Controls
{
    class ReactivDynamicRenderer : DynamicRenderer
    {
        private const int MouseId = 0;
        /// <summary>
        /// These flags are volatile because the WPF stylus plug-in callbacks that read them run on
        /// the pen thread, not the thread that sets them.
        /// </summary>
        private volatile bool _DisableDrawing;
        private volatile bool _FauxDrawMode;

        public double Scale { get; set; } = 1.0;

        public ReactivDynamicRenderer() : base()
        {
        }

        public bool DisableDrawing
        {
            get
            {
                return _DisableDrawing;
            }
            set
            {
                _DisableDrawing = value;
            }
        }

        /// <summary> Allows clicking on the canvas with the mouse or finger to draw </summary>
        public bool FauxDrawMode
        {
            get
            {
                return _FauxDrawMode;
            }
            set
            {
                _FauxDrawMode = value;
            }
        }
        protected override void OnStylusDown(RawStylusInput rawStylusInput)
        {
            // When drawing is disabled the base call is skipped, so the renderer never sees this
            // input.
            if (!_DisableDrawing)
            {
                // Stylus Id is 0 for mouse hover and click
                if (rawStylusInput.StylusDeviceId != MouseId && IsInkRepositioned)
                {
                    // The points are replaced before the base call so the dynamic ink is drawn at
                    // the remapped positions.
                    ScalePoints(rawStylusInput);
                }

                base.OnStylusDown(rawStylusInput);
            }
        }

        protected override void OnStylusMove(System.Windows.Input.StylusPlugIns.RawStylusInput rawStylusInput)
        {
            if (!_DisableDrawing)
            {
                // Stylus Id is 0 for mouse hover and click
                if (rawStylusInput.StylusDeviceId != MouseId && IsInkRepositioned)
                {
                    ScalePoints(rawStylusInput);
                }

                base.OnStylusMove(rawStylusInput);
            }
        }

        protected override void OnStylusUp(System.Windows.Input.StylusPlugIns.RawStylusInput rawStylusInput)
        {
            if (!_DisableDrawing)
            {
                // Stylus Id is 0 for mouse hover and click
                if (rawStylusInput.StylusDeviceId != MouseId && IsInkRepositioned)
                {
                    ScalePoints(rawStylusInput);
                }

                base.OnStylusUp(rawStylusInput);
            }
        }


        public Point Offset { get; set; }
        public bool IsInkRepositioned
        {
            get
            {
                // Offset (0,0) with Scale 1 is the identity, which lets the callbacks skip cloning
                // the points.
                return !(Offset.X == 0.0 && Offset.Y == 0.0 && Scale == 1.0);
            }
        }
        private void ScalePoints(RawStylusInput rawStylusInput)
        {
            // Each point becomes X*Scale+Offset.X and Y*Scale+Offset.Y, so Scale 0.5 and Offset
            // (20,0) turn (100,40) into (70,20).
            var newPoints = rawStylusInput.GetStylusPoints().Clone(Scale, Offset.X, Offset.Y);
            rawStylusInput.SetStylusPoints(newPoints);
        }

        protected override void OnStylusDownProcessed(object callbackData, bool targetVerified)
        {
            // An unverified target is passed on unchanged; a verified one stays verified only if
            // drawing is enabled and either the device is a stylus or FauxDrawMode is on.
            if (targetVerified)
            {
                var stylusDevice = Stylus.CurrentStylusDevice;
                targetVerified = !_DisableDrawing && (InputHelpers.IsStylus(stylusDevice) || FauxDrawMode);
            }

            base.OnStylusDownProcessed(callbackData, targetVerified);
        }

        protected override void OnStylusUpProcessed(object callbackData, bool targetVerified)
        {
            base.OnStylusUpProcessed(callbackData, targetVerified);
        }

        /// <summary>
        /// Searches every tablet's stylus devices for the id and reports whether that device's
        /// tablet is a touch tablet; an id that is not found gives false.
        /// </summary>
        private bool IsTouchDevice(int stylusId)
        {
            var devices = Tablet.TabletDevices;
            for (int i = 0; i < devices.Count; i++)
            {
                var tablet = devices[i];
                for (int j = 0; j < tablet.StylusDevices.Count; j++)
                {
                    var stylusDevice = tablet.StylusDevices[j];
                    if (stylusId == stylusDevice.Id)
                    {
                        return stylusDevice.TabletDevice.Type == TabletDeviceType.Touch;
                    }
                }
            }
            return false;
        }
    }
}
