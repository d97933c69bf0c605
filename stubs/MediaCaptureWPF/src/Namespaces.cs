// Stand-in for MediaCaptureWPF: the app imports these namespaces without using a type from them; the markers only
// let them exist.
namespace MediaCaptureWPF
{
    internal static class NamespaceMarker
    {
    }
}

namespace MediaCaptureWPF.Native
{
    internal static class NamespaceMarker
    {
    }
}
