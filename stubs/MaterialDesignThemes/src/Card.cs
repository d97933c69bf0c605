// Stand-in for MaterialDesignThemes' Card: a plain content control (the app only sets content, margin and padding).
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
    }
}
