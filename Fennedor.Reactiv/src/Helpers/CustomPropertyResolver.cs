using System;
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using ReactiveUI;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Lets WhenAnyValue/Bind observe WPF dependency properties (of controls and views), which
    /// raise no INotifyPropertyChanged: the change comes from the property's descriptor. The
    /// Bootstrapper registers it beside ReactiveUI's own resolvers; it bids only for dependency
    /// properties of DependencyObjects, after the change (a dependency property tells nothing before).
    /// </summary>
    public class CustomPropertyResolver : ICreatesObservableForProperty
    {
        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false)
        {
            if (beforeChanged || type == null || !typeof(DependencyObject).IsAssignableFrom(type))
                return 0;
            return FindDescriptor(type, propertyName) != null ? 6 : 0;
        }

        public IObservable<IObservedChange<object, object>> GetNotificationForProperty(object sender, Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
        {
            if (sender is not DependencyObject dependencyObject)
                throw new ArgumentException("Sender must be a DependencyObject.", nameof(sender));

            var descriptor = FindDescriptor(sender.GetType(), propertyName);
            if (descriptor == null)
                throw new ArgumentException($"{sender.GetType().FullName}.{propertyName} is not a dependency property.", nameof(propertyName));

            return Observable.Create<IObservedChange<object, object>>(observer =>
            {
                EventHandler handler = (s, e) => observer.OnNext(new ObservedChange<object, object>(sender, expression, default));
                descriptor.AddValueChanged(dependencyObject, handler);
                return Disposable.Create(() => descriptor.RemoveValueChanged(dependencyObject, handler));
            });
        }

        private static DependencyPropertyDescriptor FindDescriptor(Type type, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return null;
            return DependencyPropertyDescriptor.FromName(propertyName, type, type, true);
        }
    }
}
