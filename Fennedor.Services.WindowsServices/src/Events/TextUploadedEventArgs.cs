using System;

namespace Fennedor.Services.Events
{
    /// <summary>
    /// Raised by KeyboardService.TextSent for text typed on a phone. TextSent is settable so a
    /// handler can replace it, for example with a search URL.
    /// </summary>
    public class TextUploadedEventArgs : EventArgs
    {
        public bool IsWebLink { get; set; }
        public bool ShadowSenseEnabled { get; set; }
        public string TextSent { get; set; }
        public string UserName { get; set; }
    }
}
