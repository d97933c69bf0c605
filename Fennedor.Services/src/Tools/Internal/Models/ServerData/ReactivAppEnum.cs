/*
 * Six app event kinds valued 0 to 5; UserListChanged is the default.
 */
namespace Fennedor.Services.Tools.Internal.Models.ServerData
{
    public enum ReactivAppEnum
    {
        UserListChanged,
        FileUploaded,
        DownloadFileList,
        NetworkChanged,
        TextUploaded,
        AutomationRequest,
    }
}
