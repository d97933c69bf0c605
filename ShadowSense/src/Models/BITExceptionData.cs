using System;
using System.Collections.Generic;
using System.Linq;

namespace ShadowSense.Models
{
    /// <summary>
    /// Continuous BIT exception data.
    /// </summary>
    public class BITExceptionData
    {
        #region Constructors
        /// <summary>
        /// Leaves ExceptionList null. Copying such an object throws, because the copy constructor
        /// reads that list.
        /// </summary>
        public BITExceptionData()
        {
        }

        public BITExceptionData(BITExceptionData data)
        {
            Tick = data.Tick;
            // Copies into a new list, so adding or removing exceptions on the copy leaves the
            // source unchanged.
            ExceptionList = new List<BITExceptionTypes>(data.ExceptionList);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Processor frame tick counter while BIT test was running.
        /// </summary>
        public long Tick { get; set; }

        /// <summary>
        /// Exception data retrieved from the device containing any faults found during the BIT testing.
        /// </summary>
        public List<BITExceptionTypes> ExceptionList { get; set; }
        #endregion

        #region Public Methods
        public BITExceptionData Clone()
        {
            return new BITExceptionData(this);
        }
        #endregion
    }
}
