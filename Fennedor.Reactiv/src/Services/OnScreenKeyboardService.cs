using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Splat;
using System.Windows.Controls.Primitives;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Tracks which window or view owns the floating on-screen keyboard and opens or closes it
    /// through that owner's FloatingKeyboardViewModel. The main window registers itself once
    /// (isMainAppUIKeyboard); dialogs and settings pages take the keyboard over while they are
    /// loaded and hand it back to the main window with ResetOwner.
    /// </summary>
    public partial class OnScreenKeyboardService : IOnScreenKeyboard
    {
        private FrameworkElement mainOwner;
        private Popup mainKeyboardView;
        private FloatingKeyboardViewModel mainKeyboardViewModel;

        public FrameworkElement Owner { get; private set; }

        public Popup KeyboardView { get; private set; }

        public FloatingKeyboardViewModel KeyboardViewModel { get; private set; }

        /// <summary>
        /// The text box that had focus before the owner took the keyboard; focus returns to it
        /// when the keyboard closes.
        /// </summary>
        public Control PreviousTextBoxBaseWithFocus { get; private set; }

        public bool IsMainAppUIKeyboard { get; private set; }

        public void SetOwnerAndKeyboardView(FrameworkElement owner, bool isMainAppUIKeyboard = false, Popup keyboardView = null,
            Control previousTextBoxBaseWithFocus = null, FloatingKeyboardViewModel floatingKeyboardViewModel = null)
        {
            var viewModel = floatingKeyboardViewModel ?? keyboardView?.DataContext as FloatingKeyboardViewModel;

            if (isMainAppUIKeyboard)
            {
                mainOwner = owner;
                mainKeyboardView = keyboardView;
                mainKeyboardViewModel = viewModel;
            }

            // An owner without its own keyboard uses the main window's.
            Owner = owner;
            IsMainAppUIKeyboard = isMainAppUIKeyboard;
            KeyboardView = keyboardView ?? mainKeyboardView;
            KeyboardViewModel = viewModel ?? mainKeyboardViewModel;
            PreviousTextBoxBaseWithFocus = previousTextBoxBaseWithFocus;
        }

        /// <summary>
        /// Opens the keyboard tab of the pop-out keyboard (not the remote keyboard info), when the
        /// on-screen keyboard is enabled in the settings.
        /// </summary>
        public void ShowKeyboard()
        {
            var settings = Locator.Current.GetService<PlayerSettings>();
            if (settings != null && !settings.EnableOnScreenKeyboard)
                return;

            var vm = KeyboardViewModel;
            if (vm == null)
                return;

            vm.ShowRemoteKeyboardInfo = false;
            vm.ShowOnScreenKeyboardTab = true;
            vm.ShowPopOutKeyboard = true;
            showKeyboardSubject.OnNext(true);
        }

        /// <summary>
        /// Hides the pop-out keyboard. With restoreFocus the text box that had focus before gets
        /// it back.
        /// </summary>
        public void CloseKeyboard(bool restoreFocus = true)
        {
            var vm = KeyboardViewModel;
            if (vm != null)
            {
                vm.ShowPopOutKeyboard = false;
                vm.ShowOnScreenKeyboardTab = false;
            }

            showKeyboardSubject.OnNext(false);

            if (restoreFocus && PreviousTextBoxBaseWithFocus != null && PreviousTextBoxBaseWithFocus.IsVisible)
            {
                Keyboard.Focus(PreviousTextBoxBaseWithFocus);
            }
        }

        /// <summary>
        /// Gives the keyboard back to the main window. closeKeyboard hides it first (the default,
        /// so a view that unloads does not leave its keyboard up); restoreFocus is handed to
        /// CloseKeyboard.
        /// </summary>
        public void ResetOwner(bool closeKeyboard = true, bool restoreFocus = false)
        {
            if (closeKeyboard)
            {
                CloseKeyboard(restoreFocus);
            }

            Owner = mainOwner;
            IsMainAppUIKeyboard = mainOwner != null;
            KeyboardView = mainKeyboardView;
            KeyboardViewModel = mainKeyboardViewModel;
            PreviousTextBoxBaseWithFocus = null;
        }
    }
}
