/*
 * Window-like splash contract: show, hide, close, a settable DataContext and the owning
 * Dispatcher.
 */
using System.Windows.Threading;

namespace Fennedor.Reactiv.Views
{
    public interface ISplashScreenView
    {
        void Show();

        void Hide();
        void Close();
        object DataContext { get; set; }
        Dispatcher Dispatcher { get; }
    }
}
