// Stand-in for ReactiveList<T> and IReactiveDerivedList<T> of ReactiveUI before version 11:
// an observable list that can track property changes of its items, and a filtered, projected
// view of it that follows both the list and (with change tracking on) the items.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;

namespace ReactiveUI
{
    public interface IReactiveDerivedList<T> : IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged, IDisposable
    {
    }

    public class ReactiveList<T> : ObservableCollection<T>
    {
        private bool changeTrackingEnabled;

        public ReactiveList()
        {
        }

        public ReactiveList(IEnumerable<T> items)
            : base(items)
        {
        }

        /// <summary>Raised when a tracked item raises PropertyChanged.</summary>
        public event EventHandler<T> ItemChanged;

        /// <summary>When on, property changes of the items raise ItemChanged.</summary>
        public bool ChangeTrackingEnabled
        {
            get => changeTrackingEnabled;
            set
            {
                if (changeTrackingEnabled == value) return;
                changeTrackingEnabled = value;
                foreach (var item in this)
                {
                    Track(item, value);
                }
            }
        }

        private void Track(T item, bool on)
        {
            if (item is INotifyPropertyChanged notify)
            {
                notify.PropertyChanged -= OnItemPropertyChanged;
                if (on) notify.PropertyChanged += OnItemPropertyChanged;
            }
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the item is passed on, not the name of the changed property, unlike ReactiveUI,
            // whose ItemChanged is an observable of change arguments that carry the sender and the
            // property name.
            ItemChanged?.Invoke(this, (T)sender);
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (changeTrackingEnabled) Track(item, true);
        }

        protected override void SetItem(int index, T item)
        {
            if (changeTrackingEnabled) Track(this[index], false);
            base.SetItem(index, item);
            if (changeTrackingEnabled) Track(item, true);
        }

        protected override void RemoveItem(int index)
        {
            if (changeTrackingEnabled) Track(this[index], false);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                Track(item, false);
            }
            base.ClearItems();
        }

        /// <summary>
        /// The items that pass filter, projected by selector, in list order. The view is rebuilt
        /// on the scheduler (or at once) whenever the list or a tracked item changes.
        /// </summary>
        public IReactiveDerivedList<TNew> CreateDerivedCollection<TNew>(Func<T, TNew> selector, Func<T, bool> filter = null, IScheduler scheduler = null)
        {
            return new DerivedList<TNew>(this, selector, filter ?? (_ => true), scheduler);
        }

        private sealed class DerivedList<TNew> : ObservableCollection<TNew>, IReactiveDerivedList<TNew>
        {
            private readonly ReactiveList<T> source;
            private readonly Func<T, TNew> selector;
            private readonly Func<T, bool> filter;
            private readonly IScheduler scheduler;

            public DerivedList(ReactiveList<T> source, Func<T, TNew> selector, Func<T, bool> filter, IScheduler scheduler)
            {
                this.source = source;
                this.selector = selector;
                this.filter = filter;
                this.scheduler = scheduler;
                source.CollectionChanged += OnSourceChanged;
                source.ItemChanged += OnItemChanged;
                Rebuild();
            }

            private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e) => Schedule();

            private void OnItemChanged(object sender, T item) => Schedule();

            private void Schedule()
            {
                if (scheduler == null) Rebuild();
                else scheduler.Schedule(Rebuild);
            }

            /// <summary>
            /// Each change clears this list and adds every wanted item again, so observers see a
            /// Reset and then one Add per item, unlike ReactiveUI's derived collection, which
            /// applies adds, removes and moves one by one; an unchanged result raises nothing.
            /// </summary>
            private void Rebuild()
            {
                var wanted = source.Where(filter).Select(selector).ToList();
                if (wanted.SequenceEqual(this)) return;
                Clear();
                foreach (var item in wanted)
                {
                    Add(item);
                }
            }

            public void Dispose()
            {
                source.CollectionChanged -= OnSourceChanged;
                source.ItemChanged -= OnItemChanged;
            }
        }
    }
}
