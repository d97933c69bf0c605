using System;
using System.Threading.Tasks;
using Splat;

namespace Fennedor.Helpers
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets a task run on without awaiting it; a fault is logged instead of going unobserved.
        /// </summary>
        public static void Forget(this Task task)
        {
            task?.ContinueWith(t => LogHost.Default.Error(t.Exception, "Unawaited task failed"), TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
