/*
 * Declares the shared view-model enumerations for library tab visibility, the main icon kind, the
 * current screen, and the shell's states and triggers. ShellState is split into three numeric
 * bands: parent states from 0, leaf states from 100 and transition states from 1000, so a value's
 * band tells which kind of state it is.
 */
namespace Fennedor.Reactiv.ViewModels
{
    public enum LibraryState
    {
        Hide,
        ShowAllTabs,
        ShowConfTab,
        ShowNoTabs,
    }

    public enum MainIconType
    {
        Reactiv,
        Stage,
        Scribble,
        Pitch,
        Huddle,
        Web
    }

    /// <summary>
    /// The screen the shell shows, as the tour and help pages are picked for it.
    /// </summary>
    public enum AppContext
    {
        Launcher,
        Lobby,
        Stage,
        Scribble,
        Browser,
        PresentationVideoConferencing
    }

    /// <summary>
    /// The explicit starts keep the bands apart: Launcher, Lobby and Workspace are 0 to 2, the ten
    /// leaves run 100 to 109, and the thirty transitions run 1000 to 1029.
    /// </summary>
    public enum ShellState
    {
        // Parent, aggregate states
        Launcher,
        Lobby,
        Workspace,

        // Leaf states
        LauncherMain = 100,
        LauncherBrowser,
        LauncherHuddle,
        LobbyMain,
        LobbySpeech,
        WorkspaceBrowser,
        WorkspaceStage,
        WorkspaceScribble,
        WorkspaceHuddle,
        WorkspaceSpeech,

        // Transition states
        Transition_LauncherMain_LauncherBrowser = 1000,
        Transition_LauncherBrowser_LauncherMain,
        Transition_LauncherMain_LobbyMain_Via_Stage,
        Transition_LauncherMain_LobbyMain_Via_Scribble,
        Transition_LauncherMain_LauncherHuddle,
        Transition_LauncherMain_LobbySpeech,
        Transition_LauncherHuddle_LauncherMain_Via_Back,
        Transition_LauncherHuddle_LauncherMain_Via_Leave,
        Transition_LobbyMain_LauncherMain,
        Transition_LobbyMain_WorkspaceStage,
        Transition_LobbyMain_WorkspaceScribble,
        Transition_LobbySpeech_WorkspaceSpeech,
        Transition_LobbySpeech_LauncherMain,
        Transition_WorkspaceBrowser_WorkspaceStage,
        Transition_WorkspaceBrowser_WorkspaceScribble,
        Transition_WorkspaceBrowser_WorkspaceHuddle,
        Transition_WorkspaceBrowser_LobbyMain,
        Transition_WorkspaceStage_WorkspaceBrowser,
        Transition_WorkspaceStage_WorkspaceScribble,
        Transition_WorkspaceStage_WorkspaceHuddle,
        Transition_WorkspaceStage_LobbyMain,
        Transition_WorkspaceScribble_WorkspaceBrowser,
        Transition_WorkspaceScribble_WorkspaceStage,
        Transition_WorkspaceScribble_WorkspaceHuddle,
        Transition_WorkspaceScribble_LobbyMain,
        Transition_WorkspaceHuddle_WorkspaceBrowser,
        Transition_WorkspaceHuddle_WorkspaceStage,
        Transition_WorkspaceHuddle_WorkspaceScribble,
        Transition_WorkspaceHuddle_LobbyMain,
        Transition_WorkspaceSpeech_LobbySpeech
    }

    /// <summary>
    /// With no explicit values, Back is 0 and each later trigger counts up by one, so Cancel is 9.
    /// </summary>
    public enum ShellTrigger
    {
		Back,
		Select,
		Browser,
		Speech,
		Stage,
		Scribble,
        Huddle,
		Leave,
		Continue,
        Cancel
	};
}
