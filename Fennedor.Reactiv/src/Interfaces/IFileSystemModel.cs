namespace Fennedor.Interfaces
{
    /// <summary>
    /// A node of the file browser's tree (BaseFSModel and its folder/file/drive kinds). No code
    /// uses the nodes through this interface; it only marks them.
    /// </summary>
    public interface IFileSystemModel
    {
    }
}
