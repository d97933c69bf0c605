using System.Xml.Serialization;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The item's annotation layer (AnnotationViewModel, whiteboard area): made with the item, so
    /// subclasses (WebcamConnectionViewModel) can set it up in their constructors; the Stage may
    /// point it elsewhere (Speech/PITCH camera background).
    /// </summary>
    public partial class MediaItemViewModel
    {
        private AnnotationViewModel annotationViewModel;

        [XmlIgnore, JsonIgnore]
        public AnnotationViewModel AnnotationViewModel
        {
            get => annotationViewModel;
            set => this.RaiseAndSetIfChanged(ref annotationViewModel, value);
        }

        partial void OnCreated()
        {
            AnnotationViewModel = new AnnotationViewModel(this);
            AddPens(AnnotationViewModel);
        }

        /// <summary>The pens the item's annotation offers: pencil and eraser (documents add the highlighter).</summary>
        public virtual void AddPens(AnnotationViewModel vm)
        {
            vm.PenModes.Add(PenMode.Pencil);
            vm.PenModes.Add(PenMode.Eraser);
        }
    }
}
