using System;
using System.Reactive.Subjects;

namespace Fennedor.Reactiv
{
    public partial class OnScreenKeyboardService
    {
        private readonly Subject<bool> showKeyboardSubject = new Subject<bool>();

        /// <summary>
        /// True when the keyboard is shown, false when it is closed (ShowKeyboard/CloseKeyboard);
        /// the main window keeps the browser's keyboard mode in step with it.
        /// </summary>
        public IObservable<bool> ShowKeyboardObservable => showKeyboardSubject;
    }
}
