/*
 * Checks that disposal runs the wrapped action exactly once, however many callers dispose, and
 * that each caller's task completes only when that single run finishes.
 */
using System.Threading.Tasks;
using Fennedor.Reactiv.Helpers;
using Xunit;

namespace Fennedor.Tests.FennedorCore
{
    // Fennedor.Core's AsyncDisposable (linked source), as the webcam view model uses it to stop a camera once.
    public class AsyncDisposableTests
    {
        [Fact]
        public async Task DisposeAsync_RunsActionOnce_AndEveryCallerAwaitsIt()
        {
            int runs = 0;
            var stopped = new TaskCompletionSource<bool>();
            // The action blocks on stopped, so both DisposeAsync calls below are made while the
            // first run is still in progress.
            var disposable = AsyncDisposable.Create(async () =>
            {
                runs++;
                await stopped.Task;
            });

            var first = disposable.DisposeAsync().AsTask();
            var second = disposable.DisposeAsync().AsTask();
            Assert.False(first.IsCompleted);
            Assert.False(second.IsCompleted);

            stopped.SetResult(true);
            await Task.WhenAll(first, second);
            // A third call after completion must not start the action again, which the final count
            // of runs confirms.
            await disposable.DisposeAsync();

            Assert.Equal(1, runs);
        }
    }
}
