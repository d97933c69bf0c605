// Stand-in for ReactiveUI.Fody.Helpers: the [Reactive] marker for view-model auto-properties. At build time the
// stand-in weaver (../weaver, a Fody add-in) rewrites each marked property's setter to raise change notifications.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
