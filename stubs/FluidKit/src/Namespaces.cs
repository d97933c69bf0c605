// Stand-in for FluidKit: the app imports these namespaces without using a type from them; the markers only let
// them exist.
namespace FluidKit.Controls
{
    internal static class NamespaceMarker
    {
    }
}

namespace FluidKit.Layout
{
    internal static class NamespaceMarker
    {
    }
}
