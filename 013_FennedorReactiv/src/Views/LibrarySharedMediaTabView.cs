namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Inherits all behaviour and layout from LibraryMediaTabView; adds nothing of its own.
    /// </summary>
    public class LibrarySharedMediaTabView : LibraryMediaTabView
    {
        public LibrarySharedMediaTabView()
        {
        }
    }
}
