using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels.Dialogs.HelpDialogs;
using Splat;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Opens help, tutorial and what's-new pages: in the in-app help browser (IHelpBrowser) over
    /// the main window, or in the system browser. Callers may be on any thread.
    /// </summary>
    public class WebHelpLaunchService : IEnableLogger
    {
        /// <summary>
        /// Shows url (null: the help browser's start page). callbackAfterClose runs after the help
        /// browser has closed.
        /// </summary>
        public Task ShowHelp(string url, Action callbackAfterClose = null, bool openInSystemBrowser = false)
        {
            if (openInSystemBrowser && !string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex, $"Could not open {url} in the system browser");
                }
                callbackAfterClose?.Invoke();
                return Task.CompletedTask;
            }

            return UIThreadHelper.RunAsync(() =>
            {
                var browser = Locator.Current.GetService<IHelpBrowser>();
                if (browser == null)
                {
                    this.Log().Warn("No help browser registered");
                    callbackAfterClose?.Invoke();
                    return;
                }
                browser.ShowHelp(Application.Current?.MainWindow, url, callbackAfterClose);
            });
        }
    }
}
