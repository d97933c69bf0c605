using System.Xml.Serialization;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>What a library button shows (ButtonItemTemplateSelector picks the template by it).</summary>
    public enum ButtonTypes
    {
        ImageButton,
        VideoButton
    }

    /// <summary>A button item of a library/carousel (&lt;Button&gt; in the workspace file): an image or a video.</summary>
    public class ButtonItemViewModel : MediaItemViewModel
    {
        private ButtonTypes type;

        [XmlAttribute]
        public ButtonTypes Type { get => type; set => this.RaiseAndSetIfChanged(ref type, value); }
    }
}
