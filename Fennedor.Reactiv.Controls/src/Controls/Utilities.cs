using System;

namespace Fennedor.Reactiv.Controls
{
    public static class Utilities
    {
        /// <summary>
        /// Inserts an item at <paramref name="index"/> (clamped to the end) into the control's bound
        /// list, or its Items when nothing is bound; a view model takes the given z-index.
        /// </summary>
        public static void InsertItemInItemsControl(System.Windows.Controls.ItemsControl control, object item, int index, int zIndex)
        {
            if (item is Fennedor.Reactiv.ViewModels.MediaItemViewModel vm)
            {
                vm.ZIndex = zIndex;
            }
            if (control.ItemsSource is System.Collections.IList list)
            {
                list.Insert(Math.Min(index, list.Count), item);
            }
            else
            {
                control.Items.Insert(Math.Min(index, control.Items.Count), item);
            }
        }
    }
}
