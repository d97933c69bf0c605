using System.Xml.Serialization;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    public partial class MediaItemViewModel
    {
        private LibraryViewModel library;

        /// <summary>The workspace library the item was added from (the shell sets the current one).</summary>
        [XmlIgnore, JsonIgnore]
        public LibraryViewModel Library { get => library; set => this.RaiseAndSetIfChanged(ref library, value); }

        private bool refreshingThumbnail;

        /// <summary>Set while the library renders a new thumbnail of the item from its canvas view.</summary>
        [XmlIgnore, JsonIgnore]
        public bool RefreshingThumbnail { get => refreshingThumbnail; set => this.RaiseAndSetIfChanged(ref refreshingThumbnail, value); }
    }
}
