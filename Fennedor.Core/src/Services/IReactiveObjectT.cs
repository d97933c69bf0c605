using ReactiveUI;

namespace Fennedor.Services
{
    /// <summary>
    /// A view model shown as a dialog whose result is of type TResult. The type argument is how the
    /// dialog services work out the result type (and the abort result) of a dialog.
    /// </summary>
    public interface IReactiveObject<TResult> : IReactiveObject
    {
    }
}
