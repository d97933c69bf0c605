using System.Diagnostics;

namespace Fennedor.Reactiv
{
    public partial class OnScreenKeyboardService
    {
        /// <summary>The system on-screen keyboard process, when known; null otherwise (callers then look for it by name).</summary>
        public Process OSKProcess { get; set; }
    }
}
