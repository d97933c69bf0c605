namespace ShadowSense
{
    /// <summary>
    /// A log file for raw UART receive data
    /// </summary>
    class ShadowSenseUARTReceiveDataLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for UART receive data
        /// </summary>
        public ShadowSenseUARTReceiveDataLog(string applicationPath)
            : base(applicationPath, "UART_Receive_Data_Log.csv", true)
        {
        }
    }


    /// <summary>
    /// A log file for the RS103 information
    /// </summary>
    class ShadowSenseRS103InfoLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for the RS103 information
        /// </summary>
        public ShadowSenseRS103InfoLog(string applicationPath)
            : base(applicationPath, "RS103Info.csv", true)
        {
        }
    }


    /// <summary>
    /// A log file for BIT data
    /// </summary>
    class ShadowSenseBITOpticalRangeDataLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for built in test data
        /// </summary>
        public ShadowSenseBITOpticalRangeDataLog(string applicationPath)
            : base(applicationPath, "BITOpticalRange.csv", true)
        {
        }
    }

    /// <summary>
    /// A log file for built in test data
    /// </summary>
    class ShadowSenseBITLEDScoreDataLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for built in test data
        /// </summary>
        public ShadowSenseBITLEDScoreDataLog(string applicationPath)
            : base(applicationPath, "BITLEDScoreData.csv", true)
        {
        }
    }

    /// <summary>
    /// A log file for built in test data
    /// </summary>
    class ShadowSenseBITSensorScoreDataLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for built in test data
        /// </summary>
        public ShadowSenseBITSensorScoreDataLog(string applicationPath)
            : base(applicationPath, "BITSensorScoreData.csv", true)
        {
        }
    }

    /// <summary>
    /// A log file for built in test data
    /// </summary>
    class ShadowSenseBITSensorLinearityDataLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for built in test data
        /// </summary>
        public ShadowSenseBITSensorLinearityDataLog(string applicationPath)
            : base(applicationPath, "BITSensorLinearityData.csv", true)
        {
        }
    }

    /// <summary>
    /// A log file for built in test data
    /// </summary>
    class ShadowSenseBITLEDStuckOnDataLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for built in test data
        /// </summary>
        public ShadowSenseBITLEDStuckOnDataLog(string applicationPath)
            : base(applicationPath, "BITLEDStuckOnData.csv", true)
        {
        }
    }
    
    /// <summary>
    /// A log file for built in test data
    /// </summary>
    class ShadowSenseBITSensorNoiseDataLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for built in test data
        /// </summary>
        public ShadowSenseBITSensorNoiseDataLog(string applicationPath)
            : base(applicationPath, "BITSensorNoiseData.csv", true)
        {
        }
    }
    
    /// <summary>
    /// A log file for built in test data
    /// </summary>
    class ShadowSenseBITExceptionDataLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for built in test data
        /// </summary>
        public ShadowSenseBITExceptionDataLog(string applicationPath)
            : base(applicationPath, "BITExceptionData.csv", true)
        {
        }
    }

    /// <summary>
    /// A log file for built in test data
    /// </summary>
    class ShadowSenseBITCRCDataLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for built in test data
        /// </summary>
        public ShadowSenseBITCRCDataLog(string applicationPath)
            : base(applicationPath, "BITCRCData.csv", true)
        {
        }
    }
    
    /// <summary>
    /// A log file for built in test data
    /// </summary>
    class ShadowSenseBITSummaryLog : ShadowSense.ShadowSenseLog
    {
        /// <summary>
        /// A log file for built in test data
        /// </summary>
        public ShadowSenseBITSummaryLog(string applicationPath)
            : base(applicationPath, "BITSummaryData.csv", true)
        {
        }
    }

}
