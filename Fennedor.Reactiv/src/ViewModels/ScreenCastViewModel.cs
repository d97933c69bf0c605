/*
 * Holds a cast background string on a ReactiveObject, raising change notifications only when the
 * value actually changes.
 */
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    public class ScreenCastViewModel : ReactiveObject
    {
        private string _CastBackground;

        public ScreenCastViewModel()
        {
        }

        public string CastBackground
        {
            get => this._CastBackground;
            set => this.RaiseAndSetIfChanged(ref this._CastBackground, value);
        }
    }
}
