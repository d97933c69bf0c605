/*
 * Tests FolderWatcher's static StartMonitoring and StopMonitoring against a fresh temp folder for
 * each test. xUnit builds a new instance per test, so the GUID-named folder is created in the
 * constructor, and Dispose removes both the monitoring and the folder. Waits on a
 * ManualResetEventSlim turn the callback into something a test can assert with a timeout.
 */
using System;
using System.IO;
using System.Threading;
using Fennedor.Reactiv.Helpers;
using Xunit;

namespace Fennedor.Tests.AppLibrary
{
    /// <summary>The library's folder watching (FolderWatcher): a file change in the watched folder calls back, until monitoring stops.</summary>
    public class FolderWatcherTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N"));

        public FolderWatcherTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            FolderWatcher.StopMonitoring(folder);
            // An IOException while deleting is swallowed so that cleanup never fails a test that
            // passed.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void NewFileInWatchedFolderCallsBack()
        {
            using (var called = new ManualResetEventSlim())
            {
                FolderWatcher.StartMonitoring(folder, () => called.Set());

                File.WriteAllText(Path.Combine(folder, "photo.png"), "x");

                // Ten seconds leaves room for slow change notification; no callback within that
                // time fails the test.
                Assert.True(called.Wait(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void StartsForOneFolderAtOnceWatchItOnce()
        {
            var errors = 0;
            // The barrier releases all eight threads together, so their StartMonitoring calls for
            // the same folder overlap as closely as possible.
            using (var start = new Barrier(8))
            {
                var threads = new Thread[8];
                for (int i = 0; i < threads.Length; i++)
                {
                    threads[i] = new Thread(() =>
                    {
                        start.SignalAndWait();
                        // An ArgumentException from any thread counts as a failure; the counter is
                        // shared across threads, hence Interlocked.
                        try { FolderWatcher.StartMonitoring(folder, () => { }); }
                        catch (ArgumentException) { Interlocked.Increment(ref errors); }
                    });
                    threads[i].Start();
                }
                foreach (var thread in threads) thread.Join();
            }

            Assert.Equal(0, errors);
        }

        [Fact]
        public void NoCallbackAfterStopMonitoring()
        {
            using (var called = new ManualResetEventSlim())
            {
                FolderWatcher.StartMonitoring(folder, () => called.Set());
                FolderWatcher.StopMonitoring(folder);

                File.WriteAllText(Path.Combine(folder, "photo.png"), "x");

                // Two seconds without a callback is taken as none; a longer wait would only slow
                // the suite.
                Assert.False(called.Wait(TimeSpan.FromSeconds(2)));
            }
        }
    }
}
