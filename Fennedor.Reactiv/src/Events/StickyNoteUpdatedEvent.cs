/*
 * Message describing an updated sticky note: its view model, a background colour swatch, and
 * optional old and new paths that default to null. Unlike most messages here, every property has a
 * public setter, so subscribers can change it.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Events
{
        public class StickyNoteUpdatedEvent
        {
                public StickyNoteUpdatedEvent(StickyNoteViewModel viewmodel, ToolsViewModel.ColorSwatches bgColour, string oldPath = null, string newPath = null)
                {
                        ViewModel = viewmodel;
                        BackgroundColour = bgColour;
                        OldPath = oldPath;
                        NewPath = newPath;
                }

                public StickyNoteViewModel ViewModel { get; set; }

                public ToolsViewModel.ColorSwatches BackgroundColour { get; set; }

                public string OldPath { get; set; }

                public string NewPath { get; set; }
        }
}
