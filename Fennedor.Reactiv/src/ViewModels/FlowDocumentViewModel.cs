using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A document read in a FlowDocumentReader on the stage: where it comes from and its name, as
    /// ScatterViewItem sends them to the zoomed reader page. Nothing in these sources creates one yet.
    /// </summary>
    public class FlowDocumentViewModel : ReactiveObject
    {
        private string url;
        private string fileName;

        public string URL { get => url; set => this.RaiseAndSetIfChanged(ref url, value); }

        public string FileName { get => fileName; set => this.RaiseAndSetIfChanged(ref fileName, value); }
    }
}
