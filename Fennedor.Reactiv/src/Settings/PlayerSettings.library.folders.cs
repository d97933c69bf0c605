using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ReactiveUI;
using Fennedor.Reactiv.Infrastructure;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The shared media folders every user sees in the library's shared media tab, and the
    /// experimental explorer options.
    /// </summary>
    public partial class PlayerSettings
    {
        private ObservableCollection<BaseFSModel> _SharedMediaFolders = new ObservableCollection<BaseFSModel>();

        [JsonProperty]
        public ObservableCollection<BaseFSModel> SharedMediaFolders
        {
            get => _SharedMediaFolders;
            set => this.RaiseAndSetIfChanged(ref _SharedMediaFolders, value);
        }

        private ExperimentalSettings _Experimental = ExperimentalSettings.Instance;

        [JsonProperty]
        public ExperimentalSettings Experimental
        {
            get => _Experimental;
            set => this.RaiseAndSetIfChanged(ref _Experimental, value);
        }
    }
}
