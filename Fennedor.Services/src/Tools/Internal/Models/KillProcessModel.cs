/*
 * Names a process by ProcessName and FileDescription; HeadlessOnly is nullable, so it may be left
 * unset.
 */
using Fennedor.Services.Tools.Internal.Enums.Config;

namespace Fennedor.Services.Tools.Internal.Models
{
    public class KillProcessModel
    {
        public string ProcessName { get; set; }
        public bool? HeadlessOnly { get; set; }
        public string FileDescription { get; set; }
    }
}
