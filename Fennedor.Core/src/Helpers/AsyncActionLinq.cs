/*
 * Holds a non-null async delegate and runs it either by blocking until it completes or as
 * fire-and-forget.
 */
using System;
using System.Threading.Tasks;

namespace Fennedor.Helpers
{
    public class AsyncActionLinq
    {
        private Func<Task> action;

        public AsyncActionLinq(Func<Task> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            this.action = action;
        }

        public void ExecuteAwaiter()
        {
            // Starting the delegate on the thread pool before blocking keeps its continuations off
            // the caller's synchronization context; GetResult rethrows the delegate's first
            // exception.
            Task.Run(async delegate
            {
                await action.Invoke();
            }).GetAwaiter().GetResult();
        }

        public async void ExecuteAsyncAwait()
        {
            await action.Invoke();
        }
    }
}
