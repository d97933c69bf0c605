namespace Fennedor.Reactiv.Enums
{
    /// <summary>The kinds of user the suite signs in (AppInfo.SignedInUsers holds one slot per kind).</summary>
    public enum UserTypeEnum
    {
        Guest,
        Dropbox,
        Google,
        Microsoft,
        Network
    }

    /// <summary>The workspace lobby tab shown (AppInfo.CurrentWorkspaceTab).</summary>
    public enum WorkspaceTabEnum
    {
        Public,
        Private,
        Local,
        Remote,
        Marketplace,
        Online_MarketPlace
    }

    /// <summary>The library tab shown (AppInfo.CurrentLibraryTab, LibraryViewModel.LibraryTabs, the tab view models).</summary>
    public enum LibraryTabEnum
    {
        None,
        All,
        Files,
        Media,
        MediaTab,
        SharedMediaTab,
        Device,
        DeviceTab,
        Conference,
        ConferenceTab,
        Scribble,
        Whiteboard,
        MiraChat,
        RemoteControl,
        VizPileLogin
    }

    /// <summary>What a file-system node stands for (BaseFSModel.FileSystemType).</summary>
    public enum FileSystemTypeEnum
    {
        LocalDir,
        NetworkDir,
        CloudDir,
        CustomDir,
        Removable,
        LocalUserWebDrive,
        Folder,
        IsFile,
        IsFileLink
    }
}

namespace Fennedor.Reactiv
{
    /// <summary>The subscription kind of the licence plan (from ZoHoPlan.PlanCode; Undefined when unknown).</summary>
    public enum ZoHoPlanType
    {
        Undefined,
        Free,
        Trial,
        Weekly,
        Monthly,
        Yearly,
        Invoiced
    }
}

namespace Fennedor.Reactiv.Models
{
    /// <summary>Where the current workspace lives and whether it has to be checked in after editing.</summary>
    public enum MappedDriveType
    {
        Local,
        CloudNoCheckinRequired,
        CloudCheckinRequired
    }
}
