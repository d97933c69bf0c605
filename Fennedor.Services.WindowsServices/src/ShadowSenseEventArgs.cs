using System;
using Fennedor.Services.Tools.Enums;

namespace Fennedor.Services.WindowsServices
{
    /// <inheritdoc />
    public class ShadowSenseEventArgs : EventArgs
    {
        /// <inheritdoc />
        public ShadowSenseConnectionEnum Status { get; set; }
    }
}
