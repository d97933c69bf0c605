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
    /// LibraryViewModel shows a tab when LibraryTabs.HasFlag(tab.LibraryTab): each *Tab value holds its tab's bit.
    [System.Flags]
    public enum LibraryTabEnum
    {
        None = 0,
        All = Media | Device | Conference,
        Files = 1 << 3,
        Media = 1 << 0,
        MediaTab = Media | 1 << 4,
        SharedMediaTab = Media | 1 << 5,
        Device = 1 << 1,
        DeviceTab = Device | 1 << 6,
        Conference = 1 << 2,
        ConferenceTab = Conference | 1 << 7,
        Scribble = 1 << 8,
        Whiteboard = 1 << 9,
        MiraChat = 1 << 10,
        RemoteControl = 1 << 11,
        VizPileLogin = 1 << 12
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
