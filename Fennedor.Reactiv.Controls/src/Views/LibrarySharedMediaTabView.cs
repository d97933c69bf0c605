/*
 * Lets the inherited media tab view serve as a ReactiveUI view for the shared-media view model.
 */
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    public class LibrarySharedMediaTabView : LibraryMediaTabView, IViewFor<LibrarySharedMediaTabViewModel>
    {
        public LibrarySharedMediaTabView()
        {
        }

        LibrarySharedMediaTabViewModel IViewFor<LibrarySharedMediaTabViewModel>.ViewModel
        {
            // The as cast returns null when the stored view model is another type.
            get => ViewModel as LibrarySharedMediaTabViewModel;
            set => ViewModel = value;
        }
    }
}
