// Stand-in for ReactiveUI.Events.WPF: element.Events() gives the element's events as observables (only the events
// the app's code observes). Each observable subscribes to the WPF event on subscription and unsubscribes on dispose.
using System;
using System.Reactive.Linq;
using System.Windows.Input;

namespace System.Windows
{
    public static class EventExtensions
    {
        public static RxFrameworkElementEvents Events(this FrameworkElement item)
        {
            return new RxFrameworkElementEvents(item);
        }
    }

    public class RxFrameworkElementEvents
    {
        private readonly FrameworkElement data;

        public RxFrameworkElementEvents(FrameworkElement data)
        {
            this.data = data;
        }

        public IObservable<DependencyPropertyChangedEventArgs> DataContextChanged =>
            Observable.FromEvent<DependencyPropertyChangedEventHandler, DependencyPropertyChangedEventArgs>(
                handler => (sender, e) => handler(e),
                h => data.DataContextChanged += h,
                h => data.DataContextChanged -= h);

        public IObservable<SizeChangedEventArgs> SizeChanged =>
            Observable.FromEvent<SizeChangedEventHandler, SizeChangedEventArgs>(
                handler => (sender, e) => handler(e),
                h => data.SizeChanged += h,
                h => data.SizeChanged -= h);

        public IObservable<KeyEventArgs> KeyUp =>
            Observable.FromEvent<KeyEventHandler, KeyEventArgs>(
                handler => (sender, e) => handler(e),
                h => data.KeyUp += h,
                h => data.KeyUp -= h);

        public IObservable<KeyEventArgs> PreviewKeyDown =>
            Observable.FromEvent<KeyEventHandler, KeyEventArgs>(
                handler => (sender, e) => handler(e),
                h => data.PreviewKeyDown += h,
                h => data.PreviewKeyDown -= h);
    }
}

// The app imports this namespace (where the events live in the library) without naming a type from it.
namespace ReactiveUI.Events
{
    internal static class NamespaceMarker
    {
    }
}
