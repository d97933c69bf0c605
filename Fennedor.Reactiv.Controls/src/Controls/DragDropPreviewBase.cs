using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Base of the preview that follows the finger while a library item is dragged onto the canvas
    /// (LibraryDragDrop, DragPreview); a change of <see cref="DropState"/> goes to
    /// <see cref="StateChangedHandler"/>.
    /// </summary>
    public class DragDropPreviewBase : UserControl
    {
        public static readonly DependencyProperty DropStateProperty = DependencyProperty.Register(
            nameof(DropState), typeof(DropState), typeof(DragDropPreviewBase),
            new PropertyMetadata(DropState.Invalid, (d, e) => ((DragDropPreviewBase)d).StateChangedHandler(d, e)));

        public DropState DropState
        {
            get => (DropState)GetValue(DropStateProperty);
            set => SetValue(DropStateProperty, value);
        }

        public virtual void StateChangedHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
