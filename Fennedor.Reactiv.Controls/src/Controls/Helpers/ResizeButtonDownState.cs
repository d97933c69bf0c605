/*
 * Which of eight resize handles is pressed; none and None are aliases sharing value 8, so either
 * compares equal.
 */
namespace Fennedor.Reactiv.Controls.Helpers
{
    public enum ResizeButtonDownState
    {
        topLeftAdornerIsDown,
        topRightAdornerIsDown,
        bottomLeftAdornerIsDown,
        bottomRightAdornerIsDown,
        centerLeftAdornerIsDown,
        centerRightAdornerIsDown,
        centerTopAdornerIsDown,
        centerBottomAdornerIsDown,
        none,
        None = none
    }
}
