// Stand-in for Ookii.Dialogs.Wpf: the app imports this namespace without using a type from it; the marker only
// lets it exist.
namespace Ookii.Dialogs.Wpf
{
    internal static class NamespaceMarker
    {
    }
}
