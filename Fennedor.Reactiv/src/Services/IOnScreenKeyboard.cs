/*
 * Declares the floating keyboard: SetOwnerAndKeyboardView attaches it to an element, and the other
 * calls show it, close it or release the owner; the flags choose whether focus is restored and
 * whether resetting also closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The floating on-screen keyboard as the Bootstrapper registers it (OnScreenKeyboardService).
    /// </summary>
    public interface IOnScreenKeyboard
    {
        void SetOwnerAndKeyboardView(FrameworkElement owner, bool isMainAppUIKeyboard = false, Popup keyboardView = null,
            Control previousTextBoxBaseWithFocus = null, FloatingKeyboardViewModel floatingKeyboardViewModel = null);
        void ShowKeyboard();
        void CloseKeyboard(bool restoreFocus = true);
        void ResetOwner(bool closeKeyboard = true, bool restoreFocus = false);
    }
}
