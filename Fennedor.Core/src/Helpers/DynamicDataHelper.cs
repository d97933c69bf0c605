using System;
using System.Linq;
using DynamicData;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Every helper re-runs its query on each changeset, so each emission reflects the whole
    /// collection at that moment.
    /// </summary>
    public static class DynamicDataHelper
    {
        #region ChangeSet

        #region SourceCache

        #region Mandatory

        /// <summary>
        /// Gets the first element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetFirst<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source)
        {
            // First throws on an empty cache, which errors and ends the stream, for example after
            // the last item is removed.
            return source.QueryWhenChanged(query => query.Items.First());
        }

        /// <summary>
        /// Gets the first element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetFirst<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source,
            Func<TObject, bool> predicate)
        {
            // Throws, and so ends the stream, when no item matches the predicate.
            return source.QueryWhenChanged(query => query.Items.First(predicate));
        }

        /// <summary>
        /// Gets the firstOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetFirstOrDefault<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source)
        {
            // Emits default, null for reference types, while the cache is empty, and keeps the
            // stream alive.
            return source.QueryWhenChanged(query => query.Items.FirstOrDefault());
        }

        /// <summary>
        /// Gets the firstOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetFirstOrDefault<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source,
            Func<TObject, bool> predicate)
        {
            // Emits default when nothing matches instead of failing the stream.
            return source.QueryWhenChanged(query => query.Items.FirstOrDefault(predicate));
        }

        /// <summary>
        /// Gets the last element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetLast<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source)
        {
            // A cache has no guaranteed item order, so "last" means last in Items enumeration.
            // Throws when the cache is empty.
            return source.QueryWhenChanged(query => query.Items.Last());
        }

        /// <summary>
        /// Gets the last element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetLast<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source,
            Func<TObject, bool> predicate)
        {
            // Throws, and so ends the stream, when no item matches.
            return source.QueryWhenChanged(query => query.Items.Last(predicate));
        }

        /// <summary>
        /// Gets the lastOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetLastOrDefault<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source)
        {
            // Emits default while the cache is empty. The order caveat of GetLast applies.
            return source.QueryWhenChanged(query => query.Items.LastOrDefault());
        }

        /// <summary>
        /// Gets the lastOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetLastOrDefault<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source,
            Func<TObject, bool> predicate)
        {
            // Emits default when nothing matches.
            return source.QueryWhenChanged(query => query.Items.LastOrDefault(predicate));
        }

        /// <summary>
        /// Gets the single element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetSingle<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source)
        {
            // Fails the stream unless the cache holds exactly one item.
            return source.QueryWhenChanged(query => query.Items.Single());
        }

        /// <summary>
        /// Gets the single element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetSingle<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source,
            Func<TObject, bool> predicate)
        {
            // Fails the stream when zero or more than one item matches.
            return source.QueryWhenChanged(query => query.Items.Single(predicate));
        }

        /// <summary>
        /// Gets the singleOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetSingleOrDefault<TObject, TKey>(this IObservable<IChangeSet<TObject, TKey>> source)
        {
            // Emits default while empty, but still fails the stream once two or more items are
            // present.
            return source.QueryWhenChanged(query => query.Items.SingleOrDefault());
        }

        /// <summary>
        /// GetSingleOrDefault the singleOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetSingleOrDefault<TObject, TKey>(
            this IObservable<IChangeSet<TObject, TKey>> source, Func<TObject, bool> predicate)
        {
            // Fails the stream when two or more items match. No match emits default.
            return source.QueryWhenChanged(query => query.Items.SingleOrDefault(predicate));
        }

        #endregion

        #endregion

        #region  SourceList

        #region Mandatory

        /// <summary>
        /// Gets the first element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetFirst<TObject>(
            this IObservable<IChangeSet<TObject>> source)
        {
            // Lists keep insertion order, so this is the first item by list position. Throws, and
            // ends the stream, when the list is empty.
            return source.QueryWhenChanged(query =>
                // ReSharper disable once PossibleMultipleEnumeration
                query.First());
        }

        /// <summary>
        /// Gets the first element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetFirst<TObject>(
            this IObservable<IChangeSet<TObject>> source,
            Func<TObject, bool> predicate)
        {
            // Throws, and ends the stream, when no item matches.
            return source.QueryWhenChanged(query => query.First(predicate));
        }

        /// <summary>
        /// Gets the firstOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetFirstOrDefault<TObject>(
            this IObservable<IChangeSet<TObject>> source)
        {
            // Emits default while the list is empty.
            return source.QueryWhenChanged(query => query.FirstOrDefault());
        }

        /// <summary>
        /// Gets the firstOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetFirstOrDefault<TObject>(
            this IObservable<IChangeSet<TObject>> source,
            Func<TObject, bool> predicate)
        {
            // Emits default when nothing matches.
            return source.QueryWhenChanged(query => query.FirstOrDefault(predicate));
        }

        /// <summary>
        /// Gets the last element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetLast<TObject>(
            this IObservable<IChangeSet<TObject>> source)
        {
            // The last item by list position. Throws when the list is empty.
            return source.QueryWhenChanged(query => query.Last());
        }

        /// <summary>
        /// Gets the last element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetLast<TObject>(
            this IObservable<IChangeSet<TObject>> source,
            Func<TObject, bool> predicate)
        {
            // Throws, and ends the stream, when no item matches.
            return source.QueryWhenChanged(query => query.Last(predicate));
        }

        /// <summary>
        /// Gets the lastOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetLastOrDefault<TObject>(
            this IObservable<IChangeSet<TObject>> source)
        {
            // Emits default while the list is empty.
            return source.QueryWhenChanged(query => query.LastOrDefault());
        }

        /// <summary>
        /// Gets the lastOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetLastOrDefault<TObject>(
            this IObservable<IChangeSet<TObject>> source,
            Func<TObject, bool> predicate)
        {
            // Emits default when nothing matches.
            return source.QueryWhenChanged(query => query.LastOrDefault(predicate));
        }

        /// <summary>
        /// Gets the single element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetSingle<TObject>(
            this IObservable<IChangeSet<TObject>> source)
        {
            // Fails the stream unless the list holds exactly one item.
            return source.QueryWhenChanged(query => query.Single());
        }

        /// <summary>
        /// Gets the single element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetSingle<TObject>(
            this IObservable<IChangeSet<TObject>> source,
            Func<TObject, bool> predicate)
        {
            // Fails the stream when zero or more than one item matches.
            return source.QueryWhenChanged(query => query.Single(predicate));
        }

        /// <summary>
        /// Gets the singleOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetSingleOrDefault<TObject>(
            this IObservable<IChangeSet<TObject>> source)
        {
            // Emits default while empty, but fails the stream once two or more items are present.
            return source.QueryWhenChanged(query => query.SingleOrDefault());
        }

        /// <summary>
        /// GetSingleOrDefault the singleOrDefault element of the collection. Creates a new instance whenever items are added or removed
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static IObservable<TObject> GetSingleOrDefault<TObject>(
            this IObservable<IChangeSet<TObject>> source, Func<TObject, bool> predicate)
        {
            // Fails the stream when two or more items match.
            return source.QueryWhenChanged(query => query.SingleOrDefault(predicate));
        }

        #endregion

        #endregion

        #endregion
    }
}
