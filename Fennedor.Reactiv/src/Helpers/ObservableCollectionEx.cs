using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive.Subjects;

namespace Fennedor.Helpers
{
    /// <summary>
    /// An ObservableCollection that also reports its changes as observables: each added item
    /// (ItemsAdded) and each new count (CountChanged). Replace counts as a removal and an add.
    /// </summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
        private readonly Subject<T> itemsAdded = new Subject<T>();
        private readonly Subject<int> countChanged = new Subject<int>();
        private int lastCount;

        public ObservableCollectionEx()
        {
        }

        public ObservableCollectionEx(IEnumerable<T> collection) : base(collection)
        {
            lastCount = Count;
        }

        /// <summary>Each item as it is added (after the collection changed).</summary>
        public IObservable<T> ItemsAdded => itemsAdded;

        /// <summary>The new count, each time an add, remove or reset changes it.</summary>
        public IObservable<int> CountChanged => countChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);

            if (e.NewItems != null && (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace))
            {
                foreach (T item in e.NewItems)
                {
                    itemsAdded.OnNext(item);
                }
            }

            if (Count != lastCount)
            {
                lastCount = Count;
                countChanged.OnNext(Count);
            }
        }
    }
}
