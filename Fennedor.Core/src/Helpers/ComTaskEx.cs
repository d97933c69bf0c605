/*
 * Runs delegates on a ComTaskScheduler and lets the caller switch that scheduler between one with
 * no credentials and one built from user credentials and a logon type. Login checks a user name
 * and password against the domain, swaps in a scheduler carrying those credentials and disposes
 * the one it replaced. Logout swaps back to a scheduler with no credentials. Every Run and RunEx
 * overload forwards its delegate and arguments to whichever scheduler the field holds at the
 * moment of the call. Each swap happens under a write lock and sets LoggedIn to match, and
 * ComTaskLoginResult carries a login's outcome as a single error code.
 */
using SimpleImpersonation;
using System;
using System.Collections.Concurrent;
using System.DirectoryServices.AccountManagement;
using System.Net.NetworkInformation;
using System.Reactive.Joins;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Threading;

namespace Fennedor.Helpers
{
    /// <summary>
    /// A "Task" scheduler for COM calls
    /// </summary>
    public class ComTaskEx : IDisposable
    {
        /// <summary>
        /// Defaults to two threads per logical processor, for example 16 on an 8-processor machine.
        /// </summary>
        public ComTaskEx() : this(2 * Environment.ProcessorCount) { }

        /// <summary>
        /// Starts logged out with a scheduler that has no credentials. threadCount is passed on
        /// unchecked and reused for every scheduler a later Login or Logout creates.
        /// </summary>
        public ComTaskEx(int threadCount)
        {
            ThreadCount = threadCount;
            LoggedIn = false;
            lockObj = new ReaderWriterLockSlim();
            scheduler = new ComTaskScheduler(threadCount);
        }

        /// <summary>
        /// Fixed at construction, so each replacement scheduler gets this same count.
        /// </summary>
        public int ThreadCount { get; private set; }

        /// <summary>
        /// True after either Login overload succeeds and false again after Logout. It changes only
        /// under the write lock, together with the scheduler swap.
        /// </summary>
        public bool LoggedIn { get; private set; }

        public ComTaskLoginResult Login(string username, string password, LogonType logonType)
        {
            // Whitespace-only input counts as missing, so no domain lookup happens for it.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return new ComTaskLoginResult(ComTaskLoginError.MissingCredentials);
            }

            // DOMAIN\user is turned round to user@DOMAIN; its separator then stands right after
            // the user part, which may itself hold dots (first.last has no domain part).
            int slash = username.IndexOf('\\');
            if (slash > 0) username = username.Substring(slash + 1) + "@" + username.Substring(0, slash);
            username = username.Replace('\\', '.');
            // Worked example: CORP\a@b becomes a@b@CORP, and 8 - 4 - 1 = 3 points at the second
            // '@', the one added above, whereas IndexOf('@') would give 1. Without a backslash the
            // first '@' is used. A name with no '@' gives -1 and one starting with '@' gives 0,
            // and both skip the domain check and keep the name as it stands.
            int index = slash > 0 ? username.Length - slash - 1 : username.IndexOf('@');
            if (index > 0)
            {
                var domain = username.Substring(index + 1);
                var localDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // A blank local domain becomes null so that the comparison below fails. On a
                // machine with no domain name, every qualified user name is rejected as
                // InvalidDomain.
                if (string.IsNullOrWhiteSpace(localDomain)) localDomain = null;

                // The comparison is case-insensitive under the current culture, so corp and CORP
                // match.
                if (!domain.Equals(localDomain, StringComparison.CurrentCultureIgnoreCase))
                {
                    return new ComTaskLoginResult(ComTaskLoginError.InvalidDomain);
                }

                // From here on only the user part is used, for example alice from alice@CORP.
                username = username.Substring(0, index);
            }

            // Validation runs against a domain context. The context is disposed when this block
            // ends, which is after the swap below.
            using (var login = new PrincipalContext(ContextType.Domain))
            {
                // A false result gives SignInFailed, and no credentials object or scheduler is
                // created.
                if (login.ValidateCredentials(username, password) == false)
                {
                    return new ComTaskLoginResult(ComTaskLoginError.SignInFailed);
                }

                var credentials = new UserCredentials(username, password);
                ComTaskScheduler taskScheduler = null;

                // Only the field swap is inside the lock. The old scheduler is kept in a local and
                // disposed after the lock is released, so the write lock is held just for the
                // exchange.
                lockObj.EnterWriteLock();
                try
                {
                    taskScheduler = scheduler;
                    // The new scheduler gets the stripped user name, for example alice rather than
                    // CORP\alice.
                    scheduler = new ComTaskScheduler(credentials, logonType, ThreadCount);
                    LoggedIn = true;
                }
                finally { lockObj.ExitWriteLock(); }

                // The local is null only if the field had been cleared, as Dispose does.
                if (taskScheduler != null)
                {
                    taskScheduler.Dispose();
                }
            }

            return new ComTaskLoginResult(ComTaskLoginError.None);
        }

        /// <summary>
        /// Takes ready-made credentials and skips both the domain check and the validation done by
        /// the string overload. Any non-null value yields success and a new scheduler.
        /// </summary>
        public ComTaskLoginResult Login(UserCredentials credentials, LogonType logonType)
        {
            ComTaskScheduler taskScheduler = null;

            if (credentials == null)
            {
                return new ComTaskLoginResult(ComTaskLoginError.MissingCredentials);
            }

            lockObj.EnterWriteLock();
            try
            {
                taskScheduler = scheduler;
                scheduler = new ComTaskScheduler(credentials, logonType, ThreadCount);
                LoggedIn = true;
            }
            finally { lockObj.ExitWriteLock(); }

            if (taskScheduler != null)
            {
                taskScheduler.Dispose();
            }

            return new ComTaskLoginResult(ComTaskLoginError.None);
        }

        /// <summary>
        /// Replaces the current scheduler with a new credential-less one of the same thread count
        /// rather than leaving the field empty, so Run calls keep working after logout.
        /// </summary>
        public void Logout()
        {
            ComTaskScheduler taskScheduler = null;

            lockObj.EnterWriteLock();
            try
            {
                taskScheduler = scheduler;
                scheduler = new ComTaskScheduler(ThreadCount);
                LoggedIn = false;
            }
            finally { lockObj.ExitWriteLock(); }

            if (taskScheduler != null)
            {
                taskScheduler.Dispose();
            }
        }

        /// <summary>
        /// Runs the blocking Login on the thread pool. The returned task carries the same result,
        /// or any exception Login throws, for example from the domain lookup.
        /// </summary>
        public Task<ComTaskLoginResult> LoginAsync(string username, string password, LogonType logonType)
        {
            return Task.Run(() => { return Login(username, password, logonType); });
        }

        public Task<ComTaskLoginResult> LoginAsync(UserCredentials credentials, LogonType logonType)
        {
            return Task.Run(() => { return Login(credentials, logonType); });
        }

        public Task LogoutAsync()
        {
            return Task.Run(() => { Logout(); });
        }

        /// <summary>
        /// RunEx overloads pass a CancellationToken through to the scheduler, while Run overloads
        /// take none. Each call uses the scheduler current at that moment; after Dispose has set
        /// the field to null, a call throws NullReferenceException.
        /// </summary>
        public Task RunEx(Action action, CancellationToken token)
        {
            return scheduler.RunEx(action, token);
        }

        public Task Run(Action action)
        {
            return scheduler.Run(action);
        }

        /// <summary>
        /// Overloads with a result type return the scheduler's Task&lt;TResult&gt; as it is.
        /// </summary>
        public Task<TResult> RunEx<TResult>(Func<TResult> function, CancellationToken token)
        {
            return scheduler.RunEx(function, token);
        }

        public Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return scheduler.Run(function);
        }

        /// <summary>
        /// Func&lt;Task&gt; overloads take a delegate that itself returns a task. How that inner
        /// task relates to the returned one depends on the scheduler's matching overload.
        /// </summary>
        public Task RunEx(Func<Task> action, CancellationToken token)
        {
            return scheduler.RunEx(action, token);
        }

        public Task Run(Func<Task> action)
        {
            return scheduler.Run(action);
        }

        public Task<TResult> RunEx<TResult>(Func<Task<TResult>> function, CancellationToken token)
        {
            return scheduler.RunEx(function, token);
        }

        public Task<TResult> Run<TResult>(Func<Task<TResult>> function)
        {
            return scheduler.Run(function);
        }

        /// <summary>
        /// From here on, the same four delegate shapes repeat for one to five arguments: Action,
        /// Func, Func returning Task and Func returning Task&lt;TR&gt;. Each shape comes in a pair,
        /// with and without a token, and the arguments are passed on in the order given.
        /// </summary>
        public Task RunEx<T1>(Action<T1> action, T1 p1, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, token);
        }

        public Task Run<T1>(Action<T1> action, T1 p1)
        {
            return scheduler.Run(action, p1);
        }

        public Task<TR> RunEx<T1, TR>(Func<T1, TR> function, T1 p1, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, token);
        }

        public Task<TR> Run<T1, TR>(Func<T1, TR> function, T1 p1)
        {
            return scheduler.Run(function, p1);
        }

        public Task RunEx<T1>(Func<T1, Task> action, T1 p1, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, token);
        }

        public Task Run<T1>(Func<T1, Task> action, T1 p1)
        {
            return scheduler.Run(action, p1);
        }

        public Task<TR> RunEx<T1, TR>(Func<T1, Task<TR>> function, T1 p1, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, token);
        }

        public Task<TR> Run<T1, TR>(Func<T1, Task<TR>> function, T1 p1)
        {
            return scheduler.Run(function, p1);
        }

        public Task RunEx<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, p2, token);
        }

        public Task Run<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2)
        {
            return scheduler.Run(action, p1, p2);
        }

        public Task<TR> RunEx<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, p2, token);
        }

        public Task<TR> Run<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2)
        {
            return scheduler.Run(function, p1, p2);
        }

        public Task RunEx<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, p2, token);
        }

        public Task Run<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2)
        {
            return scheduler.RunEx(action, p1, p2);
        }

        public Task<TR> RunEx<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, p2, token);
        }

        public Task<TR> Run<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2)
        {
            return scheduler.Run(function, p1, p2);
        }

        public Task RunEx<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, p2, p3, token);
        }

        public Task Run<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3)
        {
            return scheduler.Run(action, p1, p2, p3);
        }

        public Task<TR> RunEx<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, p2, p3, token);
        }

        public Task<TR> Run<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3)
        {
            return scheduler.Run(function, p1, p2, p3);
        }

        public Task RunEx<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, p2, p3, token);
        }

        public Task Run<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3)
        {
            return scheduler.Run(action, p1, p2, p3);
        }

        public Task<TR> RunEx<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, p2, p3, token);
        }

        public Task<TR> Run<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3)
        {
            return scheduler.Run(function, p1, p2, p3);
        }

        public Task RunEx<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, p2, p3, p4, token);
        }

        public Task Run<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return scheduler.Run(action, p1, p2, p3, p4);
        }

        public Task<TR> RunEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, p2, p3, p4, token);
        }

        public Task<TR> Run<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return scheduler.Run(function, p1, p2, p3, p4);
        }

        public Task RunEx<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, p2, p3, p4, token);
        }

        public Task Run<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return scheduler.Run(action, p1, p2, p3, p4);
        }

        public Task<TR> RunEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, p2, p3, p4, token);
        }

        public Task<TR> Run<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return scheduler.Run(function, p1, p2, p3, p4);
        }

        public Task RunEx<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, p2, p3, p4, p5, token);
        }

        public Task Run<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return scheduler.Run(action, p1, p2, p3, p4, p5);
        }

        public Task<TR> RunEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, p2, p3, p4, p5, token);
        }

        public Task<TR> Run<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return scheduler.Run(function, p1, p2, p3, p4, p5);
        }

        public Task RunEx<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return scheduler.RunEx(action, p1, p2, p3, p4, p5, token);
        }

        public Task Run<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return scheduler.Run(action, p1, p2, p3, p4, p5);
        }

        public Task<TR> RunEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return scheduler.RunEx(function, p1, p2, p3, p4, p5, token);
        }

        /// <summary>
        /// Five arguments is the largest count offered. More values have to be packed into one
        /// object or captured by a closure passed to a zero-argument overload.
        /// </summary>
        public Task<TR> Run<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return scheduler.Run(function, p1, p2, p3, p4, p5);
        }

        /// <summary>
        /// Guards against a second Dispose and is never reset.
        /// </summary>
        private bool disposed = false;
        private ReaderWriterLockSlim lockObj;
        private ComTaskScheduler scheduler;

        /// <summary>
        /// With disposing false, as when called from the finalizer, nothing is touched, since the
        /// scheduler and lock may already have been finalized. With disposing true, both are
        /// released and their fields set to null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The scheduler is disposed first, then the lock; nothing in this method takes
                    // the lock.
                    scheduler?.Dispose();
                    scheduler = null;

                    lockObj?.Dispose();
                    lockObj = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~ComTaskEx()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Built only inside this assembly; callers read Error or the two flags derived from it.
    /// </summary>
    public struct ComTaskLoginResult
    {
        internal ComTaskLoginResult(ComTaskLoginError error)
        {
            Error = error;
        }

        public ComTaskLoginError Error { get; private set; }

        /// <summary>
        /// Successful and Failed are exact opposites, both derived from Error alone.
        /// </summary>
        public bool Successful { get { return Error == ComTaskLoginError.None; } }

        public bool Failed { get { return Error != ComTaskLoginError.None; } }
    }
}
