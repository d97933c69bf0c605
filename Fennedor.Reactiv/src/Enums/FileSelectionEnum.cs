namespace Fennedor.Reactiv.Enums
{
    /// <summary>
    /// What a file dialog lets the user choose: the picker (ReactivFilePickerViewModel) uses
    /// Folder, SingleFile and MultiFile; the explorer panel (FileExplorerPanelView) uses the
    /// Select* modes, Blank being browse only.
    /// </summary>
    public enum FileSelectionEnum
    {
        Blank,
        Folder,
        SingleFile,
        MultiFile,
        SelectSingleFolder,
        SelectSingleFile,
        SelectFiles,
        SelectFilesWithOneFolder,
    }
}
