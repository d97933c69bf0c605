using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Fennedor.Reactiv.Cache
{
    /// <summary>Raised for an entry whose time ran out; the entry is already removed.</summary>
    public class ReactivMemoryCacheExpiryArgs<TKey, TValue> : EventArgs
    {
        public ReactivMemoryCacheExpiryArgs(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }

        public TValue Value { get; }
    }

    /// <summary>
    /// Holds entries for a short time and raises ItemExpiry for each when its time runs out. Adding
    /// a key again replaces the value and restarts its time, so a burst of adds for one key gives one
    /// expiry. Expiry is checked every checkIntervalMilliseconds on a pool thread.
    /// </summary>
    public class ReactivMemoryCache<TKey, TValue> : IDisposable
    {
        private readonly object sync = new object();
        private readonly Dictionary<TKey, (TValue Value, DateTime ExpiresUtc)> entries;
        private readonly int checkIntervalMilliseconds;
        private Timer timer;
        private bool disposed;

        public ReactivMemoryCache(IEqualityComparer<TKey> comparer, int checkIntervalMilliseconds)
        {
            entries = new Dictionary<TKey, (TValue, DateTime)>(comparer);
            this.checkIntervalMilliseconds = checkIntervalMilliseconds;
            timer = new Timer(CheckExpiry, null, Timeout.Infinite, Timeout.Infinite);
        }

        public event EventHandler<ReactivMemoryCacheExpiryArgs<TKey, TValue>> ItemExpiry;

        /// <summary>Adds or replaces the entry; it expires after expiryMilliseconds.</summary>
        public void Add(TKey key, TValue value, int expiryMilliseconds)
        {
            lock (sync)
            {
                if (disposed)
                    return;
                bool wasEmpty = entries.Count == 0;
                entries[key] = (value, DateTime.UtcNow.AddMilliseconds(expiryMilliseconds));
                if (wasEmpty)
                    timer.Change(checkIntervalMilliseconds, checkIntervalMilliseconds);
            }
        }

        /// <summary>Drops every entry without raising ItemExpiry.</summary>
        public void Clear()
        {
            lock (sync)
            {
                entries.Clear();
                if (!disposed)
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void CheckExpiry(object state)
        {
            List<KeyValuePair<TKey, TValue>> expired;
            lock (sync)
            {
                if (disposed)
                    return;
                var now = DateTime.UtcNow;
                expired = entries.Where(x => x.Value.ExpiresUtc <= now)
                                 .Select(x => new KeyValuePair<TKey, TValue>(x.Key, x.Value.Value))
                                 .ToList();
                foreach (var item in expired)
                    entries.Remove(item.Key);
                if (entries.Count == 0)
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            foreach (var item in expired)
            {
                ItemExpiry?.Invoke(this, new ReactivMemoryCacheExpiryArgs<TKey, TValue>(item.Key, item.Value));
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                entries.Clear();
                timer.Dispose();
                timer = null;
            }
        }
    }
}
