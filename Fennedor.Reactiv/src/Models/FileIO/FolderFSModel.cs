/*
 * Represents a folder node that adds nothing to BaseFSModel.
 */
namespace Fennedor.Reactiv.Models.FileIO
{
    public class FolderFSModel : BaseFSModel
    {
        public FolderFSModel()
            : base()
        { }
    }
}
