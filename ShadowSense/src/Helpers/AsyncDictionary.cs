/*
 * Caches asynchronously produced values per key by storing each as a Lazy<Task<TValue>> inside a
 * ConcurrentDictionary. A value function therefore starts at most once, for the entry that ends up
 * stored, even when ConcurrentDictionary runs a factory more than once under contention. The add
 * and update functions given at construction feed AddOrUpdateAsync(key) and GetOrAddAsync(key);
 * other overloads take per-call functions or ready values. Private CreateAddParameter and
 * CreateUpdateParameter overloads build the lazies. The indexer, GetAsync, Values, ToArray and the
 * enumerator hand out tasks by reading Lazy.Value, which starts any factory not yet run.
 */
namespace ShadowSense.Helpers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    [System.Diagnostics.DebuggerDisplay("Count={Count}")]
    [System.Diagnostics.DebuggerTypeProxy(typeof(AsyncDictionary_DebugView<,>))]
    internal class AsyncDictionary<TKey, TValue> : ICollection<KeyValuePair<TKey, Task<TValue>>> where TKey : class
    {
        /// <summary>
        /// Used when a key is first added by AddOrUpdateAsync(key) or GetOrAddAsync(key).
        /// </summary>
        private readonly Func<TKey, Task<TValue>> addValueFcn;
        /// <summary>
        /// Used by AddOrUpdateAsync(key) for an existing key and receives the awaited old value;
        /// when not supplied it yields default(TValue), so such an update resets the entry.
        /// </summary>
        private readonly Func<TKey, TValue, Task<TValue>> updateValueFcn;
        /// <summary>
        /// Holds lazies instead of tasks: the factory delegates given to ConcurrentDictionary only
        /// build a Lazy, and the work starts when the stored Lazy's Value is first read.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, Lazy<Task<TValue>>> dictionary;

        /// <summary>
        /// Both functions yield default(TValue) on the thread pool.
        /// </summary>
        public AsyncDictionary()
            : this(k => Task.Run(() => default(TValue)), (k, v) => Task.Run(() => default(TValue)), null)
        {

        }

        public AsyncDictionary(Func<TKey, Task<TValue>> addValue)
            : this(addValue, (k, v) => Task.Run(() => default(TValue)), null)
        {

        }

        public AsyncDictionary(IEqualityComparer<TKey> comparer)
            : this(k => Task.Run(() => default(TValue)), (k, v) => Task.Run(() => default(TValue)), comparer)
        {

        }

        public AsyncDictionary(Func<TKey, Task<TValue>> addValue, IEqualityComparer<TKey> comparer)
            : this(addValue, (k, v) => Task.Run(() => default(TValue)), comparer)
        {

        }

        /// <summary>
        /// Both functions are required; the shorter constructors fill in ones returning
        /// default(TValue). A null comparer selects the ConcurrentDictionary default equality for
        /// TKey.
        /// </summary>
        public AsyncDictionary(Func<TKey, Task<TValue>> addValue, Func<TKey, TValue, Task<TValue>> updateValue, IEqualityComparer<TKey> comparer)
        {
            if (addValue == null)
                throw new ArgumentNullException("addValue");
            if (updateValue == null)
                throw new ArgumentNullException("updateValue");

            this.addValueFcn = addValue;
            this.updateValueFcn = updateValue;

            if (comparer != null)
                this.dictionary = new ConcurrentDictionary<TKey, Lazy<Task<TValue>>>(comparer);
            else
                this.dictionary = new ConcurrentDictionary<TKey, Lazy<Task<TValue>>>();
        }

        public int Count
        {
            get { return this.dictionary.Count; }
        }

        public bool IsEmpty
        {
            get { return this.dictionary.IsEmpty; }
        }

        public ICollection<TKey> Keys
        {
            get { return this.dictionary.Keys; }
        }

        public ICollection<Task<TValue>> Values
        {
            // Builds a List copy of the tasks at the time of the call; reading each p.Value.Value
            // starts any pending add or update function.
            get { return this.dictionary.Select(p => p.Value.Value).ToList(); }
        }

        public Task<TValue> this[TKey key]
        {
            get
            {
                Lazy<Task<TValue>> lazy;
                // Unlike GetAsync, a missing key throws here instead of yielding default(TValue).
                if (!this.dictionary.TryGetValue(key, out lazy)) throw new KeyNotFoundException();
                return lazy.Value;
            }
            set
            {
                if (key == null) throw new ArgumentNullException("key");
                // Resolves to the Task overload of CreateAddParameter, so the given task is stored
                // as is and replaces any existing entry without running the update function.
                this.dictionary[key] = CreateAddParameter(value);
            }
        }

        /// <summary>
        /// For a new key this runs addValueFcn; for an existing key it stores a lazy that awaits
        /// the old value and passes it to updateValueFcn. Example: with entry 1 and update (k, v)
        /// =&gt; v + 1, two calls store lazies yielding 2 then 3, each waiting on the one before
        /// it.
        /// </summary>
        public async Task<TValue> AddOrUpdateAsync(TKey key)
        {
            if (key == null) throw new ArgumentNullException("key");

            // Value is read on the Lazy that AddOrUpdate returns, which is the stored one, so a
            // lazy built during a lost retry is never run.
            return await this.dictionary.AddOrUpdate(
                key,
                k => CreateAddParameter(k, this.addValueFcn),
                (k, v) => CreateUpdateParameter(k, v, this.updateValueFcn)).Value;
        }

        /// <summary>
        /// Works like AddOrUpdateAsync(key) but with functions for this call only; the
        /// constructor's functions are not used.
        /// </summary>
        public async Task<TValue> AddOrUpdateAsync(TKey key, Func<TKey, Task<TValue>> addValueFcn, Func<TKey, TValue, Task<TValue>> updateValueFcn)
        {
            if (key == null) throw new ArgumentNullException("key");

            return await this.dictionary.AddOrUpdate(
                key,
                k => CreateAddParameter(k, addValueFcn),
                (k, v) => CreateUpdateParameter(k, v, updateValueFcn)).Value;
        }

        public async Task ClearAsync()
        {
            await Task.Run(() => this.dictionary.Clear());
        }

        public async Task<bool> ContainsKeyAsync(TKey key)
        {
            return await Task.Run(() => this.dictionary.ContainsKey(key));
        }

        /// <summary>
        /// A missing key yields default(TValue) rather than an exception. Task.Run unwraps the
        /// returned inner task, so the await gives the stored value.
        /// </summary>
        public async Task<TValue> GetAsync(TKey key)
        {
            return await Task.Run(() => 
            {
                Lazy<Task<TValue>> lazy;
                if (this.dictionary.TryGetValue(key, out lazy))
                    return lazy.Value;
                else
                    return Task.FromResult(default(TValue));
            });
        }
        
        /// <summary>
        /// Runs addValueFcn only if the key is absent; an existing entry's task is returned
        /// unchanged, with no update.
        /// </summary>
        public async Task<TValue> GetOrAddAsync(TKey key)
        {
            if (key == null) throw new ArgumentNullException("key");

            return await this.dictionary.GetOrAdd(
                key,
                k => CreateAddParameter(k, this.addValueFcn)
                ).Value;
        }

        /// <summary>
        /// The task is made before the call, so it is passed in even when the key exists; then the
        /// stored entry is returned and this task is not kept.
        /// </summary>
        public async Task<TValue> GetOrAddAsync(TKey key, Task<TValue> addValue)
        {
            if (key == null) throw new ArgumentNullException("key");

            return await this.dictionary.GetOrAdd(
                key,
                k => CreateAddParameter(addValue)
                ).Value;
        }

        /// <summary>
        /// Stores the plain value, wrapped by the single-value CreateAddParameter overload, only
        /// when the key is absent.
        /// </summary>
        public async Task<TValue> GetOrAddAsync(TKey key, TValue addValue)
        {
            if (key == null) throw new ArgumentNullException("key");

            return await this.dictionary.GetOrAdd(
                key,
                k => CreateAddParameter(addValue)
                ).Value;
        }

        public async Task<TValue> GetOrAddAsync(TKey key, Func<TKey, Task<TValue>> addValueFcn)
        {
            if (key == null) throw new ArgumentNullException("key");

            return await this.dictionary.GetOrAdd(
                key,
                k => CreateAddParameter(k, addValueFcn)
                ).Value;
        }

        /// <summary>
        /// The synchronous function runs on the thread pool through Task.Run when the lazy is first
        /// read.
        /// </summary>
        public async Task<TValue> GetOrAddAsync(TKey key, Func<TKey, TValue> addValueFcn)
        {
            if (key == null) throw new ArgumentNullException("key");

            return await this.dictionary.GetOrAdd(
                key,
                k => CreateAddParameter(k, addValueFcn)
                ).Value;
        }

        /// <summary>
        /// Returns false when the key was absent; the removed task is dropped without being
        /// awaited.
        /// </summary>
        public async Task<bool> RemoveAsync(TKey key)
        {
            return await Task.Run(() => { Lazy<Task<TValue>> lazy; return this.dictionary.TryRemove(key, out lazy); });
        }

        public KeyValuePair<TKey, Task<TValue>>[] ToArray()
        {
            // Forces each lazy while copying, so pending add or update functions start.
            return this.dictionary.Select(p => new KeyValuePair<TKey, Task<TValue>>(p.Key, p.Value.Value)).ToArray();
        }

        public IEnumerator<KeyValuePair<TKey, Task<TValue>>> GetEnumerator()
        {
            // Select is deferred: each lazy is forced only as the enumerator reaches its entry.
            // The entries come from a live ConcurrentDictionary enumeration, not a snapshot.
            return this.dictionary.Select(p => new KeyValuePair<TKey, Task<TValue>>(p.Key, p.Value.Value)).GetEnumerator();
        }
        
        /// <summary>
        /// Wraps a plain value in a task from Task.Factory.FromResult; this Lazy is built with
        /// isThreadSafe set to false.
        /// </summary>
        private static Lazy<Task<TValue>> CreateAddParameter<TValue>(TValue value)
        { 
            return new Lazy<Task<TValue>>(() => 
                {
                    return Task.Factory.FromResult(value);
                }, false).Force();
        }

        /// <summary>
        /// Hands back the given task itself when read; no new work is started.
        /// </summary>
        private static Lazy<Task<TValue>> CreateAddParameter<TValue>(Task<TValue> value)
        { 
            return new Lazy<Task<TValue>>(
                () => value, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Wraps a synchronous value function so that it runs on the thread pool once the lazy is
        /// read.
        /// </summary>
        private static Lazy<Task<TValue>> CreateAddParameter<TKey, TValue>(TKey key, Func<TKey, TValue> valueFcn) where TKey : class
        {
            return new Lazy<Task<TValue>>(
                () => { return Task.Run(() => valueFcn.Invoke(key)); },
                LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Calls the asynchronous value function once, on the first read of Value.
        /// </summary>
        private static Lazy<Task<TValue>> CreateAddParameter<TKey, TValue>(TKey key, Func<TKey, Task<TValue>> valueFcn) where TKey : class
        {
            return new Lazy<Task<TValue>>(
                () => valueFcn.Invoke(key),
                LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Awaits the previous entry's task, then applies a synchronous update function to the
        /// result.
        /// </summary>
        private static Lazy<Task<TValue>> CreateUpdateParameter<TKey, TValue>(TKey key, Lazy<Task<TValue>> value, Func<TKey, TValue, TValue> updateFcn) where TKey : class
        {
            return new Lazy<Task<TValue>>(
                async () => 
                {
                    return await Task.Factory.FromResult(updateFcn.Invoke(key, await value.Value));
                }, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Awaits the previous entry's task before calling the update function, so updates on one
        /// key run in the order they were stored.
        /// </summary>
        private static Lazy<Task<TValue>> CreateUpdateParameter<TKey, TValue>(TKey key, Lazy<Task<TValue>> value, Func<TKey, TValue, Task<TValue>> updateFcn) where TKey : class
        {
            return new Lazy<Task<TValue>>(
                async () => { return await updateFcn.Invoke(key, await value.Value); },
                LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Passes the previous task itself, unawaited, so the update function decides whether and
        /// when to await it.
        /// </summary>
        private static Lazy<Task<TValue>> CreateUpdateParameter<TKey, TValue>(TKey key, Lazy<Task<TValue>> value, Func<TKey, Task<TValue>, Task<TValue>> updateFcn) where TKey : class
        {
            return new Lazy<Task<TValue>>(
                async () => { return await updateFcn.Invoke(key, value.Value); },
                LazyThreadSafetyMode.ExecutionAndPublication);
        }
        // Implement ICollection<KeyValuePair<TKey, Task<TValue>>>
        void ICollection<KeyValuePair<TKey, Task<TValue>>>.Add(KeyValuePair<TKey, Task<TValue>> item)
        {
            // Goes through the indexer setter, so an existing key is overwritten rather than
            // rejected.
            this[item.Key] = item.Value;
        }

        bool ICollection<KeyValuePair<TKey, Task<TValue>>>.Contains(KeyValuePair<TKey, Task<TValue>> item)
        {
            // Matches on the key only; the task in the pair is not compared.
            return this.dictionary.ContainsKey(item.Key);
        }

        void ICollection<KeyValuePair<TKey, Task<TValue>>>.CopyTo(KeyValuePair<TKey, Task<TValue>>[] array, int arrayIndex)
        {
            this.ToArray().CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<TKey, Task<TValue>>>.IsReadOnly
        {
            get { return false; }
        }

        int ICollection<KeyValuePair<TKey, Task<TValue>>>.Count
        {
            get { return this.dictionary.Count; }
        }

        void ICollection<KeyValuePair<TKey, Task<TValue>>>.Clear()
        {
            this.dictionary.Clear();
        }

        /// <summary>
        /// Removes by key alone, whatever task the pair holds.
        /// </summary>
        bool ICollection<KeyValuePair<TKey, Task<TValue>>>.Remove(KeyValuePair<TKey, Task<TValue>> item)
        {
            Lazy<Task<TValue>> lazy;
            return this.dictionary.TryRemove(item.Key, out lazy);
        }

        // Implement IEnumerable<KeyValuePair<TKey, Task<TValue>>>
        IEnumerator<KeyValuePair<TKey, Task<TValue>>> IEnumerable<KeyValuePair<TKey, Task<TValue>>>.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        // Implement IEnumerable
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
