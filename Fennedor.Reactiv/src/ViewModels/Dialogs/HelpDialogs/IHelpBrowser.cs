using System;
using System.Windows;

namespace Fennedor.Reactiv.ViewModels.Dialogs.HelpDialogs
{
    /// <summary>
    /// The in-app help browser window (HelpBrowserDialog): shows a help page over its owner and
    /// calls back once it has closed.
    /// </summary>
    public interface IHelpBrowser
    {
        void ShowHelp(Window owner, string url = null, Action callbackAfterClose = null);
    }
}
