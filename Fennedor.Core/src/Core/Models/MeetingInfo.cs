/*
 * Plain data holder for one meeting: a validity flag, identifier, password, URL and bitmap icon,
 * with no behavior.
 */
using System.Windows.Media.Imaging;

namespace Fennedor.Core.Models
{
    public class MeetingInfo
    {
        public bool IsValid { get; set; }
        public string MeetingID { get; set; }
        public string Password { get; set; }
        public string URL { get; set; }
        public BitmapImage Icon { get; set; }
    }
}
