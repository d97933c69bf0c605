/*
 * A ReactiveUI object that also names the result type its dialog yields.
 */
using ReactiveUI;

namespace Fennedor.Services
{
    public class ReactiveObject<TResult> : ReactiveUI.ReactiveObject, IReactiveObject<TResult>
    {
    }
}
