using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using ReactiveUI;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Reactive helpers of the device view models.
    /// </summary>
    public static class ReactiveDeviceExtensions
    {
        /// <summary>
        /// Emits each value together with the one before it; the first value comes with the
        /// default of T as its previous.
        /// </summary>
        public static IObservable<TResult> PairWithPrevious<T, TResult>(this IObservable<T> source, Func<T, T, TResult> selector)
        {
            return source
                .Scan((previous: default(T), current: default(T)), (acc, value) => (acc.current, value))
                .Select(p => selector(p.previous, p.current));
        }

        /// <summary>
        /// WhenAnyValue that also works without a sender (a design-time view model made without
        /// its parent): then it emits the default value once. A failure in the chain ends the
        /// stream with the default value instead of an error.
        /// </summary>
        public static IObservable<TRet> SafeWhenAnyValue<TSender, TRet>(this TSender sender, Expression<Func<TSender, TRet>> property, TRet defaultValue = default)
            where TSender : class
        {
            if (sender == null)
                return Observable.Return(defaultValue);
            return sender.WhenAnyValue(property).Catch<TRet, Exception>(_ => Observable.Return(defaultValue));
        }

        /// <summary>
        /// RaiseAndSetIfChanged that disposes the value being replaced.
        /// </summary>
        public static TRet RaiseAndSetIfChangedWithDispose<TObj, TRet>(this TObj reactiveObject, ref TRet backingField, TRet newValue, [CallerMemberName] string propertyName = null)
            where TObj : IReactiveObject
        {
            if (EqualityComparer<TRet>.Default.Equals(backingField, newValue))
                return newValue;
            var old = backingField;
            reactiveObject.RaiseAndSetIfChanged(ref backingField, newValue, propertyName);
            (old as IDisposable)?.Dispose();
            return newValue;
        }
    }
}
