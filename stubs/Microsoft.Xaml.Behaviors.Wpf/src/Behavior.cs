// Stand-in for Microsoft.Xaml.Behaviors.Wpf: Behavior/Behavior<T> attached to an element through
// Interaction.Behaviors (or Attach), calling OnAttached/OnDetaching.
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Behavior holds one associated DependencyObject. Attach accepts it only while nothing is
    /// attached and only if it is of the type given by Behavior&lt;T&gt;, then calls OnAttached.
    /// Detach calls OnDetaching before clearing it. Interaction.GetBehaviors creates one
    /// BehaviorCollection per element on first use and attaches it. After that, adding or removing
    /// items attaches or detaches each behavior through CollectionChanged.
    /// </summary>
    public abstract class Behavior : Animatable
    {
        private readonly Type associatedType;

        internal Behavior(Type associatedType)
        {
            this.associatedType = associatedType;
        }

        protected DependencyObject AssociatedObjectCore { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == AssociatedObjectCore) return;
            if (AssociatedObjectCore != null) throw new InvalidOperationException("Behavior is already attached.");
            if (dependencyObject != null && !associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"Behavior can only be attached to {associatedType.Name}.");
            AssociatedObjectCore = dependencyObject;
            if (dependencyObject != null) OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObjectCore == null) return;
            OnDetaching();
            AssociatedObjectCore = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior()
            : base(typeof(T))
        {
        }

        protected T AssociatedObject => (T)AssociatedObjectCore;
    }

    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private DependencyObject owner;

        internal BehaviorCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnChanged;
        }

        internal void AttachTo(DependencyObject associatedObject)
        {
            owner = associatedObject;
            foreach (var behavior in this) behavior.Attach(owner);
        }

        private void OnChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (owner == null) return;
            if (e.OldItems != null) foreach (Behavior b in e.OldItems) b.Detach();
            if (e.NewItems != null) foreach (Behavior b in e.NewItems) b.Attach(owner);
        }

        protected override Freezable CreateInstanceCore() => new BehaviorCollection();
    }

    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new FrameworkPropertyMetadata(null));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
                behaviors.AttachTo(obj);
            }
            return behaviors;
        }
    }
}
