/*
 * Represents a drive as a folder node with no behaviour of its own.
 */
namespace Fennedor.Reactiv.Models.FileIO
{
    public class DriveFSModel : FolderFSModel
    {
        public DriveFSModel()
            : base()
        { }
    }
}
