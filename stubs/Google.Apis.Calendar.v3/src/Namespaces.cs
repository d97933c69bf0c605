// Stand-in for Google.Apis.Calendar.v3: the app imports this namespace without using a type from it; the marker
// only lets it exist.
namespace Google.Apis.Calendar.v3.Data
{
    internal static class NamespaceMarker
    {
    }
}
