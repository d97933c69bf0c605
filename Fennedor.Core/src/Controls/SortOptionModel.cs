/*
 * Pairs a sort option with the icon kind shown for it.
 */
using System.Runtime.Serialization.Json;

namespace Fennedor.Controls
{
    public class SortOptionModel
    {
        public SortOption SortBy { get; set; }

        public ReactivIconKind Icon { get; set; }
    }
}
