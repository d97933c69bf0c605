using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// If we are displaying a page with one or more button items, each item will be created from the
    /// same template in XAML. Since the item is an object either carrying an image or a video
    /// we need some vehicle to select which template to use.
    /// 
    /// The choice of XAML rendering, based on what the item is carrying, could be done
    /// either in the code-behind or in here in the selector class itself.
    /// 
    /// To keep to a code-behind-less MVVM style the selection is done in this class.
    /// </summary>
    public class ButtonItemTemplateSelector : DataTemplateSelector
    {

        /// <summary>
        /// Set from XAML and returned for ButtonTypes.ImageButton items.
        /// </summary>
        public DataTemplate ImageTemplate
        {
            get;
            set;
        }

        public DataTemplate VideoTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// Returns null for anything that is not a ButtonItemViewModel, and for a type that is
        /// neither image nor video. WPF then uses its default presentation for that item.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {

            var mediaItem = item as ButtonItemViewModel;

            if (mediaItem == null)
            {
                return null;
            }


            if (mediaItem.Type==ButtonTypes.ImageButton)
            {
                return ImageTemplate;
            }
            if (mediaItem.Type == ButtonTypes.VideoButton)
            {
                return VideoTemplate;
            }
            return null;
        }
    }
}
