/*
 * Coordinates application exit: components register shutdown callbacks, and a shutdown request
 * awaits them one at a time in registration order, then closes the WPF application on its
 * dispatcher. Synchronous callbacks are wrapped in tasks so both kinds share one list. In kiosk
 * mode every request except PauseKioskMode is refused with an informational message box and
 * nothing else happens.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Splat;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Helpers;
using Fennedor.Services;

namespace Fennedor.Reactiv.Services
{
    public class ApplicationShutdownService : IApplicationShutdownService, IDisposable
    {
        /// <summary>
        /// Entries are never removed, so adding the same callback twice makes it run twice.
        /// </summary>
        private List<Func<ShutdownState, Task>> exitActions = new List<Func<ShutdownState, Task>>();

        public bool IsShuttingDown { get; private set; }

        public int IShellViewModel { get; private set; }

        public ApplicationShutdownService()
        {

        }

        public void RegisterShutdownCallbackAsync(Func<ShutdownState, Task> callback)
        {
            exitActions.Add(callback);
        }

        public void RegisterShutdownCallback(Action<ShutdownState> callback)
        {
            // Task.Run moves the synchronous callback onto the thread pool, and awaiting the
            // returned task in RequestShutDown waits for it to finish.
            exitActions.Add((state) => Task.Run(() => callback(state)));
        }

        public async void RequestShutDown(ShutdownState state = ShutdownState.Normal)
        {
            if (AppInfo.Instance.IsInKioskMode && state != ShutdownState.PauseKioskMode)
            {
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                     LocalizationProviderHelper.GetLocalizedValue<string>("System_KioskMode_ToggleText"),
                     StandardMessageBoxButton.OK,
                     StandardMessageBoxImage.Information,
                     true);
                
                return;
            }

            Locator.Current.GetService<IShellContentViewModel>().QueueIsBusy(this,
                                                null,
                                                0.5);
            // Set before any callback runs so callbacks can see that shutdown is under way;
            // nothing here resets it.
            IsShuttingDown = true;
            // One throwing callback ends the loop: later callbacks are skipped, the exception is
            // logged, and the application still shuts down.
            try
            {
                foreach (var exitAction in exitActions)
                    await exitAction.Invoke(state);
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, ex.Message, nameof(RequestShutDown));
            }

            // Invoke marshals Shutdown onto the UI thread, because this method may be called from,
            // or resume on, another thread.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }

        public void Dispose()
        {
        }
    }
}
