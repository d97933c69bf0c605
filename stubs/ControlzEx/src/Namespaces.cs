// Stand-in for ControlzEx: the app imports ControlzEx.Theming (a using line) without using a type from it;
// this internal marker only lets the namespace exist.
namespace ControlzEx.Theming
{
    internal static class NamespaceMarker
    {
    }
}
