/*
 * Describes a sign-out or shutdown request: a SignOutEnum option, a comment, a wait time in
 * seconds and the current user.
 */
using Fennedor.Services.Tools.Enums;

namespace Fennedor.Services.Tools.Internal.Models
{
    internal class WinShutdownModel
    {
        public SignOutEnum Option { get; set; }
        public string Comment { get; set; }
        public int WaitSeconds { get; set; }
        public string CurrentUser { get; set; }
    }
}
