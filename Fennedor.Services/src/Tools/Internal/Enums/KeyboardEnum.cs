/*
 * Keyboard setting reads, writes and actions, valued 0 to 19 in order.
 */
namespace Fennedor.Services.Tools.Internal.Enums
{
    internal enum KeyboardEnum
    {
        CurrentIP_Get,
        CurrentIP_Set,
        EnableRemoteText_Get,
        EnableRemoteText_Set,
        EnableFileTransfer_Get,
        EnableFileTransfer_Set,
        EnableWebBrowsing_Get,
        EnableWebBrowsing_Set,
        EnableDownload_Get,
        EnableDownload_Set,
        /// <summary>
        /// Pairs are even/odd through EnableDownload; UserList_Get, 10, has no setter, so later
        /// pairs start odd.
        /// </summary>
        UserList_Get,
        Title_Get,
        Title_Set,
        CustomDisplayHostname_Get,
        CustomDisplayHostname_Set,
        KeyboardUrl_Get,
        Ping,
        DownloadList_Set,
        DownloadApprovedList_Set,
        ShowQRCode,
    }
}
