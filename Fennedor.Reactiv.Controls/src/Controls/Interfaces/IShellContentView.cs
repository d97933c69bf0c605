/*
 * Contract exposing a shell view's scatter view, scribble sheet, stage, toolbar and root Grid.
 */
using System.Windows.Controls;

using Fennedor.Reactiv.Views;

namespace Fennedor.Reactiv.Controls.Interfaces
{
    public interface IShellContentView
    {
        ScatterView WebcamScatterView { get; }
        ScribbleSheet ScribbleSheet { get; }
        StageView StageView { get; }
        ToolbarView ToolbarView { get; }
        Grid LayoutRoot { get; }
    }
}
