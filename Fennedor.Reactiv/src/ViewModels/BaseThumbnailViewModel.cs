/*
 * Base view model for a device-tab thumbnail: it holds the identity of a connection, the reported
 * geometry of its picture and the Visual that draws it live. Every property stores into a private
 * field through ReactiveUI's RaiseAndSetIfChanged, which raises property-changed only when the new
 * value differs. So a sender that repeats the same size or rotation triggers no rebinding.
 */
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
        private string connectionAddress;
        /// <summary>
        /// All numeric geometry starts at zero until the sender reports it, so dividing by a width,
        /// height or FrameAspect read before then divides by zero.
        /// </summary>
        private int pixelHeight;
        private int pixelWidth;
        private double physicalHeight;
        private double physicalWidth;
        private double screenRotation;
        private double frameRotation;
        private double frameAspect;

        /// <summary>
        /// Created once per instance; views use it to run the WhenActivated blocks of
        /// IActivatableViewModel, so subscriptions can be tied to the thumbnail being shown.
        /// </summary>
        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        public ReactivIconKind IconKind { get => iconKind; set => this.RaiseAndSetIfChanged(ref iconKind, value); }

        public ScreenMirrorConnectionType ConnectionType { get => connectionType; set => this.RaiseAndSetIfChanged(ref connectionType, value); }

        public string ConnectionId { get => connectionId; set => this.RaiseAndSetIfChanged(ref connectionId, value); }

        public string ConnectionName { get => connectionName; set => this.RaiseAndSetIfChanged(ref connectionName, value); }

        public string ConnectionMoniker { get => connectionMoniker; set => this.RaiseAndSetIfChanged(ref connectionMoniker, value); }

        public string ConnectionAddress { get => connectionAddress; set => this.RaiseAndSetIfChanged(ref connectionAddress, value); }

        /// <summary>
        /// Size and turn of the source picture, as its sender reports them.
        /// </summary>
        public int PixelHeight { get => pixelHeight; set => this.RaiseAndSetIfChanged(ref pixelHeight, value); }

        public int PixelWidth { get => pixelWidth; set => this.RaiseAndSetIfChanged(ref pixelWidth, value); }

        public double PhysicalHeight { get => physicalHeight; set => this.RaiseAndSetIfChanged(ref physicalHeight, value); }

        public double PhysicalWidth { get => physicalWidth; set => this.RaiseAndSetIfChanged(ref physicalWidth, value); }

        public double ScreenRotation { get => screenRotation; set => this.RaiseAndSetIfChanged(ref screenRotation, value); }

        public double FrameRotation { get => frameRotation; set => this.RaiseAndSetIfChanged(ref frameRotation, value); }

        public double FrameAspect { get => frameAspect; set => this.RaiseAndSetIfChanged(ref frameAspect, value); }

        /// <summary>
        /// XmlSerializer skips the live Visual, so a deserialized thumbnail has no picture until
        /// one is assigned again.
        /// </summary>
        [XmlIgnore]
        public Visual ScreenVisual { get => screenVisual; set => this.RaiseAndSetIfChanged(ref screenVisual, value); }
    }
}
