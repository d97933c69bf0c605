/*
 * Chooses between two icon templates for settings entries by each entry's IsCustomIcon flag: true
 * selects CustomIconTemplate and false selects PackIconTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;


namespace Fennedor.Reactiv.Views
{
    public class SettingsIconTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Both templates stay null until assigned, so an unassigned template means the matching
        /// entries get no template.
        /// </summary>
        public DataTemplate PackIconTemplate { get; set; }
        public DataTemplate CustomIconTemplate { get; set; }

        /// <summary>
        /// Items that are not SettingsSelectionBase get no template.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (!(item is SettingsSelectionBase settingsSelection))
                return null;

            if (settingsSelection.IsCustomIcon)
                return CustomIconTemplate;
            else
                return PackIconTemplate;
        }
    }
}
