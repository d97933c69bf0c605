/*
 * Code-behind for a drag-drop preview control: the constructor builds its visual tree from the
 * paired markup, and the class overrides the base class's drop-state handler.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls
{
    public partial class DragPreview : DragDropPreviewBase
    {
        public DragPreview()
        {
            InitializeComponent();
        }

        public override void StateChangedHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (DragPreview)d;
            var state = (DropState)e.NewValue;
        }
    }
}
