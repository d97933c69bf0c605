namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The online tutorial pages WebHelpLaunchService.ShowHelp opens for each screen (the same pages
    /// the side navigation's help button opens for its tour contexts).
    /// </summary>
    public static class WebpageTutorialURLs
    {
        private const string Tutorials = "https://fennedor.com/docs/tutorials/";

        public const string HomePage = Tutorials + "reactiv-suite/the-home-screen/";
        public const string STAGE_Lobby = Tutorials + "reactiv-stage/reactiv-stage-lobby/";
        public const string STAGE_Workspace = Tutorials + "reactiv-stage/the-workspace/";
        public const string SCRIBBLE_Lobby = Tutorials + "reactiv-scribble/reactiv-scribble-lobby/";
        public const string SCRIBBLE_Workspace = Tutorials + "reactiv-scribble/the-workspace/";
        public const string PITCH_Lobby_General = Tutorials + "reactiv-pitch/reactiv-pitch-lobby/";
        public const string PITCH_Lobby_Layout = Tutorials + "reactiv-pitch/choose-a-layout-for-your-content/";
        public const string PITCH_Lobby_PickBG = Tutorials + "reactiv-pitch/choose-a-background-image/";
        public const string PITCH_Lobby_PresentFile = Tutorials + "reactiv-pitch/pick-a-file-to-present/";
        public const string PITCH_Workspace = Tutorials + "reactiv-pitch/the-presentation-workspace/";
        public const string BG_Setup = Tutorials + "reactiv-pitch/custom-background-best-practices/";
        // No page of its own among the tour pages: the suite's tutorials.
        public const string AVDeviceSetup = Tutorials + "reactiv-suite/";
    }
}
