using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// The launcher menus' slide animation and their per-item wiring of the browser shortcut list.
    /// </summary>
    public static class LauncherAnimationHelper
    {
        /// <summary>
        /// Animates the translate transform to (x, y) with the easing function (may be null); like
        /// UIAnimationHelper.ScaleTransformToAnimator.
        /// </summary>
        public static void TranslateTransformToAnimator(TranslateTransform transform, double x, double y, int durationMs, IEasingFunction ease, Action onComplete = null)
        {
            if (transform == null) return;
            var duration = TimeSpan.FromMilliseconds(durationMs);
            var animationX = new DoubleAnimation(x, duration) { EasingFunction = ease };
            var animationY = new DoubleAnimation(y, duration) { EasingFunction = ease };
            if (onComplete != null)
                animationY.Completed += (s, e) => onComplete();
            transform.BeginAnimation(TranslateTransform.XProperty, animationX);
            transform.BeginAnimation(TranslateTransform.YProperty, animationY);
        }

        /// <summary>
        /// Runs onAdd for every item in the collection now and for each item added later, onRemove
        /// for each item removed (a reset counts the previous items as removed). Disposing stops it.
        /// </summary>
        public static IDisposable ActOnEveryObject<T>(this ObservableCollection<T> collection, Action<T> onAdd, Action<T> onRemove)
        {
            var known = new List<T>(collection);
            foreach (var item in known)
                onAdd(item);

            NotifyCollectionChangedEventHandler handler = (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    foreach (var item in known)
                        onRemove(item);
                    known = new List<T>(collection);
                    foreach (var item in known)
                        onAdd(item);
                    return;
                }
                if (e.OldItems != null)
                {
                    foreach (var item in e.OldItems.Cast<T>())
                    {
                        known.Remove(item);
                        onRemove(item);
                    }
                }
                if (e.NewItems != null)
                {
                    foreach (var item in e.NewItems.Cast<T>())
                    {
                        known.Add(item);
                        onAdd(item);
                    }
                }
            };
            collection.CollectionChanged += handler;
            return Disposable.Create(() => collection.CollectionChanged -= handler);
        }
    }
}
