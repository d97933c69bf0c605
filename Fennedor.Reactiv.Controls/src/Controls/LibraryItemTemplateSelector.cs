/*
 * Picks which of eight XAML-assigned data templates renders a library item by checking the item's
 * exact runtime type against view-model classes in turn.
 */
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls
{
    public class LibraryItemTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each template property stays null until assigned, so a matched type whose template was
        /// never set also yields null.
        /// </summary>
        public DataTemplate FolderTemplate { get; set; }
        public DataTemplate ImageTemplate { get; set; }
        public DataTemplate VideoTemplate { get; set; }
        public DataTemplate DocumentTemplate { get; set; }
        public DataTemplate SpreadsheetTemplate { get; set; }
        public DataTemplate WebTemplate { get; set; }
        public DataTemplate StickyNoteTemplate { get; set; }
        public DataTemplate SyncingItemTemplate { get; set; }

        /// <summary>
        /// item must be non-null because GetType is called on it directly.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Returns a template based on the type of ViewModel in an item. 
            if (item.GetType() == typeof(FolderViewModel))
                return FolderTemplate;
            // Exact type equality is used, so a subclass of any listed view model matches none of
            // these checks and reaches the final null.
            if (item.GetType() == typeof(ImageViewModel))
                return ImageTemplate;
            if (item.GetType() == typeof(VideoItemViewModel))
                return VideoTemplate;
            if (item.GetType() == typeof(DocumentViewModel))
                return DocumentTemplate;
            if (item.GetType() == typeof(SpreadsheetViewModel))
                return SpreadsheetTemplate;
            if (item.GetType() == typeof(WebViewModel))
                return WebTemplate;
            if (item.GetType() == typeof(StickyNoteViewModel))
                return StickyNoteTemplate;
            if (item.GetType() == typeof(SyncingMediaItemViewModel))
                return SyncingItemTemplate;

            // Reached for any unlisted type; container is never consulted.
            return null;
        }
    }
}
