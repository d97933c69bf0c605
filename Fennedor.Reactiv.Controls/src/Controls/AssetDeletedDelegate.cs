/*
 * Declares a stroke-completed event handler signature and a generic parameterless value-returning
 * delegate.
 */
namespace Fennedor.Reactiv.Controls
{
    public delegate void ReactivInkCanvasStrokeCompletedHandler(object sender, ReactivInkCanvasStrokeCompletedArgs e);


    public delegate T Read<T>();
}
