using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Settings the library bar reads and stores.
    /// </summary>
    public partial class PlayerSettings
    {
        private bool _LibraryPinned;

        /// <summary>
        /// The library bar was left pinned open.
        /// </summary>
        [JsonProperty]
        public bool LibraryPinned
        {
            get => _LibraryPinned;
            set => this.RaiseAndSetIfChanged(ref _LibraryPinned, value);
        }

        private bool _ShowWallLibraryUtilityButtons;

        /// <summary>
        /// The wall build shows the utility buttons (grid align, remove all) in the library bar.
        /// </summary>
        [JsonProperty]
        public bool ShowWallLibraryUtilityButtons
        {
            get => _ShowWallLibraryUtilityButtons;
            set => this.RaiseAndSetIfChanged(ref _ShowWallLibraryUtilityButtons, value);
        }
    }
}
