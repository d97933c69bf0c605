/*
 * A radio button that unchecks when clicked while checked, going to null instead of false when
 * IsThreeState is set.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls
{
    public class ToggleRadioButton : RadioButton
    {
        protected override void OnToggle()
        {
            if (IsChecked == true)
                IsChecked = IsThreeState ? (bool?)null : false;
            else
                IsChecked = true;
        }
    }
}
