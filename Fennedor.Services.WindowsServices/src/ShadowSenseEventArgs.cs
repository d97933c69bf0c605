using System;
using Fennedor.Services.Tools.Enums;

namespace Fennedor.Services.WindowsServices
{
    using T = ShadowSenseEventArgs;

    /// <inheritdoc />
    public class ShadowSenseEventArgs : EventArgs
    {
        /// <inheritdoc />
        public ShadowSenseConnectionEnum Status { get; set; }
    }
}
