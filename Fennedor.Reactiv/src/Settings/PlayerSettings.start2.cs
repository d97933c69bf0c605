using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ReactiveUI;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The local root folders (drives and custom folders) the local folders settings page keeps
    /// and the Guest user browses.
    /// </summary>
    public partial class PlayerSettings
    {
        private ObservableCollection<BaseFSModel> _LocalRootDirectories = new ObservableCollection<BaseFSModel>();

        [JsonProperty]
        public ObservableCollection<BaseFSModel> LocalRootDirectories
        {
            get => _LocalRootDirectories;
            set => this.RaiseAndSetIfChanged(ref _LocalRootDirectories, value);
        }
    }
}
