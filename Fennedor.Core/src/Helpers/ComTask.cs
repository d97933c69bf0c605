/*
 * Exposes one process-wide ComTaskEx through static members, so callers can log in, log out and
 * run delegates without holding a reference to it. Every method, and LoggedIn, forwards straight
 * to that shared object, which is created on first use from DefaultThreadCount. Login state read
 * through LoggedIn and the delegates given to Run or RunEx therefore all go to that one object.
 * The run overloads pair a plain form and a cancellable form for each delegate shape, covering
 * synchronous and Task-returning delegates with zero to five arguments, which are passed through
 * unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup.Localizer;
using NLog;
using SimpleImpersonation;

namespace Fennedor.Helpers
{
    public static class ComTask
    {
        /// <summary>
        /// The factory reads DefaultThreadCount only when the first member that touches Instance
        /// runs, so a different count must be set before any login or run call; later changes are
        /// ignored. ExecutionAndPublication lets only one thread run the factory even when several
        /// first calls race. If the constructor throws, Lazy caches that exception and rethrows it
        /// on every later access.
        /// </summary>
        private static Lazy<ComTaskEx> instance = new Lazy<ComTaskEx>(() => new ComTaskEx(DefaultThreadCount), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Computed once at type initialization as twice Environment.ProcessorCount, so on an
        /// 8-processor machine it is 16. Setting it has no effect once Instance has been created.
        /// </summary>
        public static int DefaultThreadCount { get; set; } = 2 * Environment.ProcessorCount;

        /// <summary>
        /// Every forwarding member goes through this property, so whichever one is called first
        /// triggers creation of the shared object.
        /// </summary>
        private static ComTaskEx Instance => instance.Value;

        /// <summary>
        /// Reading this also creates the shared object if nothing else has done so yet.
        /// </summary>
        public static bool LoggedIn => Instance.LoggedIn;

        /// <summary>
        /// Login and Logout go to the same shared object that every caller uses; this class keeps
        /// no per-caller login state of its own.
        /// </summary>
        public static ComTaskLoginResult Login(string username, string password, LogonType logonType)
        {
            return Instance.Login(username, password, logonType);
        }

        /// <summary>
        /// Same as the string overload, but the credentials arrive as one UserCredentials value;
        /// both overloads take a LogonType from SimpleImpersonation.
        /// </summary>
        public static ComTaskLoginResult Login(UserCredentials credentials, LogonType logonType)
        {
            return Instance.Login(credentials, logonType);
        }

        /// <summary>
        /// There is no LoggedIn check here, so the shared object decides what happens on a logout
        /// without a prior login.
        /// </summary>
        public static void Logout()
        {
            Instance.Logout();
        }

        /// <summary>
        /// The async forms return the shared object's task as is, without awaiting it, so this
        /// class adds no extra state machine. A failure while creating the shared object is thrown
        /// directly rather than through the returned task.
        /// </summary>
        public static Task<ComTaskLoginResult> LoginAsync(string username, string password, LogonType logonType)
        {
            return Instance.LoginAsync(username, password, logonType);
        }

        public static Task<ComTaskLoginResult> LoginAsync(UserCredentials credentials, LogonType logonType)
        {
            return Instance.LoginAsync(credentials, logonType);
        }

        public static Task LogoutAsync()
        {
            return Instance.LogoutAsync();
        }


        /// <summary>
        /// Each delegate shape has a RunEx form that takes a CancellationToken and a Run form that
        /// does not. Both pass the delegate and the token through untouched, so how cancellation is
        /// honoured is up to the shared object.
        /// </summary>
        public static Task RunEx(Action action, CancellationToken token)
        {
            return Instance.RunEx(action, token);
        }

        public static Task Run(Action action)
        {
            return Instance.Run(action);
        }

        public static Task<TResult> RunEx<TResult>(Func<TResult> function, CancellationToken token)
        {
            return Instance.RunEx(function, token);
        }

        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Instance.Run(function);
        }

        /// <summary>
        /// For an async lambda, C# picks this Func&lt;Task&gt; overload over the Action one. The
        /// lambda's own Task therefore reaches the shared object, instead of the lambda being
        /// treated as async void.
        /// </summary>
        public static Task RunEx(Func<Task> action, CancellationToken token)
        {
            return Instance.RunEx(action, token);
        }

        public static Task Run(Func<Task> action)
        {
            return Instance.Run(action);
        }

        /// <summary>
        /// The same preference applies here: an async lambda returning a value binds to
        /// Func&lt;Task&lt;TResult&gt;&gt; as the more specific signature. For a lambda returning
        /// an int, TResult is int rather than Task&lt;int&gt;.
        /// </summary>
        public static Task<TResult> RunEx<TResult>(Func<Task<TResult>> function, CancellationToken token)
        {
            return Instance.RunEx(function, token);
        }

        public static Task<TResult> Run<TResult>(Func<Task<TResult>> function)
        {
            return Instance.Run(function);
        }

        /// <summary>
        /// From here the overloads add one to five arguments. Each argument is evaluated when Run
        /// or RunEx is called and is handed over alongside the delegate, so the caller needs no
        /// capturing closure.
        /// </summary>
        public static Task RunEx<T1>(Action<T1> action, T1 p1, CancellationToken token)
        {
            return Instance.RunEx(action, p1, token);
        }

        public static Task Run<T1>(Action<T1> action, T1 p1)
        {
            return Instance.Run(action, p1);
        }

        public static Task<TR> RunEx<T1, TR>(Func<T1, TR> function, T1 p1, CancellationToken token)
        {
            return Instance.RunEx(function, p1, token);
        }

        public static Task<TR> Run<T1, TR>(Func<T1, TR> function, T1 p1)
        {
            return Instance.Run(function, p1);
        }


        /// <summary>
        /// This is the one-argument form of the Func&lt;Task&gt; shape, so an async lambda taking
        /// one parameter lands here rather than on the Action&lt;T1&gt; overload.
        /// </summary>
        public static Task RunEx<T1>(Func<T1, Task> action, T1 p1, CancellationToken token)
        {
            return Instance.RunEx(action, p1, token);
        }

        public static Task Run<T1>(Func<T1, Task> action, T1 p1)
        {
            return Instance.Run(action, p1);
        }

        /// <summary>
        /// For an async one-argument lambda, TR is the awaited value, following the same rule as
        /// the zero-argument Func&lt;Task&lt;TResult&gt;&gt; form.
        /// </summary>
        public static Task<TR> RunEx<T1, TR>(Func<T1, Task<TR>> function, T1 p1, CancellationToken token)
        {
            return Instance.RunEx(function, p1, token);
        }

        public static Task<TR> Run<T1, TR>(Func<T1, Task<TR>> function, T1 p1)
        {
            return Instance.Run(function, p1);
        }


        /// <summary>
        /// The two-argument group repeats the same four shapes: Action, Func, Func returning Task,
        /// and Func returning Task&lt;TR&gt;.
        /// </summary>
        public static Task RunEx<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2, CancellationToken token)
        {
            return Instance.RunEx(action, p1, p2, token);
        }

        public static Task Run<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2)
        {
            return Instance.Run(action, p1, p2);
        }

        public static Task<TR> RunEx<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2, CancellationToken token)
        {
            return Instance.RunEx(function, p1, p2, token);
        }

        public static Task<TR> Run<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2)
        {
            return Instance.Run(function, p1, p2);
        }

        public static Task RunEx<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2, CancellationToken token)
        {
            return Instance.RunEx(action, p1, p2, token);
        }

        public static Task Run<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2)
        {
            return Instance.Run(action, p1, p2);
        }

        public static Task<TR> RunEx<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2, CancellationToken token)
        {
            return Instance.RunEx(function, p1, p2, token);
        }

        public static Task<TR> Run<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2)
        {
            return Instance.Run(function, p1, p2);
        }


        /// <summary>
        /// The three-argument group keeps the argument order p1, p2, p3 exactly as the delegate's
        /// parameters, with the token always last in RunEx.
        /// </summary>
        public static Task RunEx<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return Instance.RunEx(action, p1, p2, p3, token);
        }

        public static Task Run<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3)
        {
            return Instance.Run(action, p1, p2, p3);
        }

        public static Task<TR> RunEx<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return Instance.RunEx(function, p1, p2, p3, token);
        }

        public static Task<TR> Run<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3)
        {
            return Instance.Run(function, p1, p2, p3);
        }


        public static Task RunEx<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return Instance.RunEx(action, p1, p2, p3, token);
        }

        public static Task Run<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3)
        {
            return Instance.Run(action, p1, p2, p3);
        }

        public static Task<TR> RunEx<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return Instance.RunEx(function, p1, p2, p3, token);
        }

        public static Task<TR> Run<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3)
        {
            return Instance.Run(function, p1, p2, p3);
        }


        /// <summary>
        /// The four-argument group follows the same plain and cancellable pairing as the groups
        /// above.
        /// </summary>
        public static Task RunEx<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return Instance.RunEx(action, p1, p2, p3, p4, token);
        }

        public static Task Run<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return Instance.Run(action, p1, p2, p3, p4);
        }

        public static Task<TR> RunEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return Instance.RunEx(function, p1, p2, p3, p4, token);
        }

        public static Task<TR> Run<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return Instance.Run(function, p1, p2, p3, p4);
        }


        public static Task RunEx<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return Instance.RunEx(action, p1, p2, p3, p4, token);
        }

        public static Task Run<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return Instance.Run(action, p1, p2, p3, p4);
        }

        public static Task<TR> RunEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return Instance.RunEx(function, p1, p2, p3, p4, token);
        }

        public static Task<TR> Run<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return Instance.Run(function, p1, p2, p3, p4);
        }


        /// <summary>
        /// The five-argument overloads are the largest offered. A delegate needing more arguments
        /// has to be wrapped in a lambda that captures the extras and passed to a smaller form.
        /// </summary>
        public static Task RunEx<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return Instance.RunEx(action, p1, p2, p3, p4, p5, token);
        }

        public static Task Run<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return Instance.Run(action, p1, p2, p3, p4, p5);
        }

        public static Task<TR> RunEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return Instance.RunEx(function, p1, p2, p3, p4, p5, token);
        }

        public static Task<TR> Run<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return Instance.Run(function, p1, p2, p3, p4, p5);
        }


        public static Task RunEx<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return Instance.RunEx(action, p1, p2, p3, p4, p5, token);
        }

        public static Task Run<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return Instance.Run(action, p1, p2, p3, p4, p5);
        }

        public static Task<TR> RunEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return Instance.RunEx(function, p1, p2, p3, p4, p5, token);
        }

        /// <summary>
        /// This is the last pairing in the pattern: the plain form for a five-argument delegate
        /// returning Task&lt;TR&gt;, where TR is the awaited value, as in the zero-argument form.
        /// </summary>
        public static Task<TR> Run<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return Instance.Run(function, p1, p2, p3, p4, p5);
        }
    }
}
