/*
 * Zero, the default, is Exception; OK is last, with value 5.
 */
namespace ShadowSense.Services
{
    public enum DataServiceState : byte
    {
        Exception,
        DirectoryNotFound,
        FileNotFound,
        InvalidFormat,
        Failure,
        OK,
    }
}
