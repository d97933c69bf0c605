namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The online help pages WebHelpLaunchService.ShowHelp opens for each screen (same help site as
    /// the launcher's tutorials link).
    /// </summary>
    public static class WebpageTutorialURLs
    {
        private const string Tutorials = "https://help.example/docs/tutorials/";

        public const string HomePage = "https://help.example/";
        public const string STAGE_Lobby = Tutorials + "stage/lobby/";
        public const string STAGE_Workspace = Tutorials + "stage/workspace/";
        public const string SCRIBBLE_Lobby = Tutorials + "scribble/lobby/";
        public const string SCRIBBLE_Workspace = Tutorials + "scribble/workspace/";
        public const string PITCH_Lobby_General = Tutorials + "pitch/lobby/";
        public const string PITCH_Lobby_Layout = Tutorials + "pitch/layout/";
        public const string PITCH_Lobby_PickBG = Tutorials + "pitch/background/";
        public const string PITCH_Lobby_PresentFile = Tutorials + "pitch/present-file/";
        public const string PITCH_Workspace = Tutorials + "pitch/workspace/";
        public const string BG_Setup = Tutorials + "background-setup/";
        public const string AVDeviceSetup = Tutorials + "av-device-setup/";
    }
}
