/*
 * Holds a Visible flag along with ReactivName and ReactivVersion strings.
 */
namespace Fennedor.Services.Tools.Internal.Models
{
    internal class ShowTrayModel
    {
        public bool Visible { get; set; }
        public string ReactivName { get; set; }
        public string ReactivVersion { get; set; }
    }
}
