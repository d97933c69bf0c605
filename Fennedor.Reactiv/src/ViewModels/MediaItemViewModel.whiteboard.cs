using System.Threading.Tasks;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The name the user typed in the annotation's save dialog (AnnotationView, whiteboard area),
    /// read by the item's ink save (SaveInk) in place of the generated name.
    /// </summary>
    public partial class MediaItemViewModel
    {
        /// <summary>Name (without folder and extension) for the next ink save; null: a free name is generated.</summary>
        [XmlIgnore, JsonIgnore]
        public string InkSaveFileName { get; set; }

        /// <summary>The typed name, taken once; without one, a free name (GetFileName).</summary>
        protected async Task<string> GetInkSaveFileName()
        {
            var name = InkSaveFileName;
            InkSaveFileName = null;
            return string.IsNullOrWhiteSpace(name) ? await GetFileName() : name;
        }
    }
}
