namespace Fennedor.Reactiv.Enums
{
    /// <summary>
    /// The screen (tour context) the side navigation's help button opens the tutorial for
    /// (LeftSideNavViewModel.SetTourContext / HelpCommand).
    /// </summary>
    public enum ToursEnum
    {
        Home,
        Lobby,
        Stage,
        Scribble,
        Speech,
        SpeechLobby,
        HomePage_1,
        STAGE_Lobby_1,
        SCRIBBLE_Lobby_1,
        STAGE_Workspace_1,
        SCRIBBLE_Workspace_1,
        PITCH_Workspace_1,
        PITCH_Workspace_2,
        BgEditor_1,
        PITCH_Lobby_General,
        PITCH_Lobby_1,
        PITCH_Lobby_2,
        PITCH_Lobby_3,
        AVCaptureDialogSettings_1,
        CameraDialogSettings_1,
        LibrarySharedMedia,
        LibraryDevices,
        LibraryCameras,
    }
}
