using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>The library's part of a folder: whether its content was listed from disk, and its sort order.</summary>
    public partial class FolderViewModel
    {
        private bool didInitialSync;

        /// <summary>True once the library listed the folder's content from disk; cleared to list it again.</summary>
        [XmlIgnore, JsonIgnore]
        public bool DidInitialSync { get => didInitialSync; set => this.RaiseAndSetIfChanged(ref didInitialSync, value); }

        /// <summary>Orders Folders and Items in place by the tab's current comparer.</summary>
        public void ReSortMediaItems(LibraryMediaTabViewModel tab)
        {
            var comparer = tab?.CurrentComparer;
            if (comparer == null)
                return;
            SortInPlace(Folders, comparer);
            SortInPlace(Items, comparer);
        }

        private static void SortInPlace<T>(ObservableCollection<T> collection, IComparer<T> comparer)
        {
            var sorted = collection.OrderBy(x => x, comparer).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int from = collection.IndexOf(sorted[i]);
                if (from != i)
                    collection.Move(from, i);
            }
        }
    }
}
