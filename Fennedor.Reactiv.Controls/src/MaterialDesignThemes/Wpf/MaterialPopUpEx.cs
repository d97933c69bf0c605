using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using Fennedor.Helpers;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Raises Closing when focus leaves the window's focus scope entirely. It does not close
    /// itself.
    /// </summary>
    public class MaterialPopUpEx : PopupBox
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MaterialPopUpEx"/> class.
        /// </summary>
        public MaterialPopUpEx()
        {
            Loaded += MaterialPopUpEx_Loaded;

        }
        private Window window;
        /// <summary>
        /// Is called when [loaded].
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void MaterialPopUpEx_Loaded(object sender, RoutedEventArgs e)
        {
            // The window is looked up on Loaded because the visual tree is not connected earlier.
            // Focus handlers are attached only here.
            window = Util.GetVisualAncestor<Window>(this);
          this.LostFocus += MaterialPopUpEx_LostFocus;
          this.GotFocus += MaterialPopUpEx_GotFocus;
        }

        private void MaterialPopUpEx_GotFocus(object sender, RoutedEventArgs e)
        {
            var foc = FocusManager.GetFocusedElement(window);
        }

        /// <summary>
        /// Is called when [lost focus].
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void MaterialPopUpEx_LostFocus(object sender, RoutedEventArgs e)
        {
            // A null focused element means focus moved outside this window's focus scope. Moving
            // to another element in the window keeps the popup open.
            var foc = FocusManager.GetFocusedElement(window);
            if(foc is null)
              Closing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when [closing].
        /// </summary>
        public event EventHandler Closing;

    }
}
