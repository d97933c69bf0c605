// Stand-in for MahApps.Metro: the app imports these namespaces (using lines) without using a type from them;
// these internal markers only let the namespaces exist.
namespace MahApps.Metro
{
    internal static class NamespaceMarker
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    internal static class NamespaceMarker
    {
    }
}
