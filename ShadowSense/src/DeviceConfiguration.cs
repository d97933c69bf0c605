/*
 * Holds the layout of a touch frame (row, column, LED and camera counts, plus power and motion
 * settings) and its list of sensor bars, and derives totals from those counts. Camera lookup walks
 * the bars in list order and defers to each bar's own search.
 */
namespace ShadowSense
{
    using System;
    using System.Collections.Generic;
    using ShadowSense.Models;

    public class DeviceConfiguration
    {
        int rows;
        int columns;
        int verticalLeds;
        int horizontalLeds;
        int cornerLeds;
        int camerasPerSensorBar;
        int activeCameras;
        bool motionSensorEnable;
        UInt16 secondsSinceLastMotion;
        /// <summary>
        /// Starts as Active, so a new configuration reports Active until something sets another
        /// mode.
        /// </summary>
        DevicePowerMode powerMode = DevicePowerMode.Active;
        
        public DevicePowerMode PowerMode { get { return powerMode; } set { powerMode = value; } }
        public bool MotionSensorEnable { get { return motionSensorEnable; } set { motionSensorEnable = value; } }
        public UInt16 SecondsSinceLastMotion { get { return secondsSinceLastMotion; } set { secondsSinceLastMotion = value; } }
        public int ActiveCameras { get { return activeCameras; } set { activeCameras = value; } }
        public int CamerasPerSensorBar { get { return camerasPerSensorBar; } set { camerasPerSensorBar = value; } }
        public int CornerLeds { get { return cornerLeds; } set { cornerLeds = value; } }
        public int VerticalLeds { get { return verticalLeds; } set { verticalLeds = value; } }
        public int HorizontalLeds { get { return horizontalLeds; } set { horizontalLeds = value; } }
        public int Rows { get { return rows; } set { rows = value; } }
        public int Columns { get { return columns; } set { columns = value; } }
        List<SensorBar> sensorBars = new List<SensorBar>();
        public List<SensorBar> SensorBars { get { return sensorBars; } set { sensorBars = value; } }

        /// <summary>
        /// Returns the first camera with the given id, searching the bars in list order. Returns
        /// null when no bar has it or the list is empty. SensorBars must not be null, or the
        /// foreach throws.
        /// </summary>
        public Camera GetCameraById( int id )
        {
            Camera camera = null;

            foreach ( SensorBar sensorBar in this.SensorBars )
            {
                camera = sensorBar.GetCameraById( id );

                if ( camera != null )
                {
                    return camera;
                }
            }

            return null;
        }

        /// <summary>
        /// Vertical LEDs count twice per row and corner LEDs count twice. For example, Rows 2,
        /// VerticalLeds 10, Columns 3, HorizontalLeds 20 and CornerLeds 4 give 40 + 60 + 8 = 108.
        /// </summary>
        public int GetTotalLeds()
        {
            return Rows * VerticalLeds * 2 + Columns * HorizontalLeds + CornerLeds * 2;
        }

        /// <summary>
        /// Counts two bars per row, one per column, plus two; for example, Rows 2 and Columns 3
        /// give 4 + 3 + 2 = 9.
        /// </summary>
        public int GetTotalSensorBars()
        {
            return Rows * 2 + Columns + 2;
        }
    }
}
