/*
 * Contract exposing the ViewModelViewHost that hosts a library view.
 */
using System.Windows.Controls;

using Fennedor.Controls;

namespace Fennedor.Reactiv.Views
{
    public interface IPresentationSpaceView
    {
        ViewModelViewHost LibraryViewHost { get; }
    }
}
