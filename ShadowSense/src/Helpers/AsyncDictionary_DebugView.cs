/*
 * Gives the debugger a flat view of an AsyncDictionary: the wrapped dictionary is held as passed
 * in, and Values returns its entries as key and task pairs.
 */
using System.Diagnostics;

namespace ShadowSense.Helpers
{
    internal class AsyncDictionary_DebugView<TKey, TValue> where TKey : class
    {
        private readonly AsyncDictionary<TKey, TValue> _asyncDictionary;

        internal AsyncDictionary_DebugView(AsyncDictionary<TKey, TValue> asyncDictionary)
        {
            _asyncDictionary = asyncDictionary;
        }

        /// <summary>
        /// RootHidden makes the debugger list the array's elements directly instead of showing a
        /// Values node to expand.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        internal System.Collections.Generic.KeyValuePair<TKey, System.Threading.Tasks.Task<TValue>>[] Values
        {
            get { return _asyncDictionary.ToArray(); }
        }
    }
}
