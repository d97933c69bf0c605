// Stand-in for MaterialDesignThemes' PopupBox: a plain content control (the app only derives MaterialPopUpEx from it and uses the focus events every control has).
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class PopupBox : ContentControl
    {
    }
}
