using System.Windows;
using System.Windows.Input;
using Fennedor.Input.Utility;
using Splat;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// What the content handler of ScatterViewItem (PART_Content.Loaded) uses for a document read in a
    /// FlowDocumentReader: the app settings, the reader's scroll viewer, and moving the item versus
    /// scrolling the reader.
    /// </summary>
    public partial class ScatterViewItem
    {
        private static PlayerSettings Settings => Locator.Current.GetService<PlayerSettings>();

        /// <summary>The first element of type T inside parent.</summary>
        private T GetVisualChild<T>(DependencyObject parent) where T : DependencyObject => parent.FindChild<T>();

        /// <summary>A press on the reader's scroll bar scrolls the document: the item stops moving until the press ends.</summary>
        private void initScrollFlowDocument()
        {
            IsManipulationEnabled = false;
            MouseButtonEventHandler released = null;
            released = (s, e) =>
            {
                PreviewMouseLeftButtonUp -= released;
                IsManipulationEnabled = true;
            };
            PreviewMouseLeftButtonUp += released;
        }

        /// <summary>The zoomed reader is open in the annotation sheet: the item moves again.</summary>
        private void messageSent()
        {
            IsManipulationEnabled = true;
        }
    }
}
