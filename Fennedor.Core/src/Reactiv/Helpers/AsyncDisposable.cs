/*
 * Creates an IAsyncDisposable whose disposal delegate runs at most once; a lock guards the
 * disposed flag, and every DisposeAsync call after the first receives a ValueTask over the same
 * stored task.
 */
using System;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Helpers
{
    public static class AsyncDisposable
    {
        public static IAsyncDisposable Create(Func<ValueTask> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            object lockObj = new object();
            Task disposalTask = null;
            bool disposed = false;
            return new AsyncDisposableImpl(() =>
            {
                lock (lockObj)
                {
                    if (disposed)
                    {
                        return (disposalTask == null) ? default(ValueTask) : new ValueTask(disposalTask);
                    }
                    disposed = true;
                    // AsTask turns the one-shot ValueTask into a Task that any number of callers
                    // can await. If action throws synchronously, disposed is already true and
                    // disposalTask stays null, so the first call throws and later calls return a
                    // completed default ValueTask.
                    disposalTask = action().AsTask();
                }
                return new ValueTask(disposalTask);
            });
        }
    }

    internal class AsyncDisposableImpl : IAsyncDisposable
    {
        private readonly Func<ValueTask> action;

        public AsyncDisposableImpl(Func<ValueTask> action)
        {
            this.action = action;
        }

        public ValueTask DisposeAsync()
        {
            return action();
        }
    }
}
