/*
 * Message carrying the LightBoxViewModel that is closing; the reference is stored as given, with
 * no null check.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
        public class LightBoxCloseEvent
        {
                public LightBoxCloseEvent(LightBoxViewModel lb)
                {
                        LightBoxVM = lb;
                }

                public LightBoxViewModel LightBoxVM { get; private set; }
        }
}
