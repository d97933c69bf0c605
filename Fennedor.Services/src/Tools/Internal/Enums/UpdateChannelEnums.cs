namespace Fennedor.Services.Tools.Internal.Enums
{
    /// <summary>
    /// Update channels of the IWB tray application; UpdaterHelper.IWBValues holds the settings of each.
    /// </summary>
    public enum IWBUpdateEnum
    {
        Release,
        Release_Internal,
        Release_Newline,
        Release_Internal_Newline,
        Release_Ralvirix,
        Release_Internal_Ralvirix,
        Release_FTI,
        Release_Internal_FTI,
        Release_WALL,
        Release_Internal_WALL,
    }

    /// <summary>
    /// Update channels of the PRO tray application; UpdaterHelper.PROValues holds the settings of each.
    /// </summary>
    public enum PROUpdateEnum
    {
        Release,
        Release_Internal,
        Release_Newline,
        Release_Internal_Newline,
        Release_Ralvirix,
        Release_Internal_Ralvirix,
        Release_FTI,
        Release_Internal_FTI,
    }
}
