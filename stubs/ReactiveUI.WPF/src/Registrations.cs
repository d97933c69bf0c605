// Stand-in for ReactiveUI.WPF's registrations, which ReactiveUI's InitializeReactiveUI looks up by name
// ("ReactiveUI.Wpf.Registrations" in the assembly ReactiveUI.Wpf of ReactiveUI's version): WPF view activation, and
// the dispatcher as RxApp's main thread scheduler.
using System;
using System.Reactive.Concurrency;
using Splat;

// ReactiveUI looks the registrations up at its own assembly version (20.1.0.0).
[assembly: System.Reflection.AssemblyVersion("20.1.0.0")]

namespace ReactiveUI.Wpf
{
    public class Registrations : IWantsToRegisterStuff
    {
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));

            if (!ModeDetector.InUnitTestRunner())
            {
                RxApp.MainThreadScheduler = new WaitForDispatcherScheduler(() => DispatcherScheduler.Current);
            }
        }
    }
}
