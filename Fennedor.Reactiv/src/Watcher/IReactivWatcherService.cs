using System;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Watcher
{
    /// <summary>
    /// Watches folders for file changes (one watcher per drive) and reports drives being inserted
    /// or removed. Implemented by ReactivWatcherService.
    /// </summary>
    public interface IReactivWatcherService : IDisposable
    {
        IObservable<string> DriveInserted { get; }

        IObservable<string> DriveRemoved { get; }

        /// <summary>Calls processChange for each change under folderPath until the result is disposed; null for a blank path.</summary>
        IDisposable ProcessChange(string folderPath, Action<ReactivWatcherChange> processChange);

        Task<IDisposable> ProcessChangeAsync(string folderPath, Action<ReactivWatcherChange> processChange);
    }
}
