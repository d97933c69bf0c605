/*
 * Holds five last-used folder paths in an object Newtonsoft can serialise and that raises
 * ReactiveUI change notifications. Each setter goes through RaiseAndSetIfChanged, so assigning the
 * value already held raises nothing, while a new value updates the field and notifies subscribers
 * such as bindings.
 */
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.Infrastructure
{
    [JsonObject]
    public class DefaultFolders : ReactiveObject
    {

        private string lastBackgroundFolder;
        private string lastLogoFolder;
        private string lastThumbnailFolder;
        private string lastPitchFolder;
        private string lastWorkspaceFolder;

        public string LastBackgroundFolder { get => lastBackgroundFolder; set => this.RaiseAndSetIfChanged(ref lastBackgroundFolder, value); }
        public string LastLogoFolder { get => lastLogoFolder; set => this.RaiseAndSetIfChanged(ref lastLogoFolder, value); }
        public string LastThumbnailFolder { get => lastThumbnailFolder; set => this.RaiseAndSetIfChanged(ref lastThumbnailFolder, value); }
        public string LastPitchFolder { get => lastPitchFolder; set => this.RaiseAndSetIfChanged(ref lastPitchFolder, value); }
        public string LastWorkspaceFolder { get => lastWorkspaceFolder; set => this.RaiseAndSetIfChanged(ref lastWorkspaceFolder, value); }
    }
}
