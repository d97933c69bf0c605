namespace Fennedor.Extensions
{
    /// <summary>
    /// Fennedor.Core's message box and trace view models import Fennedor.Extensions without using a member
    /// of it; this marker only lets the namespace exist. Extensions the other libraries take from
    /// this namespace go here as their builds name them.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
