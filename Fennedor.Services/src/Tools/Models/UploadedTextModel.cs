/*
 * A plain settable record of one text upload: the text, the sending user and two flags.
 */
namespace Fennedor.Services.Tools.Models
{
    public class UploadedTextModel
    {
        public bool IsWebLink { get; set; }
        public bool ShadowSenseEnabled { get; set; }
        public string TextSent { get; set; }
        public string UserName { get; set; }
    }
}
