/*
 * Message carrying the changed list of web app shortcuts. The list reference is held, not copied,
 * so later changes to that list show through.
 */
using System.Collections.Generic;
using Fennedor.Reactiv.Models.Huddle;

namespace Fennedor.Reactiv.Events
{
    public class WebAppListChangedEvent
    {
        public WebAppListChangedEvent(List<WebAppShortcutDetails> webAppList)
        {
            WebAppList = webAppList;
        }

        public List<WebAppShortcutDetails> WebAppList { get; }
    }
}
