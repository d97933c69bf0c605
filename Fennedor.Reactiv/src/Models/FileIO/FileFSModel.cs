/*
 * Represents a file node, created with file flags and both read and write permission set.
 */
using Fennedor.Reactiv.Enums;

namespace Fennedor.Reactiv.Models.FileIO
{
    public class FileFSModel : BaseFSModel
    {
        public FileFSModel()
            : base()
        {
            IsFile = true;
            // These permissions make CanEdit and CanDelete depend only on whether a Parent is set.
            FileSystemType = FileSystemTypeEnum.IsFile;
            HasReadPermission = true;
            HasWritePermission = true;
        }
    }
}
