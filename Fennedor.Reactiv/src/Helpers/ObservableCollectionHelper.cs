using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Helpers for ObservableCollection, which has no AddRange of its own.
    /// </summary>
    public static class ObservableCollectionHelper
    {
        /// <summary>Adds the items in order (one change notification each).</summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
