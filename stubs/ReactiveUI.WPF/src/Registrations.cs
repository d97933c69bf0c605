// Stand-in for ReactiveUI.WPF's platform registrations. ReactiveUI's InitializeReactiveUI looks them up by
// name (ReactiveUI.Wpf.Registrations in the assembly ReactiveUI.Wpf, at its own version or above) and
// registers what they give: how a WPF view is activated (while it is loaded), how a dependency property of
// a view is observed (WhenAnyValue(x => x.ViewModel) on a view), the bool/Visibility binding converter, and
// the dispatcher as RxApp's main thread scheduler.
using System;
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using Splat;

[assembly: AssemblyVersion("20.1.0.0")]

namespace ReactiveUI.Wpf
{
    public class Registrations : IWantsToRegisterStuff
    {
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            registerFunction(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));
            registerFunction(() => new BooleanToVisibilityTypeConverter(), typeof(IBindingTypeConverter));

            if (!ModeDetector.InUnitTestRunner())
            {
                RxApp.MainThreadScheduler = new WaitForDispatcherScheduler(() => DispatcherScheduler.Current);
            }
        }
    }
}

namespace ReactiveUI
{
    /// <summary>
    /// A WPF view is active while it is loaded.
    /// </summary>
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (view is not FrameworkElement element)
            {
                return Observable.Empty<bool>();
            }

            var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => element.Loaded += h, h => element.Loaded -= h);
            var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(h => element.Unloaded += h, h => element.Unloaded -= h);
            return loaded.Select(_ => true).Merge(unloaded.Select(_ => false)).StartWith(element.IsLoaded).DistinctUntilChanged();
        }
    }

    /// <summary>
    /// Changes of a dependency property (found as the static field NameProperty of the type or a base type).
    /// </summary>
    public class DependencyObjectObservableForProperty : ICreatesObservableForProperty
    {
        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false)
        {
            return !beforeChanged && typeof(DependencyObject).IsAssignableFrom(type) && FindProperty(type, propertyName) != null ? 4 : 0;
        }

        public IObservable<IObservedChange<object, object>> GetNotificationForProperty(object sender, Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(FindProperty(sender.GetType(), propertyName), sender.GetType());
            return Observable.Create<IObservedChange<object, object>>(observer =>
            {
                EventHandler changed = (s, e) => observer.OnNext(new ObservedChange<object, object>(sender, expression, default));
                descriptor.AddValueChanged(sender, changed);
                return () => descriptor.RemoveValueChanged(sender, changed);
            });
        }

        private static DependencyProperty FindProperty(Type type, string propertyName)
        {
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field?.GetValue(null) is DependencyProperty property)
                {
                    return property;
                }
            }

            return null;
        }
    }
}
