using System.Windows.Media;
using System.Xml.Serialization;
using ReactiveUI;
using Fennedor.Controls;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Common part of the device tab thumbnails (screen mirror connections and cameras): which
    /// source it shows, under which id and name, and the live picture when there is one.
    /// </summary>
    public class BaseThumbnailViewModel : MediaItemViewModel, IActivatableViewModel
    {
        private ReactivIconKind iconKind;
        private ScreenMirrorConnectionType connectionType;
        private string connectionId;
        private string connectionName;
        private string connectionMoniker;
        private Visual screenVisual;

        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        public ReactivIconKind IconKind { get => iconKind; set => this.RaiseAndSetIfChanged(ref iconKind, value); }

        public ScreenMirrorConnectionType ConnectionType { get => connectionType; set => this.RaiseAndSetIfChanged(ref connectionType, value); }

        public string ConnectionId { get => connectionId; set => this.RaiseAndSetIfChanged(ref connectionId, value); }

        public string ConnectionName { get => connectionName; set => this.RaiseAndSetIfChanged(ref connectionName, value); }

        public string ConnectionMoniker { get => connectionMoniker; set => this.RaiseAndSetIfChanged(ref connectionMoniker, value); }

        [XmlIgnore]
        public Visual ScreenVisual { get => screenVisual; set => this.RaiseAndSetIfChanged(ref screenVisual, value); }
    }
}
