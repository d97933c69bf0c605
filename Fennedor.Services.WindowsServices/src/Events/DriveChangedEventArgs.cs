using System;
using System.Collections.Generic;
using System.IO;

namespace Fennedor.Services.Events
{
    /// <summary>
    /// Raised by WindowsService.DriveChanged when a refresh finds drives added or removed.
    /// DriveList is the full current set.
    /// </summary>
    public class DriveChangedEventArgs : EventArgs
    {
        public HashSet<DriveInfo> DriveList { get; set; }
        public HashSet<DriveInfo> DrivesAdded { get; set; }
        public HashSet<DriveInfo> DrivesRemoved { get; set; }
    }
}
