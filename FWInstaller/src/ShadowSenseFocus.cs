/*
 * Saves the element that has keyboard focus, then later activates the main window and gives focus
 * back to that element. Both steps run through UIThreadHelper.Run, and Restore clears the saved
 * element afterwards.
 */
using Fennedor.Helpers;
using ShadowSense.Services;
using System.Windows;
using System.Windows.Input;

namespace FWInstaller
{
  internal class ShadowSenseFocus : IShadowSenseFocus
  {
    public void Save()
    {
      UIThreadHelper.Run(() => { keyboardFocus = Keyboard.FocusedElement; });
    }

    public void Restore()
    {
      UIThreadHelper.Run(() =>
      {
        var mainWindow = Application.Current?.MainWindow;
        if (mainWindow != null) { mainWindow.Activate(); }
        if (keyboardFocus != null && Keyboard.FocusedElement != keyboardFocus) { Keyboard.Focus(keyboardFocus); }
        keyboardFocus = null;
      });
    }

    private IInputElement keyboardFocus;
  }
}
